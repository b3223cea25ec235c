/*
 * Carries the contact form fields that SendEmail copies into the subject and plain-text body of
 * the email it sends.
 */
namespace Quanovan.Classes.Contact
{
    public class ContactFormData
    {
        public string Nombre { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        public string Proyecto { get; set; }
        public string Asunto { get; set; }
        public string Mensaje { get; set; }
    }
}
