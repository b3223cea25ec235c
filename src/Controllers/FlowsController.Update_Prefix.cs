/*
 * Runs a multi-turn chat dialog in which the caller picks one of the chatbots they administer,
 * moves down and up that chatbot's tree of flows, and overwrites the Prefix of one flow. Each
 * request names its step in Body.Status. Each reply sets Parameters.Status to the step the client
 * should send next, so the client echoes that number back with the user's choice in Value or Text.
 * Between requests the position is kept in two T_Variables rows keyed by variable name,
 * Body.Chatusername, Body.Username and Flow "Update": one holds the chosen chat ID and the other
 * the current flow ID, where 0 means the root level. Any exception is answered with HTTP 200 and
 * Status -1, which ends the dialog.
 */
using Microsoft.AspNetCore.Mvc;
using Quanovan.Models;
using Microsoft.EntityFrameworkCore;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {

        /// <summary>
        /// Request Status 0 is answered with 1, 1 with 3, 3 with 2, and 2 with 4, 3 or 2 depending
        /// on Value. Status 4 is answered with 5, and 5 with 1 or -1. Any other Status, including
        /// -1, ends the dialog.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Prefix([FromBody] Classes.General.Message Body)
        {
            // These lists are filled by whichever branch runs and are attached to Response before
            // returning; the catch block also appends to Messages.
            List<Classes.General.Return.Message> Messages = new List<Classes.General.Return.Message>();
            List<Classes.General.Return.Entry._List._Options> OptionList = new List<Classes.General.Return.Entry._List._Options>();
            Classes.General.Return Response = new Classes.General.Return();
            try
            {
                // Step 0 lists every chat whose Administrator equals the caller's Username. Each
                // option uses the chat Username as both value and label, and that value comes back
                // as Body.Value at step 1. A caller who administers no chats gets an empty list.
                if (Body.Status == 0)
                {
                    Messages.Add(new()
                    {
                        Text = new() { Text = "Selecciona de la lista el chatbot al cual se le editara el prefijo a un nodo" }
                    });

                    var Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                    foreach (var chat in Chats)
                    {
                        OptionList.Add(new()
                        {
                            Value = chat.Username,
                            Text = chat.Username
                        });
                    }

                    // Reply status 1 makes the client send the selected chat Username to step 1.
                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = 1 };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 1 records the chosen chat and resets the position to the root of its flow
                // tree.
                if (Body.Status == 1)
                {
                    // The chat is matched by Username only among the caller's own chats. If
                    // nothing matches, Chat is null and reading Chat.ID below throws, so the catch
                    // ends the dialog.
                    Models.T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // The state row is found by Name, Body.Chatusername, Flow "Update" and
                    // Body.Username. It is created the first time and overwritten afterwards, so
                    // repeated runs reuse one row per combination. Update_Username uses the same
                    // names and keys, so both dialogs share these rows.
                    Models.T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (ChatVariable == null)
                    {
                        db.T_Variables.Add(new()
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
                    // Saving here lets the database queries below find a row that was only just
                    // added, because a LINQ query on the DbSet does not return entities that exist
                    // only in the change tracker.
                    await db.SaveChangesAsync();

                    Models.T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (FlowVariable == null)
                    {
                        db.T_Variables.Add(new()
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
                        // Top-level flows have Parent 0, so setting the position to 0 starts
                        // browsing at the root of the chosen chat.
                        FlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();

                    // Both rows are re-read, so the code below holds tracked entities whether they
                    // were just inserted or already existed.
                    ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Lists the direct children of the current position within the chosen chat;
                    // with the position at 0 these are the top-level flows. Each option's value is
                    // the flow Name, which step 3 uses to find the flow again, and its label
                    // appends the Emoji.
                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();
                    foreach (var Flow in Flows)
                    {
                        OptionList.Add(new()
                        {
                            Value = Flow.Name,
                            Text = Flow.Name + " " + Flow.Emoji
                        });
                    }

                    Messages.Add(new()
                    {
                        Text = new() { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" }
                    });

                    Response.Answers = Messages;
                    // Reply status 3 sends the picked flow name to step 3.
                    Response.Parameters = new() { Status = 3 };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 2 acts on the option picked from the menu built at step 3 or after moving
                // up. Value must equal one of the three literal option values; anything else ends
                // the dialog.
                if (Body.Status == 2)
                {
                    if (Body.Value == "Actualizar")
                    {
                        Messages.Add(new()
                        {
                            Text = new() { Text = "Cual es el nuevo prefijo?" }
                        });

                        Response.Answers = Messages;
                        // Reply status 4 means the next request carries the new prefix in
                        // Body.Text rather than in Value.
                        Response.Parameters = new() { Status = 4 };
                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo Flujo que permitira hacer cambios en la tabla"
                                }
                            }
                        };

                        return Ok(Response);
                    }

                    // Lists the children of the flow stored as the current position. Picking one
                    // at step 3 moves the user down one level.
                    if (Body.Value == "Ver flujos")
                    {
                        Models.T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        Models.T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        var Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();
                        foreach (var Flow in Flows)
                        {
                            OptionList.Add(new()
                            {
                                Value = Flow.Name,
                                Text = Flow.Name + " " + Flow.Emoji
                            });
                        }

                        Messages.Add(new()
                        {
                            Text = new() { Text = "Selecciona un flujo para ver las opciones que tiene disponibles" }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 3 };
                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }

                    // Moves the position one level up: FlowParent is the flow at the current
                    // position, and FlowsNode is that flow's parent, whose ID becomes the new
                    // position. For example, with flow 12 under flow 7 and flow 7 at the top
                    // (Parent 0), position 12 becomes 7, and this menu then omits Subir un nivel
                    // because flow 7 has Parent 0.
                    if (Body.Value == "Subir un nivel")
                    {
                        Models.T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        Models.T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        var FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();

                        // When the current flow is top-level its Parent is 0 and no flow matches,
                        // so FlowsNode is null and the catch ends the dialog. The menus offer this
                        // option only for flows with Parent > 0.
                        var FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        // This menu always offers Actualizar and Ver flujos. The node just reached
                        // always has at least one child, the flow that was left. Labels carry HTML
                        // character references for icons.
                        OptionList.Add(new()
                        {
                            Value = "Actualizar",
                            Text = "Actualizar &#x1F504;"
                        });
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new()
                            {
                                Value = "Subir un nivel",
                                Text = "Subir de nivel &#x2934;&#xFE0F;"
                            });
                        }

                        Messages.Add(new()
                        {
                            Text = new() { Text = "Selecciona una opcion para el flujo " + FlowsNode.Name }
                        });

                        Response.Answers = Messages;
                        // Reply status 2 brings the next menu choice back to this step.
                        Response.Parameters = new() { Status = 2 };
                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }

                    // Reached when Value matched none of the three options.
                    Messages.Add(new()
                    {
                        Text = new() { Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo" }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new() { Status = -1 };
                    return Ok(Response);
                }

                // Step 3 turns a flow name picked from a list into the new current position and
                // builds the menu of actions for that flow.
                if (Body.Status == 3)
                {
                    Models.T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    Models.T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The name is looked up only among children of the current position in the
                    // chosen chat, so equal names in other branches do not collide. If siblings
                    // share a name, the first row returned wins. An unknown name leaves Flow null,
                    // and the next line throws into the catch.
                    var Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    // The child lookup only decides whether Ver flujos is offered; the children
                    // themselves are listed later by step 2.
                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    // Actualizar is always offered. Subir un nivel appears only when the flow has
                    // a parent, and Ver flujos only when it has children, so a top-level flow with
                    // no children gets just Actualizar.
                    OptionList.Add(new()
                    {
                        Value = "Actualizar",
                        Text = "Actualizar &#x1F504;"
                    });
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Subir un nivel",
                            Text = "Subir de nivel &#x2934;&#xFE0F;"
                        });
                    }
                    if (Flows.ToList().Count > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    Messages.Add(new()
                    {
                        Text = new() { Text = "Selecciona una opcion" }
                    });

                    Response.Answers = Messages;
                    // Reply status 2 sends the chosen action to step 2.
                    Response.Parameters = new() { Status = 2 };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 4 looks up the flow at the stored position by ID alone and writes Body.Text
                // into its Prefix as given, then saves at once.
                if (Body.Status == 4)
                {
                    Models.T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    Flow.Prefix = Body.Text;
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new() { Text = "Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?" }
                    });

                    Response.Answers = Messages;
                    // Reply status 5 asks whether to edit another flow, offering fixed Si and No
                    // options.
                    Response.Parameters = new() { Status = 5 };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = new List<Classes.General.Return.Entry._List._Options>(){
                                new(){Value = "Si",Text = "Si"},
                                new(){Value = "No",Text = "No"}
                            }
                        }
                    };

                    return Ok(Response);
                }

                // Step 5: Si returns to the chat list with reply status 1, skipping step 0. Any
                // other value, including a missing one, ends the dialog.
                if (Body.Status == 5)
                {
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new()
                        {
                            Text = new() { Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo" }
                        });

                        var Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                        foreach (var chat in Chats)
                        {
                            OptionList.Add(new()
                            {
                                Value = chat.Username,
                                Text = chat.Username
                            });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = 1 };
                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new()
                        {
                            Text = new() { Text = "Flujo finalizado, puede comenzar de nuevo" }
                        });
                        Response.Answers = Messages;
                        Response.Parameters = new() { Status = -1 };
                        return Ok(Response);
                    }
                }

                // Reached for any Status outside 0 to 5, including a -1 sent back by the client.
                Messages.Add(new()
                {
                    Text = new() { Text = "Flujo finalizado, puede comenzar de nuevo" }
                });
                Response.Answers = Messages;
                Response.Parameters = new() { Status = -1 };
                return Ok(Response);
            }
            catch (Exception ex)
            {
                // Errors come back as a normal 200 reply whose text includes the exception
                // message. Status -1 makes the client treat the dialog as finished.
                Messages.Add(new()
                {
                    Text = new() { Text = "Ocurrio un error en el flujo " + ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo" }
                });
                Response.Answers = Messages;
                Response.Parameters = new() { Status = -1 };
                return Ok(Response);
            }
        }
    }
}
