/*
 * Joins a user to a chat with an integer Active flag and a non-nullable update time.
 */
namespace Quanovan.Models
{
    public class T_Users_Chats
    {
        public int ID { get; set; }
        public int User_Id { get; set; }
        public int Chat_Id { get; set; }
        public int Active { get; set; }
        public DateTime Updated_Date { get; set; }
    }
}
