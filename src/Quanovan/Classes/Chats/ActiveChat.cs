/*
 * Holds a username, which may be null, and a chat username.
 */
namespace Quanovan.Classes.Chats
{
    public class ActiveChat
    {
        public string? Username { get; set; }
        public string Chatusername { get; set; }
    }
}
