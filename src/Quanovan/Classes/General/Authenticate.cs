/*
 * Holds a username and password as plain strings, unchecked.
 */
namespace Quanovan.Classes.General
{
    public class Authenticate
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
