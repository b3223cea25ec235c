/*
 * Runs a multi-step chatbot dialogue that lets an administrator pick one of their chats, walk its
 * tree of flows, and overwrite the Token of a chosen flow. Each request carries the current step
 * in Body.Status, and each response sets Parameters.Status to the step the next request should
 * carry, with -1 ending the dialogue. Between requests, the position in the tree is kept in two
 * T_Variables rows keyed by name, Chat = Body.Chatusername, User = Body.Username and Flow =
 * "Update". One row holds the selected chat ID and the other holds the current flow ID, where 0
 * means the chat's top level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Quanovan.Models;
using Quanovan.Classes.General;
using static Quanovan.Classes.General.Return;
using Message = Quanovan.Classes.General.Return.Message;
using Microsoft.AspNetCore.Http;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {

        /// <summary>
        /// Handles one step of the dialogue per POST and always answers with HTTP 200. Success,
        /// invalid choices and exceptions are told apart only by the messages and the returned
        /// Status.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Token([FromBody] Quanovan.Classes.General.Message Body)
        {

            // These three are built up by whichever branch runs. The catch block also uses them,
            // so anything added before an exception is still sent with the error message.
            List<Message> Messages = new List<Message>();
            List<Entry._List._Options> OptionList = new List<Entry._List._Options>();
            Return Response = new Return();

            try
            {
                // Step 0 starts the dialogue by offering every chat whose Administrator is the
                // caller, with the chat Username as both the value and the label.
                if (Body.Status == 0)
                {
                    Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona de la lista el chatbot al cual se le editara la url del token a un flujo" } });

                    foreach (T_Chats Options in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                    {
                        OptionList.Add(new Entry._List._Options { Value = Options.Username, Text = Options.Username });
                    }

                    Response.Answers = Messages;
                    Response.Parameters = new Options { Status = 1 };
                    Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                    return Ok(Response);
                }
                else if (Body.Status == 1)
                {
                    // Step 1 receives the chosen chat Username in Body.Value. If no chat of this
                    // administrator matches, reading Chat.ID below throws, and the catch block
                    // ends the dialogue.
                    T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // Upserts the chat-ID state row so that a repeated pass through step 1
                    // overwrites the earlier selection instead of adding a second row that
                    // FirstOrDefault might return.
                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (ChatVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Name = "Flow_Update_Chat_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Update", Number = Chat.ID });
                    }
                    else
                    {
                        ChatVariable.Number = Chat.ID;
                    }
                    // Saved before the flow row is handled, so both rows exist in the database
                    // before the re-queries below.
                    await db.SaveChangesAsync();

                    // The flow pointer is reset to 0 on every chat selection, so browsing always
                    // starts at flows whose Parent is 0.
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();


                    if (FlowVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables { Name = "Flow_Update_Flow_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Update", Number = 0 });
                    }
                    else
                    {
                        FlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();


                    // Re-read after saving because the earlier locals are null when the rows were
                    // newly inserted. These copies are the ones guaranteed to be non-null.
                    T_Variables ChatVariable_Find = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariable_Find = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Lists the current level: flows of the selected chat whose Parent equals the
                    // stored flow ID. Right after step 1, these are the top-level flows. The Name
                    // is the value that step 3 matches on.
                    foreach (T_Flows Options in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable_Find.Number && u.Parent == FlowVariable_Find.Number).ToListAsync())
                    {
                        OptionList.Add(new Entry._List._Options { Value = Options.Name, Text = Options.Name + " " + Options.Emoji });
                    }

                    Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" } });

                    Response.Answers = Messages;
                    Response.Parameters = new Options { Status = 3 };
                    Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                    return Ok(Response);
                }
                else if (Body.Status == 2)
                {
                    // Step 2 dispatches on the action label chosen from the menu built by step 3
                    // or by "Subir un nivel". Any other value ends the dialogue.
                    if (Body.Value == "Actualizar")
                    {
                        Messages.Add(new Message { Text = new Message._Text { Text = "Cual es el nuevo token?" } });

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = 4 };
                        // Only a free-text input is requested here. The typed value arrives in
                        // Body.Text in step 4, not in Body.Value.
                        Response.Question = new Entry { Input = new Entry._Input { Text = new Entry._Input._Text { Placeholder = "Ejemplo https://website/api/autenticacion/login" } } };

                        return Ok(Response);
                    }
                    else if (Body.Value == "Ver flujos")
                    {
                        // "Ver flujos" lists the children of the current flow, because the stored
                        // flow ID now points at that flow and is used as the Parent filter.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        // If the current flow has no children, the list is empty but Status 3 is
                        // still returned. This can happen after "Subir un nivel", which offers
                        // "Ver flujos" unconditionally.
                        foreach (T_Flows Options in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync())
                        {
                            OptionList.Add(new Entry._List._Options { Value = Options.Name, Text = Options.Name + " " + Options.Emoji });
                        }

                        Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" } });

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = 3 };
                        Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                        return Ok(Response);
                    }
                    else if (Body.Value == "Subir un nivel")
                    {

                        // "Subir un nivel" moves the pointer from the current flow to its parent.
                        // For example, with A (ID 5, Parent 0) and B (ID 9, Parent 5), a pointer
                        // of 9 loads B, then loads A via B.Parent, and stores 5.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        // FlowParent is the current flow itself, loaded only to read its Parent.
                        // FlowsNode is the node being moved to.
                        T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        // The menu is rebuilt for the node moved to, using the same rules as step
                        // 3 except that "Ver flujos" is always added. Only Category 1 flows offer
                        // a token update.
                        if (FlowsNode.Category == 1)
                        {
                            OptionList.Add(new Entry._List._Options { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                        }

                        OptionList.Add(new Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });

                        // A node with Parent 0 is at the top level, so the option to go up again
                        // is omitted there.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                        }

                        Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona una opcion para el flujo " + FlowsNode.Name } });

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = 2 };
                        Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new Message { Text = new Message._Text { Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo" } });

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = -1 };

                        return Ok(Response);
                    }
                }
                else if (Body.Status == 3)
                {
                    // Step 3 resolves the chosen flow by Name among the siblings at the current
                    // level, so names only need to be unique within one parent. With duplicate
                    // names, FirstOrDefault returns one of them. If the name is not found, Flow is
                    // null and the catch block ends the dialogue.
                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    // Moves the pointer onto the selected flow, so that "Actualizar", "Ver flujos"
                    // and "Subir un nivel" in step 2 all act on it.
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    // The child query only decides whether "Ver flujos" is offered. For example, a
                    // flow with ID 30 offers it only if some flow in the same chat has Parent 30.
                    List<T_Flows> FlowsParent = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    if (Flow.Category == 1)
                    {
                        OptionList.Add(new Entry._List._Options { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                    }

                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                    }

                    // The menu can be empty when a flow has Category other than 1, Parent 0 and no
                    // children. Step 2 would then receive a value it does not recognise and end
                    // the dialogue.
                    if (FlowsParent.ToList().Count > 0)
                    {
                        OptionList.Add(new Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });
                    }

                    Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona una opcion" } });

                    Response.Answers = Messages;
                    Response.Parameters = new Options { Status = 2 };
                    Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                    return Ok(Response);

                }
                else if (Body.Status == 4)
                {
                    // Step 4 writes the token to the flow the pointer currently names. Body.Text
                    // is stored as sent, with no format check, so an empty string is saved as is.
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Flows Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    Flow.Token = Body.Text;


                    await db.SaveChangesAsync();

                    Messages.Add(new Message { Text = new Message._Text { Text = "Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?" } });

                    Response.Answers = Messages;
                    Response.Parameters = new Options { Status = 5 };
                    // The follow-up question offers only "Si" and "No". Step 5 treats every value
                    // other than "Si" as a refusal.
                    Response.Question = new Entry { List = new Entry._List { Options = new List<Entry._List._Options> { new Entry._List._Options { Value = "Si", Text = "Si" }, new Entry._List._Options { Value = "No", Text = "No" } } } };

                    return Ok(Response);


                }
                else if (Body.Status == 5)
                {
                    // "Si" restarts at the chat list and returns Status 1, bypassing step 0. The
                    // state rows are reset when step 1 runs.
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new Message { Text = new Message._Text { Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo" } });

                        foreach (T_Chats Options in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                        {
                            OptionList.Add(new Entry._List._Options { Value = Options.Username, Text = Options.Username });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = 1 };
                        Response.Question = new Entry { List = new Entry._List { Options = OptionList } };

                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new Message { Text = new Message._Text { Text = "Flujo finalizado, puede comenzar de nuevo" } });

                        Response.Answers = Messages;
                        Response.Parameters = new Options { Status = -1 };

                        return Ok(Response);
                    }
                }
                else
                {
                    // Any Status outside 0 through 5, including -1, ends the dialogue without
                    // touching the database.
                    Messages.Add(new Message { Text = new Message._Text { Text = "Flujo finalizado, puede comenzar de nuevo" } });

                    Response.Answers = Messages;
                    Response.Parameters = new Options { Status = -1 };

                    return Ok(Response);
                }

            }
            catch (Exception ex)
            {
                // The exception text is embedded in the reply, and Status -1 ends the dialogue.
                // Changes already saved by earlier SaveChangesAsync calls in this request are
                // kept.
                Messages.Add(new Message { Text = new Message._Text { Text = "Ocurrio un error en el flujo " + ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo" } });

                Response.Answers = Messages;
                Response.Parameters = new Options { Status = -1 };

                return Ok(Response);
            }
        }
    }
}
