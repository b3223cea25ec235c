/*
 * Carries six string settings, the port among them, as plain properties with no parsing or checks
 * on any value.
 */
namespace Quanovan.Classes.Access
{
    public class EmailParameters
    {
        public string Adress { get; set; }
        public string Host { get; set; }
        public string Url { get; set; }
        public string Password { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
    }
}
