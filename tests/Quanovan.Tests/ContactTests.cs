/*
 * Posts the contact form to api/Contact/sendEmail and checks the mail captured by the SMTP server
 * the tests use: envelope recipient, sender, subject, and a body built from each form field on its
 * own line. It also checks that an unreachable SMTP port yields a 500 with an error message.
 */
using Quanovan.Classes.Contact;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class ContactTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public ContactTests(TestApp app) => App = app;

        [Fact]
        public async Task SendEmail_reaches_the_smtp_server_with_the_form()
        {
            var form = new ContactFormData { Nombre = "Ana Ruiz", Email = "ana@example.com", Telefono = "5551234", Proyecto = "Bot de ventas", Asunto = "Contacto 7f3a", Mensaje = "Quiero un bot" };

            HttpResponseMessage response = await App.Client.PostAsJsonAsync("api/Contact/sendEmail", form);

            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // The unique subject lets the test find its own mail among all captured ones.
            string mail = Assert.Single(TestApp.Mails(), m => m.Contains("Subject: Contacto 7f3a"));
            Assert.Contains("X-Envelope-To: <contact@company.example>", mail);
            Assert.Contains("From: quanovan@localhost", mail);
            Assert.Equal("Nombre: Ana Ruiz\nCorreo electrónico: ana@example.com\nTeléfono: 5551234\nProyecto: Bot de ventas\nMensaje: Quiero un bot", TestApp.MailBody(mail));
        }

        [Fact]
        public async Task SendEmail_reports_an_unreachable_server()
        {
            var db = App.Db();
            // Port 1 in SMTPPORT makes the send fail; it is set back to the SMTP server's port at
            // the end.
            db.T_Parameters.Single(u => u.Name == "SMTPPORT").Value = "1";
            db.SaveChanges();

            HttpResponseMessage response = await App.Client.PostAsJsonAsync("api/Contact/sendEmail", new ContactFormData { Asunto = "x", Mensaje = "x" });

            Assert.Equal(500, (int)response.StatusCode);
            Assert.Contains("Error al enviar el correo", await response.Content.ReadAsStringAsync());
            db.T_Parameters.Single(u => u.Name == "SMTPPORT").Value = TestApp.Smtp.Port.ToString();
            db.SaveChanges();
        }
    }
}
