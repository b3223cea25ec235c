/*
 * Three plain holders for sign-in payloads, each only storing strings; none checks or changes what
 * it is given.
 */
namespace Quanovan.Classes.Authenticator
{
    public class Login
    {
        public string Username { get; set; }
        public string Token { get; set; }
    }

    public class GoogleSignInData
    {
        public string credential { get; set; }
    }

    public class FacebookSignInData
    {
        public string AccessToken { get; set; }
    }
}
