/*
 * User row whose password and token columns hold exactly the strings assigned.
 */
namespace Quanovan.Models
{
    public class T_Users
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Display_Name { get; set; }
        public string Picture { get; set; }
        public string Token { get; set; }
    }
}
