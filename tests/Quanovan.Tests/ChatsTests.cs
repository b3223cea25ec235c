/*
 * Drives the Chats conversation flows (create, profile and cover upload, text fields, status and
 * delete) as the logged-in admin through TestApp, then checks the T_Chats row, related rows and
 * the files served by api/Files. Each test works on chats with its own username, so the fixture's
 * shared database keeps tests apart. Several tests also check that answering Si restarts a flow,
 * and that an unknown chat or another administrator's chat ends it without changes.
 */
using Quanovan.Classes.General;
using Quanovan.Models;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class ChatsTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public ChatsTests(TestApp app)
        {
            App = app;
            // Blocks on the admin login because constructors cannot await; it runs for each test
            // instance.
            App.Login().Wait();
        }

        private T_Chats NewChat(string username)
        {
            ChatbotContext db = App.Db();
            // Administrator is the logged-in admin, so that admin's flows accept these chats.
            var chat = new T_Chats { Username = username, Title = "Titulo", Description = "Descripcion", Welcome = "Hola", Administrator = TestApp.Admin };
            db.T_Chats.Add(chat);
            db.SaveChanges();
            return chat;
        }

        /// <summary>
        /// Single throws when the username is missing or repeated, so every test uses its own chat
        /// username.
        /// </summary>
        private T_Chats Chat(string username) => App.Db().T_Chats.Single(u => u.Username == username);

        [Fact]
        public async Task Create_makes_the_chat_with_its_pictures()
        {
            byte[] picture = { 1, 2, 3 }, cover = { 4, 5, 6, 7 };

            Return answer = await App.Start("Chats/Create");
            answer = await App.Type("Chats/Create", answer, "con espacio");
            Assert.Equal(1, answer.Parameters.Status);
            // A username with a space is refused and the step repeats at status 1.
            Assert.Contains("no puede contener espacios", TestApp.Said(answer));
            answer = await App.Type("Chats/Create", answer, "ventasbot");
            answer = await App.Type("Chats/Create", answer, "Ventas Bot");
            answer = await App.Upload("Chats/Create", answer, "perfil.png", picture);
            // The profile picture is uploaded first and the cover second.
            answer = await App.Upload("Chats/Create", answer, "portada.jpg", cover);
            answer = await App.Type("Chats/Create", answer, "Bot de ventas");
            answer = await App.Type("Chats/Create", answer, "Bienvenido a ventas");

            Assert.Equal("El nuevo chat fue creado con exito, le gustaria crear otro chat?", TestApp.Said(answer));
            T_Chats chat = Chat("ventasbot");
            // A new chat starts with Status 0 and the creating admin as administrator.
            Assert.Equal(("Ventas Bot", "Bot de ventas", "Bienvenido a ventas", 0, TestApp.Admin), (chat.Title, chat.Description, chat.Welcome, chat.Status, chat.Administrator));
            // The new chat is linked in T_Users_Chats to user ID 1.
            Assert.Single(App.Db().T_Users_Chats, u => u.Chat_Id == chat.ID && u.User_Id == 1);
            Assert.EndsWith(".png", chat.Avatar);
            Assert.Equal(picture, await App.Client.GetByteArrayAsync("api/Files/GetChatProfilePicture?imageName=" + chat.Avatar));
            // The stored file names keep the uploaded extension, and the served bytes must equal
            // the uploads.
            Assert.Equal(cover, await App.Client.GetByteArrayAsync("api/Files/GetChatCoverPicture?imageName=" + chat.Wallpaper));
            // Answering No to creating another chat ends the flow with status -1.
            Assert.Equal(-1, (await App.Pick("Chats/Create", answer, "No")).Parameters.Status);
        }

        [Theory]
        [InlineData("Picture", "GetChatProfilePicture")]
        [InlineData("Cover", "GetChatCoverPicture")]
        public async Task Picture_and_Cover_replace_the_served_file(string action, string serve)
        {
            string username = "foto" + action.ToLower();
            NewChat(username);
            // The last byte is the action's length, 7 for Picture and 5 for Cover, so each theory
            // row uploads different bytes.
            byte[] content = { 9, 8, (byte)action.Length };

            Return answer = await App.Start("Chats/" + action);
            answer = await App.Pick("Chats/" + action, answer, username);
            answer = await App.Upload("Chats/" + action, answer, "nueva.gif", content);

            Assert.Equal(3, answer.Parameters.Status);
            T_Chats chat = Chat(username);
            string file = action == "Picture" ? chat.Avatar : chat.Wallpaper;
            Assert.EndsWith(".gif", file);
            Assert.Equal(content, await App.Client.GetByteArrayAsync($"api/Files/{serve}?imageName={file}"));

            // Si restarts the flow, so the same chat can be picked again.
            answer = await App.Pick("Chats/" + action, answer, "Si");
            answer = await App.Pick("Chats/" + action, answer, username);
            answer = await App.Upload("Chats/" + action, answer, "nota.txt", content);
            Assert.StartsWith("Ocurrio un error durante la carga de la fotografia\nNo se actualizo la foto", TestApp.Said(answer));
            chat = Chat(username);
            // The .txt upload is refused and the stored file name stays as it was.
            Assert.Equal(file, action == "Picture" ? chat.Avatar : chat.Wallpaper);
        }

        [Theory]
        [InlineData("Title")]
        [InlineData("Description")]
        [InlineData("Welcome")]
        public async Task Text_fields_change_to_the_typed_text(string action)
        {
            string username = "texto" + action.ToLower();
            NewChat(username);

            Return answer = await App.Start("Chats/" + action);
            answer = await App.Pick("Chats/" + action, answer, username);
            answer = await App.Type("Chats/" + action, answer, "Nuevo " + action);

            Assert.Equal(3, answer.Parameters.Status);
            T_Chats chat = Chat(username);
            var fields = new Dictionary<string, string> { ["Title"] = chat.Title, ["Description"] = chat.Description, ["Welcome"] = chat.Welcome };
            Assert.Equal("Nuevo " + action, fields[action]);
            // The other two fields keep their NewChat values; for Title these are Descripcion and
            // Hola, so exactly two differ.
            Assert.Equal(2, fields.Values.Count(v => v != "Nuevo " + action));
        }

        [Fact]
        public async Task Title_changes_only_the_chat_its_own_administrator_chose()
        {
            NewChat("mibot");
            ChatbotContext db = App.Db();
            db.T_Chats.Add(new T_Chats { Username = "suyobot", Title = "Titulo", Administrator = "otro@localhost" });
            db.SaveChanges();
            // A second administrator with their own chat and a separately authenticated client.
            HttpClient other = await App.LoginOther("otro@localhost");

            Return answer = await App.Start("Chats/Title");
            answer = await App.Pick("Chats/Title", answer, "mibot");
            var otherBody = new Message { Status = 1, Username = "otro@localhost", Chatusername = "quanovan", Text = "suyobot" };
            (await other.PostAsJsonAsync("api/Chats/Title", otherBody)).EnsureSuccessStatusCode();
            await App.Type("Chats/Title", answer, "Titulo mio");
            Assert.Equal(("Titulo mio", "Titulo"), (Chat("mibot").Title, Chat("suyobot").Title));

            // Typing another administrator's chat is refused: the flow ends with status -1 and
            // that title stays.
            answer = await App.Type("Chats/Title", await App.Start("Chats/Title"), "suyobot");
            answer = await App.Type("Chats/Title", answer, "Titulo ajeno");
            Assert.Equal(("Flujo finalizado, puede comenzar de nuevo", -1), (TestApp.Said(answer), answer.Parameters.Status));
            Assert.Equal("Titulo", Chat("suyobot").Title);
        }

        [Fact]
        public async Task Estatus_enables_and_disables()
        {
            NewChat("estatusbot");

            Return answer = await App.Start("Chats/Estatus");
            answer = await App.Pick("Chats/Estatus", answer, "estatusbot");
            answer = await App.Pick("Chats/Estatus", answer, "Habilitar");
            // Habilitar sets Status to 1; Deshabilitar later sets it back to 0.
            Assert.Equal(1, Chat("estatusbot").Status);

            answer = await App.Pick("Chats/Estatus", answer, "Si");
            answer = await App.Pick("Chats/Estatus", answer, "estatusbot");
            await App.Pick("Chats/Estatus", answer, "Deshabilitar");
            Assert.Equal(0, Chat("estatusbot").Status);
        }

        [Fact]
        public async Task Delete_removes_the_chat_and_its_rows_only_when_confirmed()
        {
            T_Chats chat = NewChat("borrarbot"), other = NewChat("quedabot");
            ChatbotContext db = App.Db();
            // Parent 0 puts these flows at the top of each chat's tree.
            var flow = new T_Flows { Chat_ID = chat.ID, Parent = 0, Name = "Nodo" };
            var otherFlow = new T_Flows { Chat_ID = other.ID, Parent = 0, Name = "Nodo" };
            db.T_Flows.AddRange(flow, otherFlow);
            // Saved first, so both flow IDs exist before the access rows refer to them.
            db.SaveChanges();
            db.T_Flow_Access.AddRange(new T_Flow_Access { Flow_ID = flow.ID, User_ID = 1 }, new T_Flow_Access { Flow_ID = otherFlow.ID, User_ID = 1 });
            db.T_Chats_Access.Add(new T_Chats_Access { Chat_ID = chat.ID, User_ID = 1 });
            db.T_Users_Chats.Add(new T_Users_Chats { Chat_Id = chat.ID, User_Id = 1 });
            db.T_History.Add(new T_History { Area_ID = chat.ID });
            // History and media rows tied to the chat must also go on delete.
            db.T_Media.Add(new T_Media { Chat_Id = chat.ID });
            db.SaveChanges();

            Return answer = await App.Start("Chats/Delete");
            // The reply to the unknown name is kept apart, so the next pick still answers the
            // first question.
            Return missing = await App.Type("Chats/Delete", answer, "nobot");
            Assert.Equal(("Flujo finalizado, puede comenzar de nuevo", -1), (TestApp.Said(missing), missing.Parameters.Status));
            answer = await App.Pick("Chats/Delete", answer, "borrarbot");
            Return kept = await App.Pick("Chats/Delete", answer, "No");
            Assert.Equal("No se elimino el chat, le gustaria eliminar otro chat?", TestApp.Said(kept));
            // Answering No leaves the chat in place.
            Assert.NotNull(App.Db().T_Chats.SingleOrDefault(u => u.ID == chat.ID));

            answer = await App.Pick("Chats/Delete", kept, "Si");
            answer = await App.Pick("Chats/Delete", answer, "borrarbot");
            await App.Pick("Chats/Delete", answer, "Si");

            db = App.Db();
            Assert.Empty(db.T_Chats.Where(u => u.ID == chat.ID));
            Assert.Empty(db.T_Flows.Where(u => u.Chat_ID == chat.ID));
            Assert.Empty(db.T_Flow_Access.Where(u => u.Flow_ID == flow.ID));
            Assert.Empty(db.T_Chats_Access.Where(u => u.Chat_ID == chat.ID));
            Assert.Empty(db.T_Users_Chats.Where(u => u.Chat_Id == chat.ID));
            Assert.Empty(db.T_History.Where(u => u.Area_ID == chat.ID));
            Assert.Empty(db.T_Media.Where(u => u.Chat_Id == chat.ID));
            // The other chat's flow and its access row survive, so deletion is scoped to the
            // chosen chat.
            Assert.Single(db.T_Flows.Where(u => u.Chat_ID == other.ID));
            Assert.Single(db.T_Flow_Access.Where(u => u.Flow_ID == otherFlow.ID));
        }
    }
}
