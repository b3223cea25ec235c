/*
 * Turns a contact form post into a plain-text email. It reads the SMTP account, password, port,
 * server and sender address from named rows in T_Parameters, builds an SSL SmtpClient, and sends
 * the message to a single fixed recipient. Success and failure both return an object with a result
 * message, with status 200 or 500.
 */
using Quanovan.Classes.Contact;
using Quanovan.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Quanovan.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ContactController : ControllerBase
    {
        private readonly ChatbotContext db;

        public ContactController(ChatbotContext context)
        {
            db = context;
        }
        [HttpPost]
        [Route("sendEmail")]
        public async Task<IActionResult> SendEmail([FromBody] ContactFormData formData)
        {
            try
            {
                // Each parameter is a separate query. A missing row makes FirstOrDefaultAsync
                // return null, and reading Value then throws; the catch below turns that into 500.
                string Username = (await db.T_Parameters.Where(u => u.Name == "SMTPUSERNAME").FirstOrDefaultAsync()).Value;
                string Password = (await db.T_Parameters.Where(u => u.Name == "SMTPPASSWORD").FirstOrDefaultAsync()).Value;
                // Kept as text and converted below, e.g. "587" becomes port 587. A non-numeric
                // value throws FormatException, which also ends in 500.
                string Port = (await db.T_Parameters.Where(u => u.Name == "SMTPPORT").FirstOrDefaultAsync()).Value;
                string Server = (await db.T_Parameters.Where(u => u.Name == "SMTPSERVER").FirstOrDefaultAsync()).Value;
                // Must be a valid address, since MailAddress throws FormatException otherwise.
                string Sender = (await db.T_Parameters.Where(u => u.Name == "SMTPSENDER").FirstOrDefaultAsync()).Value;
                using SmtpClient smtp = new SmtpClient(Server)
                {
                    Port = Convert.ToInt32(Port), 
                    Credentials = new System.Net.NetworkCredential(Username, Password), 
                    EnableSsl = true 
                };
                using MailMessage Email = new MailMessage()
                {
                    From = new MailAddress(Sender), 
                    Subject = formData.Asunto, 
                    Body = $"Nombre: {formData.Nombre}\n" +
                           $"Correo electrónico: {formData.Email}\n" +
                           $"Teléfono: {formData.Telefono}\n" +
                           $"Proyecto: {formData.Proyecto}\n" +
                           $"Mensaje: {formData.Mensaje}", 
                    IsBodyHtml = false 
                };
                // The visitor's address appears only in the body, not as From or Reply-To, so
                // replies go to the configured sender.
                Email.To.Add("contact@company.example");
                await smtp.SendMailAsync(Email);
                return Ok(new {result = "Correo enviado con éxito"});
                
            }
            catch (Exception ex)
            { return StatusCode(500, new { result = "Error al enviar el correo: " + ex.Message }); }
        }
    }
}
