/*
 * Runs a step-by-step chat dialogue that lets an administrator pick one of their chatbots, walk
 * its tree of flow nodes and delete a chosen node together with everything below it. Each request
 * carries the current step in Body.Status and the user's choice in Body.Value, and each response
 * sets Parameters.Status to the step that handles the next reply, with -1 ending the dialogue.
 * Between requests, the position is kept in two T_Variables rows keyed by name, chat, user and the
 * flow label "Create": one stores the selected chat's ID and the other stores the ID of the
 * current flow node, where 0 means the root level. Later steps read these rows back, so step 1
 * must run before steps 2 to 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;
using Quanovan.Classes.General;
using System.Reflection.Metadata.Ecma335;
using static Quanovan.Classes.General.Return;
using static Quanovan.Classes.General.Return.Message;
using Newtonsoft.Json;
using Message = Quanovan.Classes.General.Return.Message;
using System.Diagnostics;
using static Quanovan.Classes.General.Return.Entry;
using static Quanovan.Classes.General.Return.Entry._List;
using Microsoft.VisualBasic;
using static System.Runtime.InteropServices.JavaScript.JSType;
namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {
        /// <summary>
        /// Single entry point for the whole dialogue; the if-blocks below are steps selected by
        /// Body.Status, and every outcome, including errors, returns 200 OK with a Return payload.
        /// </summary>
        [HttpPost("Process")]
        public async Task<IActionResult> Process([FromBody] Quanovan.Classes.General.Message Body)
        {
            // The answer messages and list options are filled by whichever step runs and then
            // attached to Return.
            List<Message> answer = new List<Message>();
            List<Entry._List._Options> options = new List<Entry._List._Options>();
            Return Return = new Return();

            try
            {
                // Step 0: offers every chat administered by the caller, using the chat username as
                // the option value that step 1 matches on.
                if (Body.Status == 0)
                {
                    answer.Add(new Message { Text = new Message._Text { Text = "Selecciona de la lista el chatbot al cual se le eliminara un nodo" } });
                    var Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                    foreach (var Chat in Chats) { options.Add(new Entry._List._Options { Value = Chat.Username, Text = Chat.Username }); }
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = 1 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                    return Ok(Return);
                }

                if(Body.Status == 1)
                {
                    // Step 1: resolves the chosen chat only among those administered by the
                    // caller.
                    var Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // Upserts the chat pointer so that repeated runs reuse the same variable row
                    // instead of adding another.
                    var ChatVar = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                    if(ChatVar == null) { db.T_Variables.Add(new T_Variables { Name = "Flow_Create_Chat_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Create", Number = Chat.ID}); }else { ChatVar.Number = Chat.ID; }
                    await db.SaveChangesAsync();
                    // Resets the node pointer to 0 so that browsing starts at the root nodes of
                    // the chosen chat.
                    var RootVar = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                    if(RootVar == null) { db.T_Variables.Add(new T_Variables { Name = "Flow_Create_Flow_Variable", Chat = Body.Chatusername, User = Body.Username, Flow = "Create", Number = 0 }); }else{ RootVar.Number = 0; }
                    await db.SaveChangesAsync();

                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == Chat.ID && u.Parent == 0).ToListAsync();

                    // "Ver flujos" is offered only when the chat has at least one root node
                    // (Parent == 0).
                    if(Flows.Count > 0)
                    {
                        options.Add(new Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });
                    }

                    answer.Add(new Message { Text = new Message._Text { Text = "Selecciona una opcion para aplicar al chatbot" } });
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = 2 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                    return Ok(Return);
                }

                // Step 2: dispatches on the action text chosen from the option list; any other
                // value ends the dialogue at the bottom of this block.
                if (Body.Status == 2)
                {
                    // Delete only asks for confirmation here; step 4 reads the node pointer and
                    // does the work.
                    if(Body.Value == "Eliminar")
                    {
                        answer.Add(new Message { Text = new Message._Text { Text = "Esta opcion eliminara el nodo y todos los flujos asociados a el, esta seguro?" } });
                        Return.Answers = answer; Return.Parameters = new Return.Options { Status = 4 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<_List._Options>
                        {
                            new Entry._List._Options { Value = "Si", Text = "Si" }, new Entry._List._Options { Value = "No", Text = "No" }
                        } } };
                        return Ok(Return);
                    }
                    if(Body.Value == "Ver flujos")
                    {
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                        var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                        
                        // Lists the children of the current node, or the root nodes when the
                        // pointer is still 0, and uses the node name as the value that step 3
                        // matches on.
                        var Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        foreach (var Flow in Flows) { options.Add(new Entry._List._Options { Value = Flow.Name, Text = Flow.Name + " " + Flow.Emoji }); }

                        answer.Add(new Message { Text = new Message._Text { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" } });
                        Return.Answers = answer; Return.Parameters = new Return.Options { Status = 3 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                        return Ok(Return);
                    }
                    // Moves the node pointer from the current node to its parent. For example,
                    // with the pointer on node 12 whose Parent is 9, the pointer becomes 9.
                    if (Body.Value == "Subir un nivel")
                    {
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                        var FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        // FlowParent is the node the pointer is on now, and Flow is that node's
                        // parent, which becomes the new current node.
                        var FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        var Flow = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        FlowVariable_Up.Number = Flow.ID;
                        await db.SaveChangesAsync();

                        options.Add(new Entry._List._Options { Value = "Eliminar", Text = "Eliminar &#x1F5D1;&#xFE0F;" });
                        options.Add(new Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });
                        // Going up again is offered only if the new current node is not itself a
                        // root node.
                        if (Flow.Parent > 0){ options.Add(new Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" }); }

                        answer.Add(new Message { Text = new Message._Text { Text = "Selecciona una opcion para el flujo " + Flow.Name } });
                        Return.Answers = answer; Return.Parameters = new Return.Options { Status = 2 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                        return Ok(Return);
                    }

                    // Reached when Body.Value matches none of the three actions above.
                    answer.Add(new Message { Text = new Message._Text { Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo" } });
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = -1 };
                    return Ok(Return);
                }

                // Step 3: makes the chosen child the current node and offers the actions that
                // apply to it.
                if (Body.Status == 3)
                {
                    var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Matches by name among the children of the current node in the selected chat;
                    // if siblings share a name, the first row returned is used.
                    var Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    // Children of the newly selected node; they decide whether "Ver flujos" is
                    // offered.
                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    options.Add(new Entry._List._Options { Value = "Eliminar", Text = "Eliminar &#x1F5D1;&#xFE0F;" });
                    // "Subir un nivel" is offered only below the root level.
                    if (Flow.Parent > 0) { options.Add(new Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" }); }
                    if (Flows.ToList().Count > 0) { options.Add(new Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" }); }

                    answer.Add(new Message { Text = new Message._Text { Text = "Selecciona una opcion" } });
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = 2 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                    return Ok(Return);
                }

                // Step 4: collects the current node and all its descendants, then deletes them
                // only if the user answered "Si".
                if (Body.Status == 4)
                {
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();
                    var Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    // flowids gathers every node ID to delete, keys holds the nodes whose children
                    // are read in the current pass, and newkeys holds those to read in the next
                    // pass.
                    List<int?> flowids = new List<int?>();
                    List<int?> keys = new List<int?>();
                    List<int?> newkeys = new List<int?>();
                    flowids.Add(Flow.ID);
                    keys = new List<int?> { Flow.ID };
                    // Breadth-first walk that goes down one tree level per pass and is capped at
                    // 50 passes.
                    int counter = 50;
                    do
                    {
                        // Worked case: if node 7 has children 8 and 9, and 9 has child 12, the
                        // first pass adds 8 and 9 and queues only 9; the second pass adds 12 and
                        // queues nothing, giving flowids {7, 8, 9, 12}.
                        foreach (var item in keys)
                        {
                            var Flows = await db.T_Flows.Where(u => u.Parent == item).ToListAsync();
                            foreach (var itemkey in Flows)
                            {
                                var FlowsKeys = await db.T_Flows.Where(u => u.Parent == itemkey.ID).ToListAsync();
                                // Each child is always added for deletion, but it is queued for
                                // the next pass only when it has children of its own, which takes
                                // one extra query per child.
                                if (FlowsKeys.Count > 0) { flowids.Add(itemkey.ID); newkeys.Add(itemkey.ID); }
                                else { flowids.Add(itemkey.ID); }
                            }
                        }
                        // Copies newkeys before clearing it, so the next pass iterates a list that
                        // is not being emptied.
                        keys = new List<int?>(newkeys); newkeys.Clear();
                        counter--;
                    } while (keys.Count != 0 && counter > 0);

                    // The node IDs are collected on both answers, but rows are removed only on
                    // "Si".
                    if (Body.Value == "Si")
                    {
                        foreach (var item in flowids)
                        {
                            // ExecuteDeleteAsync sends a DELETE for each ID directly to the
                            // database, one statement per node.
                            await db.T_Flows.Where(u => u.ID == item).ExecuteDeleteAsync();
                        }
                    }

                    await db.SaveChangesAsync();

                    // Reports whether the deletion happened and asks whether to delete another
                    // node.
                    answer.Add(new Message { Text = new Message._Text { Text = Body.Value == "Si" ? "Se elimino correctamente el nodo y sus flujos, le gustaria eliminar otro nodo?" : "No se elimino el nodo, le gustaria eliminar otro nodo?" } });
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = 5 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = new List<_List._Options>
                    {
                        new Entry._List._Options { Value = "Si", Text = "Si" }, new Entry._List._Options { Value = "No", Text = "No" }
                    } } };
                    return Ok(Return);
                }

                // Step 5: "Si" restarts at the chat selection by returning the same list as step 0
                // with next status 1; any other answer ends the dialogue.
                if (Body.Status == 5)
                {
                    if (Body.Value == "Si")
                    {
                        answer.Add(new Message { Text = new Message._Text { Text = "Selecciona de la lista el chatbot al cual se le agregara un nuevo nodo" } });
                        var Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                        foreach (var Chat in Chats) { options.Add(new Entry._List._Options { Value = Chat.Username, Text = Chat.Username }); }
                        Return.Answers = answer; Return.Parameters = new Return.Options { Status = 1 }; Return.Question = new Return.Entry { List = new Return.Entry._List { Options = options } };
                        return Ok(Return);
                    }

                    answer.Add(new Message { Text = new Message._Text { Text = "Flujo finalizado, puede comenzar de nuevo" } });
                    Return.Answers = answer; Return.Parameters = new Return.Options { Status = -1 };
                    return Ok(Return);
                }

                // Reached for any Status value other than 0 to 5.
                answer.Add(new Message { Text = new Message._Text { Text = "Flujo finalizado, puede comenzar de nuevo" } });
                Return.Answers = answer; Return.Parameters = new Return.Options { Status = -1 };
                return Ok(Return);
            }
            catch (Exception exception)
            {
                // Any exception thrown by a step, such as a lookup that finds no row, is shown to
                // the user as a message and ends the dialogue with status -1 instead of an HTTP
                // error.
                answer.Add(new Message { Text = new Message._Text { Text = "Ocurrio un error en el flujo " + exception.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo" } });
                Return.Answers = answer; Return.Parameters = new Return.Options { Status = -1 };
                return Ok(Return);
            }
        }
    }
}
