/*
 * Runs a multi-turn chatbot conversation in which an administrator picks one of their chats, walks
 * that chat's tree of flow nodes and sets a new password on a node. Each request carries
 * Body.Status, the step the client has reached. Each reply sets Parameters.Status to the step the
 * client should send next, and -1 ends the conversation. Between requests, the chosen chat ID and
 * the current node ID are kept in two T_Variables rows, keyed by Body.Chatusername, Body.Username
 * and the flow name "Update". The usual path is 0 to 1 to 3 to 2, with 2 and 3 alternating while
 * browsing, then 2 to 4 to 5 once Actualizar is chosen.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Quanovan.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quanovan.Classes.General;

namespace Quanovan.Controllers
{

    public partial class FlowsController : ControllerBase
    {



        /// <summary>
        /// Every return in this action, including the catch block, is Ok, so the client must read
        /// Parameters.Status rather than the HTTP status to tell a finished or failed flow from a
        /// continuing one.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Password([FromBody] Message Body)
        {

            // Each step branch fills Messages and OptionList and then attaches them to Response.
            // The catch block appends to the same Messages, so any message added before an
            // exception is sent together with the error text.
            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            Return Response = new Return();
            try
            {
                // Step 0 starts the flow by offering the chats whose Administrator is the caller,
                // using the chat Username as both value and label. The choice comes back at step
                // 1.
                if (Body.Status == 0)
                    {
                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le editara el password del token a un flujo"
                        }
                    });
                    // If the caller administers no chats, the list is sent empty and the client is
                    // still moved to step 1.
                    List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                    foreach (var _Chat in Chats)
                    {
                        OptionList.Add(new Return.Entry._List._Options { Value = _Chat.Username, Text = _Chat.Username });
                    }
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options { Status = 1 };
                    Response.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                // Step 1 receives the chosen chat username in Body.Value, records that chat,
                // resets the current node to 0 (the root level) and lists the root nodes.
                if (Body.Status == 1)
                    {
                        // Filtering on Administrator as well limits the choice to the caller's own
                        // chats. With no match, Chat is null, reading Chat.ID below throws, and
                        // the catch turns that into an error reply that ends the flow.
                        T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        // Upsert: the first run for this conversation adds the row, and later runs
                        // overwrite Number in place.
                        if (ChatVariable == null)
                        {
                            db.T_Variables.Add(new T_Variables
                            {
                                Name = "Flow_Update_Chat_Variable",
                                Chat = Body.Chatusername,
                                User = Body.Username,
                                Flow = "Update",
                                Number = Chat.ID
                            });
                        }
                        else
                        {
                            ChatVariable.Number = Chat.ID;
                        }
                        // Saved before the next query so that the re-reads below find the row just
                        // added; an added but unsaved entity is not returned by a database query.
                        await db.SaveChangesAsync();
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        if (FlowVariable == null)
                        {
                            // Number 0 means root level. Root nodes have Parent 0, which the
                            // listing query below and the Parent > 0 checks in later steps depend
                            // on.
                            db.T_Variables.Add(new T_Variables
                            {
                                Name = "Flow_Update_Flow_Variable",
                                Chat = Body.Chatusername,
                                User = Body.Username,
                                Flow = "Update",
                                Number = 0
                            });
                        }
                        else
                        {
                            FlowVariable.Number = 0;
                        }
                        await db.SaveChangesAsync();
                        // Re-reading both rows gives back the values just written, the chat ID and
                        // 0, so this listing filters the same way as the Ver flujos branch of step
                        // 2.
                        T_Variables ChatVariable_ = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable_ = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable_.Number && u.Parent == FlowVariable_.Number).ToListAsync();
                        foreach (T_Flows Flow_ in Flows)
                        {
                            // The option value is the bare node Name, which step 3 matches
                            // exactly. The label appends the Emoji after a space, so Name "Menu"
                            // with Emoji "X" is shown as "Menu X".
                            OptionList.Add(new Return.Entry._List._Options { Value = Flow_.Name, Text = Flow_.Name + " " + Flow_.Emoji });
                        }
                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                            }
                        });
                        Response.Answers = Messages;
                        // Step 3 will look up the picked name among the children of the current
                        // node, which here is the root.
                        Response.Parameters = new Return.Options { Status = 3 };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }

                    // Step 2 acts on one of the action options built by step 3 or by moving up a
                    // level: Actualizar, Ver flujos or Subir un nivel. Any other value falls
                    // through and ends the flow.
                    if (Body.Status == 2)
                    {
                        if (Body.Value == "Actualizar")
                        {
                            Messages.Add(new Return.Message
                            {
                                Text = new Return.Message._Text
                                {
                                    Text = "Cual es el nuevo password?"
                                }
                            });
                            Response.Answers = Messages;
                            // Step 4 asks for free text, which the client returns in Body.Text
                            // rather than Body.Value.
                            Response.Parameters = new Return.Options { Status = 4 };
                            Response.Question = new Return.Entry
                            {
                                Input = new Return.Entry._Input
                                {
                                    Text = new Return.Entry._Input._Text
                                    {
                                        Placeholder = "Ejemplo superpassword"
                                    }
                                }
                            };
                            return Ok(Response);
                        }

                        if (Body.Value == "Ver flujos")
                        {
                            T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                            T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                            // Lists the children of the current node, because step 3 stored the
                            // chosen node's ID in the flow variable. The reply sends the client
                            // back to step 3 to pick one of them.
                            List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();
                            foreach (T_Flows Flow in Flows)
                            {
                                OptionList.Add(new Return.Entry._List._Options { Value = Flow.Name, Text = Flow.Name + " " + Flow.Emoji });
                            }
                            Messages.Add(new Return.Message
                            {
                                Text = new Return.Message._Text
                                {
                                    Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                                }
                            });
                            Response.Answers = Messages;
                            Response.Parameters = new Return.Options { Status = 3 };
                            Response.Question = new Return.Entry
                            {
                                List = new Return.Entry._List
                                {
                                    Options = OptionList
                                }
                            };
                            return Ok(Response);
                        }

                        // Moves the current node one level up, to the parent of the node last made
                        // current.
                        if (Body.Value == "Subir un nivel")
                        {

                            T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                            T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                            // FlowParent is the current node itself, and FlowsNode is the row
                            // whose ID equals its Parent. This option is only offered when that
                            // Parent is above 0; if no such row exists, FlowsNode is null and the
                            // catch ends the flow.
                            T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                            T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();
                            // Saving the new position makes a following Ver flujos list the
                            // parent's children and a following Actualizar change the parent's
                            // password.
                            FlowVariable_Up.Number = FlowsNode.ID;
                            await db.SaveChangesAsync();

                            // Only nodes with Category 1 get the Actualizar option, the same test
                            // step 3 applies.
                            if (FlowsNode.Category == 1)
                            {
                                OptionList.Add(new Return.Entry._List._Options { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                            }

                            // Unlike step 3, Ver flujos is added here without checking for
                            // children; the node just left has this node as its Parent.
                            OptionList.Add(new Return.Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });

                            // The option to move up appears again only while the new current node
                            // is not a root node.
                            if (FlowsNode.Parent > 0)
                            {
                                OptionList.Add(new Return.Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                            }

                            Messages.Add(new Return.Message
                            {
                                Text = new Return.Message._Text
                                {
                                    Text = "Selecciona una opcion para el flujo " + FlowsNode.Name
                                }
                            });
                            Response.Answers = Messages;
                            // Step 2 again, so the client's next pick lands back in the action
                            // branches above.
                            Response.Parameters = new Return.Options { Status = 2 };
                            Response.Question = new Return.Entry
                            {
                                List = new Return.Entry._List
                                {
                                    Options = OptionList
                                }
                            };
                            return Ok(Response);
                        }

                        // Reached when Body.Value matches none of the three action values,
                        // including an empty or null value.
                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });
                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options { Status = -1 };
                        return Ok(Response);
                    }

                    // Step 3 receives a node name chosen from a listing, makes that node current
                    // and offers the actions that apply to it.
                    if (Body.Status == 3)
                    {
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        // The name is matched only among the children of the current node in the
                        // stored chat, so equal names under other parents don't collide. If
                        // siblings share a name, FirstOrDefaultAsync takes whichever the database
                        // returns first, and with no match Flow is null and the catch ends the
                        // flow.
                        T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();
                        FlowVariable.Number = Flow.ID;
                        await db.SaveChangesAsync();
                        // Fetched only to learn whether the node has children, which decides
                        // whether Ver flujos is offered.
                        List<T_Flows> FlowsNode = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                        // Options are added in this order. For example, a Category 1 node directly
                        // under root with two children gets Actualizar then Ver flujos. A node
                        // meeting none of the three conditions gets an empty list, and any reply
                        // then ends the flow at step 2.
                        if (Flow.Category == 1)
                        {
                            OptionList.Add(new Return.Entry._List._Options { Value = "Actualizar", Text = "Actualizar &#x1F504;" });
                        }
                        // Root-level nodes have Parent 0, so they get no option to move up.
                        if (Flow.Parent > 0)
                        {
                            OptionList.Add(new Return.Entry._List._Options { Value = "Subir un nivel", Text = "Subir un nivel &#x2934;&#xFE0F;" });
                        }

                        if (FlowsNode.ToList().Count > 0)
                        {
                            OptionList.Add(new Return.Entry._List._Options { Value = "Ver flujos", Text = "Ver flujos &#x1F50D;" });
                        }


                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona una opcion"
                            }
                        });
                        Response.Answers = Messages;
                        // Sends the client to step 2 to act on the node just made current.
                        Response.Parameters = new Return.Options { Status = 2 };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }

                    // Step 4 assigns Body.Text directly as the Password of the node held in the
                    // flow variable, which step 3 or a move up set.
                    if (Body.Status == 4)
                    {
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        // With no stored flow variable, or no node with that ID, this line or the
                        // assignment below throws and the catch ends the flow.
                        T_Flows Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();
                        Flow.Password = Body.Text;
                        await db.SaveChangesAsync();

                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?"
                            }
                        });
                        Response.Answers = Messages;
                        // Step 5 expects "Si" or "No" from the fixed two-option list below.
                        Response.Parameters = new Return.Options { Status = 5 };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>
                        {
                            new Return.Entry._List._Options
                            {
                                Value = "Si",
                                Text = "Si"
                            },
                            new Return.Entry._List._Options
                            {
                                Value = "No",
                                Text = "No"
                            }
                        }
                            }
                        };
                        return Ok(Response);
                    }

                    // Step 5 either restarts the selection or ends the flow.
                    if (Body.Status == 5)
                    {
                        // "Si" goes back to the chat list, as at step 0 but with its own prompt.
                        // Step 1 will then reset the current node to root.
                        if (Body.Value == "Si")
                        {

                            Messages.Add(new Return.Message
                            {
                                Text = new Return.Message._Text
                                {
                                    Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo"
                                }
                            });
                            List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                            foreach (T_Chats Chat in Chats)
                            {
                                OptionList.Add(new Return.Entry._List._Options { Value = Chat.Username, Text = Chat.Username });
                            }
                            Response.Answers = Messages;
                            // Returns to step 1, so the stored variables are overwritten for the
                            // newly chosen chat.
                            Response.Parameters = new Return.Options { Status = 1 };
                            Response.Question = new Return.Entry
                            {
                                List = new Return.Entry._List
                                {
                                    Options = OptionList
                                }
                            };
                            return Ok(Response);
                        }

                        // Any value other than "Si", not only "No", ends the flow here.
                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Flujo finalizado, puede comenzar de nuevo"
                            }
                        });
                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options { Status = -1 };
                        return Ok(Response);
                    }

                    // Reached for any Body.Status with no branch above, including -1 if the client
                    // sends it back.
                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options { Status = -1 };
                    return Ok(Response);
            }
            catch (Exception Error)
            {
                // Any exception from the steps lands here. Its message is put into the reply text
                // along with HTML line breaks, and Status -1 ends the flow.
                Messages.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = "Ocurrio un error en el flujo " + Error.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Return.Options { Status = -1 };
                // Still 200 OK, so the client learns of the failure only from the message text and
                // Status -1.
                return Ok(Response);
            }
        }
    }
}
