/*
 * Runs the Access conversation flows through the shared TestApp fixture as the logged-in admin,
 * answering each step by picking an option or typing text, then reads the database and the
 * captured mails. Add_Chat and Add_Flow must create chat access, user-chat and flow access rows
 * and send one mail per user, while Remove_Chat and Remove_Flow must delete only the rows of the
 * chosen chat or subtree. Each test builds its own chat tree and users under unique names, since
 * all tests of the class share one database.
 */
using Quanovan.Classes.General;
using Quanovan.Models;

namespace Quanovan.Tests
{
    public class AccessTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public AccessTests(TestApp app)
        {
            App = app;
            // Constructors cannot await, so Wait blocks until login completes; xUnit creates a new
            // class instance per test, so this runs before every test.
            App.Login().Wait();
        }

        private T_Users NewUser(string username)
        {
            // Saving fills in the generated ID on the returned object, which later queries filter
            // on.
            ChatbotContext db = App.Db();
            var user = new T_Users { Username = username, Password = "clave" };
            db.T_Users.Add(user);
            db.SaveChanges();
            return user;
        }

        /// <summary>
        /// Flow IDs come back sorted, so they compare equal to expected arrays given in ascending
        /// order.
        /// </summary>
        private int[] FlowAccess(T_Users user) => App.Db().T_Flow_Access.Where(u => u.User_ID == user.ID).Select(u => u.Flow_ID).OrderBy(u => u).ToArray();

        /// <summary>
        /// Inserts full access directly, without the Add flows, so the removal tests start from a
        /// known state.
        /// </summary>
        private void GrantAll(T_Users user, T_Chats chat, IEnumerable<int> flows)
        {
            ChatbotContext db = App.Db();
            db.T_Chats_Access.Add(new T_Chats_Access { Chat_ID = chat.ID, User_ID = user.ID });
            db.T_Users_Chats.Add(new T_Users_Chats { Chat_Id = chat.ID, User_Id = user.ID });
            db.T_Flow_Access.AddRange(flows.Select(f => new T_Flow_Access { Flow_ID = f, User_ID = user.ID }));
            db.SaveChanges();
        }

        [Fact]
        public async Task Add_Chat_grants_every_flow_and_mails_each_existing_user()
        {
            var (chat, flows) = App.NewTree("chatbot1");
            T_Users ana = NewUser("ana@localhost"), beto = NewUser("beto@localhost");

            Return answer = await App.Start("Access/Add_Chat");
            answer = await App.Pick("Access/Add_Chat", answer, "chatbot1");
            // Several addresses go in one message, one per line; the last has no account and must
            // be reported instead of granted.
            answer = await App.Type("Access/Add_Chat", answer, "ana@localhost\nbeto@localhost\nnadie@localhost");

            Assert.Equal(3, answer.Parameters.Status);
            Assert.Contains("generacion del acceso<br><br><br>los siguientes emails no se encontro la cuenta<br><br>nadie@localhost<br><br>", TestApp.Said(answer));
            ChatbotContext db = App.Db();
            foreach (T_Users user in new[] { ana, beto })
            {
                // Every flow of the tree is granted, not just the top-level ones.
                Assert.Equal(flows.Values.Order(), FlowAccess(user));
                Assert.Single(db.T_Chats_Access, u => u.User_ID == user.ID && u.Chat_ID == chat.ID);
                Assert.Single(db.T_Users_Chats, u => u.User_Id == user.ID && u.Chat_Id == chat.ID);
                // Each existing user receives exactly one mail, and it contains the configured
                // link.
                Assert.Contains("http://127.0.0.1:5080", TestApp.MailBody(Assert.Single(TestApp.MailsTo(user.Username))));
            }
        }

        [Fact]
        public async Task Add_Flow_grants_the_node_with_those_below_and_above_it()
        {
            var (chat, flows) = App.NewTree("chatbot2");
            T_Users carla = NewUser("carla@localhost");

            Return answer = await App.Start("Access/Add_Flow");
            answer = await App.Pick("Access/Add_Flow", answer, "chatbot2");
            answer = await App.Pick("Access/Add_Flow", answer, "A");
            answer = await App.Pick("Access/Add_Flow", answer, "Ver flujos");
            answer = await App.Pick("Access/Add_Flow", answer, "A1");
            answer = await App.Pick("Access/Add_Flow", answer, "Generar");
            answer = await App.Type("Access/Add_Flow", answer, "carla@localhost");

            Assert.Equal(5, answer.Parameters.Status);
            // A1 brings its parent A and its child A1a, but not its sibling A2 or the other root
            // B.
            Assert.Equal(new[] { flows["A"], flows["A1"], flows["A1a"] }, FlowAccess(carla));
            Assert.Single(App.Db().T_Chats_Access, u => u.User_ID == carla.ID && u.Chat_ID == chat.ID);
            Assert.Single(TestApp.MailsTo("carla@localhost"));
        }

