/*
 * Plain record of one message: an integer status, several strings and an optional array of nested
 * file entries, each pairing a name with its whole content as bytes.
 */
namespace Quanovan.Classes.General
{
    public class Message
    {
        public int Status { get; set; }
        public string Username { get; set; }
        public string Chatusername { get; set; }
        public string Value { get; set; }
        public string Text { get; set; }
        public _Files[] Files { get; set; }

        public class _Files
        {
            public string Filename { get; set; }
            public byte[] Content { get; set; }
        }
    }
}
