/*
 * Holds data shapes for profiles: LoadProfile is what GetProfile returns, Picture carries an
 * uploaded file's name and raw bytes, and ChatPicture adds nothing to Picture.
 */
using Quanovan.Models;

namespace Quanovan.Classes.Profile
{
    public class LoadProfile
    {
        public string Username { get; set; }
        public string Name { get; set; }
        public string Picture { get; set; }
        public string Cover { get; set; }
    }

    public class Picture
    {
        public string FileName { get; set; }
        public byte[] Content { get; set; }
    }

    public class ChatPicture : Picture
    {
    }
}
