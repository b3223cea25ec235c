/*
 * Exercises the Flows conversation flows that build and edit a chat's tree of nodes and flows:
 * creating nodes and endpoint flows, deleting a node with its subtree, updating a single field,
 * and hiding flow-only updates on nodes. Trees come from App.NewTree, whose A, A1, A1a, A2 and B
 * entries are used by name. Results are read back from T_Flows through helpers that look rows up
 * by chat and name or snapshot every property.
 */
using Quanovan.Classes.General;
using Quanovan.Models;
using System.Net.Http.Json;

namespace Quanovan.Tests
{
    public class FlowsTests : IClassFixture<TestApp>
    {
        private readonly TestApp App;

        public FlowsTests(TestApp app)
        {
            App = app;
            // Blocks on the admin login because constructors cannot await.
            App.Login().Wait();
        }

        /// <summary>
        /// Single requires names to be unique within the chat.
        /// </summary>
        private T_Flows Flow(int chat, string name) => App.Db().T_Flows.Single(u => u.Chat_ID == chat && u.Name == name);

        // Every field of every flow of the chat, by (flow, field).
        private Dictionary<(int, string), object> Fields(int chat) => App.Db().T_Flows.Where(u => u.Chat_ID == chat).AsEnumerable()
            .SelectMany(f => typeof(T_Flows).GetProperties().Select(p => (Key: (f.ID, p.Name), Value: p.GetValue(f))))
            .ToDictionary(x => x.Key, x => x.Value);

        [Fact]
        public async Task Create_builds_a_node_and_flows_under_it()
        {
            ChatbotContext db = App.Db();
            // The admin administers this chat, so the flow offers it.
            var chat = new T_Chats { Username = "crearbot", Administrator = TestApp.Admin };
            db.T_Chats.Add(chat);
            db.SaveChanges();

            var otherBody = new Message { Status = 0, Username = "otro@localhost", Chatusername = "quanovan" };
            // A message naming another user, sent with the admin's token, gets 403 from the global
            // MessageUser filter, which compares it with the token's name.
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await App.Client.PostAsJsonAsync("api/Flows/Create", otherBody)).StatusCode);

            Return answer = await App.Start("Flows/Create");
            answer = await App.Pick("Flows/Create", answer, "crearbot");
            // A chat with no flows offers only Crear nuevo.
            Assert.Equal(new[] { "Crear nuevo" }, TestApp.Offered(answer));
            answer = await App.Pick("Flows/Create", answer, "Crear nuevo");
            answer = await App.Type("Flows/Create", answer, "Ventas");
            // Si asks for an emoji; the No used for the flows below skips it and leaves the emoji
            // empty.
            answer = await App.Pick("Flows/Create", answer, "Si");
            answer = await App.Type("Flows/Create", answer, "💰");
            answer = await App.Type("Flows/Create", answer, "Area de ventas");
            // Nodo creates a row without an endpoint; Flujo below also asks for the endpoint URL
            // and optional token data.
            answer = await App.Pick("Flows/Create", answer, "Nodo");
            Assert.Equal("El nodo se genero correctamente, le gustaria generar otro nodo?", TestApp.Said(answer));
            T_Flows node = Flow(chat.ID, "Ventas");
            Assert.Equal((0, 0, "💰", "Area de ventas", 1), (node.Category, node.Parent, node.Emoji, node.Prefix, node.Status));

