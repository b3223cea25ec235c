/*
 * Grants one user access to one chat and to a list of its flows, then mails them a notice with the
 * configured link. A chat access row, a flow access row or a user-chat link is added only when it
 * is not already stored, so repeating a call adds no duplicates. The method returns an empty
 * string on success, or the username and exception message when any step throws.
 */
using Quanovan.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Quanovan.Classes.Access
{
    public static class New
    {
        public static async Task<string> Generate(string Username, ChatbotContext db, List<int?> Flows, int? Chat_ID, EmailParameters Email)
        {
            try
            {
                T_Users User = await db.T_Users.Where(u => u.Username == Username).FirstOrDefaultAsync();

                if (!await db.T_Chats_Access.AnyAsync(u => u.Chat_ID == Chat_ID && u.User_ID == User.ID))
                {
                    db.T_Chats_Access.Add(new T_Chats_Access { Chat_ID = Chat_ID.Value, User_ID = User.ID });
                }

                // Distinct is needed because AnyAsync queries the database and does not see rows
                // added earlier in this loop and not yet saved, so a flow listed twice would be
                // added twice.
                foreach (int? Flow in Flows.Distinct())
                {
                    if (!await db.T_Flow_Access.AnyAsync(u => u.Flow_ID == Flow && u.User_ID == User.ID))
                    {
                        db.T_Flow_Access.Add(new T_Flow_Access { Flow_ID = Flow.Value, User_ID = User.ID });
                    }
                }

                if (!await db.T_Users_Chats.AnyAsync(u => u.Chat_Id == Chat_ID && u.User_Id == User.ID))
                {
                    db.T_Users_Chats.Add(new T_Users_Chats { Chat_Id = Chat_ID.Value, User_Id = User.ID, Active = 0, Updated_Date = DateTime.Now });
                }

                // Rows are saved before mailing, so a failed send still leaves the access granted
                // and only produces the error string.
                await db.SaveChangesAsync();

                using SmtpClient smtp = new SmtpClient(Email.Host)
                {
                    Port = Convert.ToInt32(Email.Port),
                    Credentials = new System.Net.NetworkCredential(Email.User, Email.Password),
                    EnableSsl = true
                };
                using MailMessage Mail = new MailMessage()
                {
                    From = new MailAddress(Email.Adress),
                    Subject = "Acceso a chat bot",
                    Body = "Se te ha generado acceso a un chat bot, puedes ingresar desde el siguiente enlace: " + Email.Url,
                    IsBodyHtml = false
                };
                Mail.To.Add(Username);
                await smtp.SendMailAsync(Mail);
                return "";
            }
            catch (Exception Ex)
            {
                return Username + ": " + Ex.Message;
            }
        }
    }
}
