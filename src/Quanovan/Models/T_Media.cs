/*
 * Row tied to a chat by Chat_Id; deleted with its chat.
 */
namespace Quanovan.Models
{
    public class T_Media
    {
        public int ID { get; set; }
        public int Chat_Id { get; set; }
    }
}