            // Runs twice: once without token data, where username, password and token stay null,
            // and once with all three typed.
            foreach (bool withToken in new[] { false, true })
            {
                string name = withToken ? "Pedidos" : "Cotizar";
                answer = await App.Pick("Flows/Create", answer, "Si");
                answer = await App.Pick("Flows/Create", answer, "crearbot");
                answer = await App.Pick("Flows/Create", answer, "Ver flujos");
                answer = await App.Pick("Flows/Create", answer, "Ventas");
                answer = await App.Pick("Flows/Create", answer, "Crear nuevo");
                answer = await App.Type("Flows/Create", answer, name);
                answer = await App.Pick("Flows/Create", answer, "No");
                answer = await App.Type("Flows/Create", answer, name + " en linea");
                answer = await App.Pick("Flows/Create", answer, "Flujo");
                answer = await App.Type("Flows/Create", answer, "http://127.0.0.1:9/" + name);
                answer = await App.Pick("Flows/Create", answer, withToken ? "Si" : "No");
                if (withToken)
                {
                    answer = await App.Type("Flows/Create", answer, "usuario");
                    answer = await App.Type("Flows/Create", answer, "clave");
                    answer = await App.Type("Flows/Create", answer, "http://127.0.0.1:9/token");
                }
                Assert.Equal("El flujo se genero correctamente, le gustaria generar otro nodo?", TestApp.Said(answer));
                T_Flows flow = Flow(chat.ID, name);
                // The flow sits under the node, with Category 1 and the typed endpoint.
                Assert.Equal((1, node.ID, "", name + " en linea", "http://127.0.0.1:9/" + name, 1), (flow.Category, flow.Parent, flow.Emoji, flow.Prefix, flow.Endpoint, flow.Status));
                Assert.Equal(withToken ? ("usuario", "clave", "http://127.0.0.1:9/token") : (null, null, null), (flow.Username, flow.Password, flow.Token));
            }
        }

        [Fact]
        public async Task Process_deletes_the_node_and_all_below_it_only_when_confirmed()
        {
            var (chat, flows) = App.NewTree("borrarnodo");
            var (other, otherFlows) = App.NewTree("otrobot");

            Return answer = await App.Start("Flows/Process");
            answer = await App.Pick("Flows/Process", answer, "borrarnodo");
            answer = await App.Pick("Flows/Process", answer, "Ver flujos");
            answer = await App.Pick("Flows/Process", answer, "A");
            answer = await App.Pick("Flows/Process", answer, "Eliminar");
            answer = await App.Pick("Flows/Process", answer, "No");
            // No keeps all five rows of the tree.
            Assert.Equal(5, App.Db().T_Flows.Count(u => u.Chat_ID == chat.ID));
            Assert.Equal("No se elimino el nodo, le gustaria eliminar otro nodo?", TestApp.Said(answer));

            answer = await App.Pick("Flows/Process", answer, "Si");
            answer = await App.Pick("Flows/Process", answer, "borrarnodo");
            answer = await App.Pick("Flows/Process", answer, "Ver flujos");
            answer = await App.Pick("Flows/Process", answer, "A");
            answer = await App.Pick("Flows/Process", answer, "Eliminar");
            answer = await App.Pick("Flows/Process", answer, "Si");

            Assert.Equal(5, answer.Parameters.Status);
            // Deleting A removes A, A1, A1a and A2 and leaves only B; the other chat's tree stays
            // whole.
            Assert.Equal(new[] { flows["B"] }, App.Db().T_Flows.Where(u => u.Chat_ID == chat.ID).Select(u => u.ID));
            Assert.Equal(otherFlows.Values.Order(), App.Db().T_Flows.Where(u => u.Chat_ID == other.ID).Select(u => u.ID).Order());
        }

        [Theory]
        [InlineData("Update_Name", "Nuevo nombre", true)]
        [InlineData("Update_Emoji", "🚀", true)]
        [InlineData("Update_Prefix", "Nuevo prefijo", true)]
        [InlineData("Update_Status", "Inactivo", false)]
        [InlineData("Update_Endpoint", "http://127.0.0.1:9/nuevo", false)]
        [InlineData("Update_Username", "nuevo-usuario", false)]
        [InlineData("Update_Password", "nueva-clave", false)]
        [InlineData("Update_Token", "http://127.0.0.1:9/nuevo-token", false)]
        public async Task Update_changes_one_field_of_the_chosen_row(string action, string value, bool onNode)
        {
            // Update_Name gives updatename, so each theory row gets its own chat.
            string chatname = action.ToLower().Replace("_", "");
            var (chat, flows) = App.NewTree(chatname);
            // Snapshot of every property of every flow in the chat, keyed by flow ID and property
            // name through reflection.
            Dictionary<(int, string), object> before = Fields(chat.ID);
            string path = "Flows/" + action;

            Return answer = await App.Start(path);
            answer = await App.Pick(path, answer, chatname);
            answer = await App.Pick(path, answer, "A");
            answer = await App.Pick(path, answer, "Ver flujos");
            answer = await App.Pick(path, answer, "A1");
            answer = await App.Pick(path, answer, "Ver flujos");
            answer = await App.Pick(path, answer, "A1a");
            // Going down to A1a and back up returns to A1; node fields are then updated on A1, and
            // flow-only fields on A1a after picking it again.
            answer = await App.Pick(path, answer, "Subir un nivel");
            if (!onNode)
            {
                answer = await App.Pick(path, answer, "Ver flujos");
                answer = await App.Pick(path, answer, "A1a");
            }
            answer = await App.Pick(path, answer, "Actualizar");
            // Status is chosen from options; every other field is typed.
            answer = action == "Update_Status" ? await App.Pick(path, answer, value) : await App.Type(path, answer, value);

            Assert.Equal(5, answer.Parameters.Status);
            string field = action.Substring("Update_".Length);
            var row = (flows[onNode ? "A1" : "A1a"], field);
            Dictionary<(int, string), object> after = Fields(chat.ID);
            // Only one flow and field pair may differ from the snapshot: the chosen field of the
            // chosen row.
            Assert.Equal(new[] { row }, after.Keys.Where(k => !Equals(before[k], after[k])));
            // Inactivo is stored as 0; the other fields hold the typed text.
            Assert.Equal(action == "Update_Status" ? 0 : value, after[row]);
        }

        [Theory]
        [InlineData("Update_Status")]
        [InlineData("Update_Endpoint")]
        [InlineData("Update_Username")]
        [InlineData("Update_Password")]
        [InlineData("Update_Token")]
        public async Task Flow_only_updates_are_not_offered_on_a_node(string action)
        {
            string chatname = "nodo" + action.ToLower().Replace("_", "");
            App.NewTree(chatname);

            Return answer = await App.Start("Flows/" + action);
            answer = await App.Pick("Flows/" + action, answer, chatname);
            answer = await App.Pick("Flows/" + action, answer, "A");

            // On node A the flow-only updates offer just Ver flujos to go deeper, with no
            // Actualizar.
            Assert.Equal(new[] { "Ver flujos" }, TestApp.Offered(answer));
        }
    }
}