        [Fact]
        public async Task Remove_Chat_takes_away_all_access_to_the_chat()
        {
            var (chat, flows) = App.NewTree("chatbot3");
            var (otherChat, otherFlows) = App.NewTree("chatbot3b");
            T_Users dora = NewUser("dora@localhost");
            // Access to a second chat checks that removal stays limited to the chosen chat.
            GrantAll(dora, chat, flows.Values);
            GrantAll(dora, otherChat, otherFlows.Values);

            Return answer = await App.Start("Access/Remove_Chat");
            answer = await App.Pick("Access/Remove_Chat", answer, "chatbot3");
            answer = await App.Type("Access/Remove_Chat", answer, "dora@localhost");

            Assert.Equal(3, answer.Parameters.Status);
            ChatbotContext db = App.Db();
            // Only the other chat's rows remain, in all three tables.
            Assert.Equal(otherFlows.Values.Order(), FlowAccess(dora));
            Assert.Equal(new[] { otherChat.ID }, db.T_Chats_Access.Where(u => u.User_ID == dora.ID).Select(u => u.Chat_ID));
            Assert.Equal(new[] { otherChat.ID }, db.T_Users_Chats.Where(u => u.User_Id == dora.ID).Select(u => u.Chat_Id));
        }

        [Fact]
        public async Task Remove_Flow_takes_away_the_node_and_those_below_it()
        {
            var (chat, flows) = App.NewTree("chatbot4");
            T_Users eva = NewUser("eva@localhost");
            GrantAll(eva, chat, flows.Values);

            Return answer = await App.Start("Access/Remove_Flow");
            answer = await App.Pick("Access/Remove_Flow", answer, "chatbot4");
            answer = await App.Pick("Access/Remove_Flow", answer, "A");
            answer = await App.Pick("Access/Remove_Flow", answer, "Ver flujos");
            answer = await App.Pick("Access/Remove_Flow", answer, "A1");
            answer = await App.Pick("Access/Remove_Flow", answer, "Eliminar");
            answer = await App.Type("Access/Remove_Flow", answer, "eva@localhost");

            Assert.Equal(5, answer.Parameters.Status);
            // A1 and A1a are gone; A, A2 and B keep their access.
            Assert.Equal(new[] { flows["A"], flows["A2"], flows["B"] }, FlowAccess(eva));
        }

        [Fact]
        public async Task Add_Chat_and_Remove_Chat_refuse_a_chat_of_another_administrator()
        {
            ChatbotContext db = App.Db();
            db.T_Chats.Add(new T_Chats { Username = "ajenobot", Administrator = "otro@localhost" });
            db.SaveChanges();

            foreach (string action in new[] { "Access/Add_Chat", "Access/Remove_Chat" })
            {
                Return answer = await App.Start(action);
                // The chat name is typed because it belongs to another administrator; the flow
                // must end right away with status -1.
                answer = await App.Type(action, answer, "ajenobot");
                Assert.Equal(("Flujo finalizado, puede comenzar de nuevo", -1), (TestApp.Said(answer), answer.Parameters.Status));
            }
            // No T_Variables row holds the name, so the refused name was not stored.
            Assert.Empty(App.Db().T_Variables.Where(u => u.Text == "ajenobot"));
        }

        [Fact]
        public async Task Add_Chat_reports_the_user_whose_mail_failed()
        {
            App.NewTree("chatbot5");
            NewUser("fer@localhost");
            ChatbotContext db = App.Db();
            // Port 1 makes sending fail, while the access rows are still saved before the send in
            // New.Generate.
            db.T_Parameters.Single(u => u.Name == "SMTPPORT").Value = "1";
            db.SaveChanges();

            Return answer = await App.Start("Access/Add_Chat");
            answer = await App.Pick("Access/Add_Chat", answer, "chatbot5");
            answer = await App.Type("Access/Add_Chat", answer, "fer@localhost");

            // Restored before the asserts, so a failing assertion does not leave the shared
            // database on the bad port for later tests.
            db.T_Parameters.Single(u => u.Name == "SMTPPORT").Value = TestApp.Smtp.Port.ToString();
            db.SaveChanges();
            Assert.Equal(3, answer.Parameters.Status);
            Assert.Contains("presentaron error durante la generacion del acceso<br><br>fer@localhost", TestApp.Said(answer));
        }
    }
}
