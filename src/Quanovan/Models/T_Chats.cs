/*
 * Entity row for a chat, keyed by ID through EF Core convention; Username and Administrator are
 * plain strings rather than links to user rows.
 */
namespace Quanovan.Models
{
    public class T_Chats
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Welcome { get; set; }
        public string Avatar { get; set; }
        public string Wallpaper { get; set; }
        public int Status { get; set; }
        public string Administrator { get; set; }
    }
}
