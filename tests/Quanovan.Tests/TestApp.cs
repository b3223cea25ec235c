/*
 * Runs the real program for tests: each instance starts it under WebApplicationFactory on Kestrel
 * with its own SQLite file, while one static SMTP server per process stores outgoing mail in a
 * folder. After starting the server, the constructor points the SMTPPORT parameter in that
 * instance's database at the SMTP server's port. Helpers read stored mail, seed a chat tree and
 * log users in. They also drive chat endpoints, where each step posts a Message carrying the
 * Status from the previous Return. The assembly attribute turns off parallel tests, since the
 * environment variable, the SMTP server and the mail folder are shared by the whole process.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Quanovan.Classes.Authenticator;
using Quanovan.Classes.General;
using Quanovan.Models;
using System.Net.Http.Headers;
using System.Net.Http.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quanovan.Tests
{
    // The program as it runs: Kestrel on a loopback port, a SQLite file of its own, the SMTP stand-in.
    public class TestApp : IDisposable
    {
        public const string Admin = "admin@localhost";
        public static readonly string MailFolder = Path.Combine(AppContext.BaseDirectory, "mail");
        /// <summary>
        /// Static, so every TestApp in the process shares one SMTP server, started the first time
        /// the class is used, and each instance writes that port into its own database.
        /// </summary>
        public static readonly SmtpStandIn.SmtpServer Smtp = StartSmtp();

        public readonly WebApplicationFactory<Program> Factory;
        public readonly HttpClient Client;
        private readonly string database;

        public TestApp() : this(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// The entries become host settings, and the dictionary passed in is itself modified with
        /// the connection string and urls entries.
        /// </summary>
        internal TestApp(Dictionary<string, string> settings)
        {
            // A new Guid in format N gives 32 hex digits with no hyphens, so each instance, such
            // as the rotated one in LoginTests, gets its own database file.
            database = Path.Combine(AppContext.BaseDirectory, "test-" + Guid.NewGuid().ToString("N") + ".db");
            settings["ConnectionStrings:Chatbot"] = "Data Source=" + database;
            // Port 0 lets the operating system choose a free port.
            settings["urls"] = "http://127.0.0.1:0";
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            {
                foreach (var (key, value) in settings)
                {
                    b.UseSetting(key, value);
                }
            });
            // Kestrel makes the program listen on a real socket, so code outside the in-process
            // client, such as the Token class in LoginTests, can reach it by URL.
            Factory.UseKestrel(0);
            Factory.StartServer();
            Client = Factory.CreateClient();
            // The variable is process-wide, so the most recently created instance decides the
            // address it holds, with the trailing slash removed.
            Environment.SetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT", Client.BaseAddress.ToString().TrimEnd('/'));
            ChatbotContext db = Db();
            // Single needs exactly one SMTPPORT row among the program's seeded parameters and
            // throws otherwise.
            db.T_Parameters.Single(u => u.Name == "SMTPPORT").Value = Smtp.Port.ToString();
            db.SaveChanges();
        }

        private static SmtpStandIn.SmtpServer StartSmtp()
        {
            // Mail from earlier runs is removed once per process, so after that mail accumulates
            // across all tests.
            if (Directory.Exists(MailFolder))
            {
                Directory.Delete(MailFolder, true);
            }
            var server = new SmtpStandIn.SmtpServer(0, MailFolder, Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
            // The task from Run is discarded, and the server keeps accepting mail in the
            // background.
            _ = server.Run();
            return server;
        }

        public static string[] Mails() => Directory.GetFiles(MailFolder).Select(File.ReadAllText).ToArray();

        /// <summary>
        /// Matches on the X-Envelope-To line stored in each mail, with the exact address in angle
        /// brackets.
        /// </summary>
        public static string[] MailsTo(string address) => Mails().Where(m => m.Contains("X-Envelope-To: <" + address + ">")).ToArray();

        public static string MailBody(string mail)
        {
            // The body starts after the first blank line; a mail with none makes IndexOf return -1
            // and Substring throw.
            string body = mail.Substring(mail.IndexOf("\r\n\r\n")).Trim();
            // A base64 body is decoded as UTF-8; otherwise only soft line breaks are joined, e.g.
            // Ho=\r\nla becomes Hola.
            return mail.Contains("Content-Transfer-Encoding: base64") ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body.Replace("=\r\n", "");
        }

        /// <summary>
        /// Each call opens a new scope and so a fresh context, so entities saved through one call
        /// are not tracked by another.
        /// </summary>
        public ChatbotContext Db() => Factory.Services.CreateScope().ServiceProvider.GetRequiredService<ChatbotContext>();

        // A chat with the tree: A (node) > A1 (node) > A1a (flow); A > A2 (flow); B (node).
        public (T_Chats Chat, Dictionary<string, int> Flows) NewTree(string username)
        {
            ChatbotContext db = Db();
            var chat = new T_Chats { Username = username, Administrator = Admin };
            db.T_Chats.Add(chat);
            // Saved first so chat.ID is set before the flows refer to it.
            db.SaveChanges();
            var flows = new Dictionary<string, int>();
            // Parents are listed before their children, so flows[parent] already holds the
            // parent's ID, e.g. A1a looks up A1; an empty parent means a root with Parent 0.
            foreach (var (name, parent, category) in new[] { ("A", "", 0), ("A1", "A", 0), ("A1a", "A1", 1), ("A2", "A", 1), ("B", "", 0) })
            {
                var flow = new T_Flows
                {
                    Chat_ID = chat.ID, Parent = parent == "" ? 0 : flows[parent], Category = category, Name = name, Emoji = "🔹", Prefix = name + " prefijo", Status = 1,
                    Endpoint = "http://127.0.0.1:9/" + name, Username = name + "-usuario", Password = name + "-clave", Token = "http://127.0.0.1:9/token"
                };
                db.T_Flows.Add(flow);
                // Saved one at a time because each ID is needed by the flows listed after it.
                db.SaveChanges();
                flows[name] = flow.ID;
            }
            return (chat, flows);
        }

        public async Task<string> Login(string Username = Admin, string Password = "admin")
        {
            Login login = await Client.GetFromJsonAsync<Login>($"api/Authenticator/Login?Username={Username}&Password={Password}");
            // The token becomes the default header of the shared Client, so every later request on
            // it is authenticated as this user.
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
            return login.Token;
        }

        // Another administrator with access to the meta chat, logged in on a client of their own.
        public async Task<HttpClient> LoginOther(string username)
        {
            ChatbotContext db = Db();
            var user = new T_Users { Username = username, Password = "clave" };
            db.T_Users.Add(user);
            db.SaveChanges();
            // The access row can only be added after the first SaveChanges has assigned user.ID.
            db.T_Chats_Access.Add(new T_Chats_Access { Chat_ID = 1, User_ID = user.ID });
            db.SaveChanges();
            // A separate client keeps this token off the shared Client's default header.
            HttpClient client = Factory.CreateClient();
            Login login = await client.GetFromJsonAsync<Login>($"api/Authenticator/Login?Username={username}&Password=clave");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
            return client;
        }

        /// <summary>
        /// Status 0 with no value or text opens a conversation.
        /// </summary>
        public Task<Return> Start(string action) => Send(action, 0, null, null);

        public Task<Return> Pick(string action, Return previous, string value)
        {
            // Single throws unless exactly one offered option has this value; the option's Value
            // and Text are both sent with the previous Status.
            Return.Entry._List._Options option = previous.Question.List.Options.Single(o => o.Value == value);
            return Send(action, previous.Parameters.Status, option.Value, option.Text);
        }

        /// <summary>
        /// Free text goes out with no value.
        /// </summary>
        public Task<Return> Type(string action, Return previous, string text) => Send(action, previous.Parameters.Status, null, text);

        public Task<Return> Upload(string action, Return previous, string name, byte[] content) =>
            Send(action, previous.Parameters.Status, null, null, new Message._Files { Filename = name, Content = content });

        public async Task<Return> Send(string action, int status, string value, string text, params Message._Files[] files)
        {
            // Every message is sent as Admin with Chatusername quanovan.
            var body = new Message { Status = status, Username = Admin, Chatusername = "quanovan", Value = value, Text = text, Files = files };
            HttpResponseMessage response = await Client.PostAsJsonAsync("api/" + action, body);
            // Any non-success status throws here, so a chat test fails at the step that was
            // refused.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<Return>();
        }

        /// <summary>
        /// Joins the text of every answer with newlines.
        /// </summary>
        public static string Said(Return answer) => string.Join("\n", answer.Answers.Select(m => m.Text.Text));

        public static string[] Offered(Return answer) => answer.Question.List.Options.Select(o => o.Value).ToArray();

        public void Dispose()
        {
            Factory.Dispose();
            // Pooled SQLite connections would keep the file open, so the pools are cleared before
            // the file is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(database);
        }
    }
}
