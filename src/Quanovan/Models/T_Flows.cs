/*
 * Entity row for a flow; the nullable Chat_ID and Parent let a flow exist without either, and the
 * endpoint's username, password and token are kept as plain strings.
 */
namespace Quanovan.Models
{
    public class T_Flows
    {
        public int ID { get; set; }
        public int? Chat_ID { get; set; }
        public int? Parent { get; set; }
        public int Category { get; set; }
        public string Name { get; set; }
        public string Emoji { get; set; }
        public string Prefix { get; set; }
        public int Status { get; set; }
        public string Endpoint { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }
}
