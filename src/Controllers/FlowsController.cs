/*
 * Defines the Bearer-authorized API controller that hosts these dialog actions, and a dialog that
 * moves through the same flow tree to overwrite a flow's Username. Its steps, status numbers and
 * T_Variables rows match Update_Prefix, so both actions share the saved chat and flow position for
 * the same caller and Chatusername. It differs in one rule: Actualizar is offered only for flows
 * whose Category is 1, both after selecting a flow and after moving up. Routes are api/Flows
 * followed by the action name, and all database work goes through the ChatbotContext passed to the
 * constructor.
 */
using Quanovan.Classes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quanovan.Models;
using System.Collections.Generic;
using Quanovan.Classes.General;
using Newtonsoft.Json.Linq;
using Message = Quanovan.Classes.General.Return.Message;
using static Quanovan.Classes.General.Return.Entry._List;
using static Quanovan.Classes.General.Return.Options;
using static Quanovan.Classes.General.Return.Entry._Input;
using System.Security.Cryptography;

namespace Quanovan.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public partial class FlowsController : ControllerBase
    {
        /// <summary>
        /// Set once in the constructor and used by every action of the partial class, Update_Prefix
        /// included.
        /// </summary>
        private readonly ChatbotContext db;

        public FlowsController(ChatbotContext context)
        {
            db = context;
        }

        /// <summary>
        /// Uses the same step order as Update_Prefix: 0 is answered with 1, 1 with 3, 3 with 2, and
        /// 2 with 4, 3 or 2. Status 4 is answered with 5, and 5 with 1 or -1.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Username([FromBody] Classes.General.Message Body)
        {

            List<Message> Messages = new();
            List<_Options> OptionList = new();
            Return Response = new()
            {
            };

            try
            {
                // Step 0 lists only chats administered by the caller. The chosen chat's Username
                // comes back as Body.Value at step 1.
                if (Body.Status == 0)
                {
                    Messages.Add(new() { Text = new() { Text = "Selecciona de la lista el chatbot al cual se le editara el usuario del token a un flujo" } });

                    var Chats = await db.T_Chats.Where(c=>c.Administrator == Body.Username).ToListAsync();

                    foreach (var Chat in Chats)
                    {
                        OptionList.Add(new() { Value = Chat.Username, Text = Chat.Username });
                    }

                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = 1 };
                    Response.Question = new() { List = new() { Options = OptionList } };

                    return Ok(Response);
                }
                else if (Body.Status == 1)
                {
                    // Chat is null when Value names none of the caller's chats; reading Chat.ID
                    // below then throws, and the catch ends the dialog.
                    T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // Creates or overwrites the chat position row. These are the same rows
                    // Update_Prefix writes, so starting either dialog resets the other's position.
                    T_Variables? ExistingChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (ExistingChatVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables() { Name = "Flow_Update_Chat_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Update", Number = Chat.ID });
                    }
                    else
                    {
                        ExistingChatVariable.Number = Chat.ID;
                    }
                    // Saving before the re-queries lets them see a row that was only just added.
                    await db.SaveChangesAsync();

                    T_Variables? ExistingFlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (ExistingFlowVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables() { Name = "Flow_Update_Flow_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Update", Number = 0 });
                    }
                    else
                    {
                        // Position 0 stands for the root, because top-level flows have Parent 0.
                        ExistingFlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();

                    T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables?  FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // With the position at 0 this lists the top-level flows of the chosen chat.
                    // Their names return as Body.Value at step 3.
                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                    foreach (var Flow in Flows)
                    {
                        OptionList.Add(new() { Value = Flow.Name, Text = Flow.Name + " " + Flow.Emoji });
                    }

                    Messages.Add(new() { Text = new() { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" } });

                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = 3 };
                    Response.Question = new() { List = new() { Options = OptionList } };

                    return Ok(Response);
                }
                else if (Body.Status == 2)
                {
                    // The new username arrives in Body.Text at step 4, so this branch only asks
                    // for it.
                    if (Body.Value == "Actualizar")
                    {
                        Messages.Add(new() { Text = new() { Text = "Cual es el nuevo usuario?" } });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 4 };
                        // Reply status 4 tells the client to send free text rather than a list
                        // choice.
                        Response.Question = new() { Input = new() { Text = new() { Placeholder = "Ejemplo superusuario" } } };
                        return Ok(Response);
                    }
                    else if (Body.Value == "Ver flujos")
                    {
                        // Lists the children of the current flow; picking one at step 3 descends a
                        // level.
                        T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        foreach (var Flow in Flows)
                        {
                            OptionList.Add(new() { Value = Flow.Name, Text = Flow.Name + " " + Flow.Emoji });
                        }

                        Messages.Add(new() { Text = new() { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" } });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 3 };
                        Response.Question = new() { List = new() { Options = OptionList } };

                        return Ok(Response);
                    }
                    else if (Body.Value == "Subir un nivel")
                    {
                        // Moves up one level by replacing the stored flow ID with the Parent of
                        // the flow it points to.
                        T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables? FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        // Null when the current flow is top-level, which throws below and ends the
                        // dialog. The menus offer this option only when Parent > 0.
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        // Actualizar appears only for Category 1 nodes, so another category's node
                        // gets Ver flujos, plus Subir un nivel when it has a parent.
                        if (FlowsNode.Category == 1)
                        {
                            OptionList.Add(new() { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                        }

                        OptionList.Add(new() { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });

                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new() { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                        }

                        Messages.Add(new() { Text = new() { Text = "Selecciona una opcion para el flujo " + FlowsNode.Name } });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 2 };
                        Response.Question = new() { List = new() { Options = OptionList } };

                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new() { Text = new() { Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo" } });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = -1 };
                        return Ok(Response);
                    }
                }
                else if (Body.Status == 3)
                {
                    // Both state rows are needed, because a name identifies a flow only within one
                    // chat and one parent.
                    T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Matches the picked name among siblings under the current position. With
                    // duplicate names the first row returned wins; an unknown name leaves Flow
                    // null and throws on the next line.
                    T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    List < T_Flows > Flow_Childs = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    // For example, a Category 1 flow with Parent 7 and no children gets Actualizar
                    // and Subir un nivel. A top-level flow with no children and another category
                    // gets an empty option list.
                    if (Flow.Category == 1)
                    {
                        OptionList.Add(new() { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                    }
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new() { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                    }
                    if (Flow_Childs.ToList().Count > 0)
                    {
                        OptionList.Add(new() { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });
                    }

                    Messages.Add(new() { Text = new() { Text = "Selecciona una opcion" } });

                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = 2 };
                    Response.Question = new() { List = new() { Options = OptionList } };

                    return Ok(Response);
                }
                else if (Body.Status == 4)
                {
                    // Only the flow position row is read, because the flow is fetched by its ID.
                    T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Flows Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    // Body.Text is stored as given, then saved at once.
                    Flow.Username = Body.Text;
                    await db.SaveChangesAsync();

                    Messages.Add(new() { Text = new() { Text = "Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?" } });

                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = 5 };
                    // Reply status 5 asks whether to edit another node, offering fixed Si and No
                    // options.
                    Response.Question = new() { List = new() { Options = new() { new() { Value = "Si", Text = "Si" }, new() { Value = "No", Text = "No" } } } };

                    return Ok(Response);
                }
                else if (Body.Status == 5)
                {
                    // Si restarts at chat selection with reply status 1; any other value ends the
                    // dialog.
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new() { Text = new() { Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo" } });

                        var Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                        foreach (var Chat in Chats)
                        {
                            OptionList.Add(new() { Value = Chat.Username, Text = Chat.Username });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 1 };
                        Response.Question = new() { List = new() { Options = OptionList } };

                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new() { Text = new() { Text = "Flujo finalizado, puede comenzar de nuevo" } });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = -1 };
                        return Ok(Response);
                    }
                }
                else
                {
                    // Any Status outside 0 to 5 ends the dialog.
                    Messages.Add(new() { Text = new() { Text = "Flujo finalizado, puede comenzar de nuevo" } });

                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = -1 };
                    return Ok(Response);
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user inside a 200 reply, with Status -1 to
                // finish the dialog.
                Messages.Add(new() { Text = new() { Text = "Ocurrio un error en el flujo " + ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo"} });

                Response.Answers = Messages;
                Response.Parameters = new() { Status = -1 };

                return Ok(Response);
            }
        }
    }
}
