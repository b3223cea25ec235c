/*
 * Links a user ID to a chat ID as plain integers, without navigation properties.
 */
namespace Quanovan.Models
{
    public class T_Chats_Access
    {
        public int ID { get; set; }
        public int User_ID { get; set; }
        public int Chat_ID { get; set; }
    }
}
