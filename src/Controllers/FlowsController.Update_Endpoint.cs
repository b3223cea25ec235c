/*
 * Runs a step-by-step chat conversation in which a chat administrator picks one of their chats,
 * moves down or up its tree of T_Flows nodes and overwrites one node's Endpoint. Each request's
 * Body.Status names the step to run, and the response's Parameters.Status tells the client which
 * step to send next; -1 ends the conversation. Between requests the position is kept in two
 * T_Variables rows: one holds the chosen chat ID and one holds the current flow ID, where 0 means
 * the chat's top level. Both rows are keyed by Body.Chatusername, Body.Username and the flow name
 * Update. Steps 2 to 4 read those rows, so they rely on step 1 having created them first.
 */
using Quanovan.Classes;
using Quanovan.Classes.General;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static Quanovan.Classes.General.Return;
using static Quanovan.Classes.General.Return.Entry;
using static Quanovan.Classes.General.Return.Entry._List;
using static Quanovan.Classes.General.Return.Message;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {

        /// <summary>
        /// The "[action]" token makes the route segment Update_Endpoint, appended to whatever route
        /// the controller declares.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Endpoint([FromBody] Quanovan.Classes.General.Message Body)
        {
            // The branch that runs fills these three objects, and the catch block reuses Messages
            // and Response, so any answer added before an exception is still sent.
            List<Return.Message> Messages = new List<Return.Message>();
            var OptionList = new List<_Options>();
            Return Response = new();

            try
            {
                // Step 0 starts the conversation by offering the caller's chats and asking the
                // client to reply at step 1.
                if (Body.Status == 0)
                {
                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le editara el endpoint a un nodo"
                        },
                    });

                    // Only chats whose Administrator equals Body.Username are listed. If there are
                    // none, the list question goes out with no options. Value and Text are both
                    // the chat's Username, so step 1 gets back a username to match.
                    foreach(var Chat in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                    {
                        OptionList.Add(new _Options
                        {
                            Value = Chat.Username,
                            Text = Chat.Username
                        });
                    }

                    Response.Answers = Messages;
                    Response.Parameters = new Options
                    {
                        Status = 1
                    };
                    Response.Question = new Entry
                    {
                        List = new _List
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 1 receives the chosen chat username in Body.Value and sets up the two state
                // rows that the later steps depend on.
                if (Body.Status == 1)
                {
                    // Matching on both Administrator and Username limits the choice to chats this
                    // user administers, as offered in step 0.
                    Models.T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();
                    // This is an upsert: it looks for an existing row for this chat, user and
                    // flow, then inserts it or overwrites its Number with the chosen chat's ID.
                    Models.T_Variables? ExistingChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (ExistingChatVariable == null)
                    {
                        db.T_Variables.Add(new Models.T_Variables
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
                        ExistingChatVariable.Number = Chat.ID;
                    }

                    // Saving here is required because the queries below go to the database, and an
                    // entity that was only Added to the context would not be found by them.
                    await db.SaveChangesAsync();

                    // The flow row is also upserted, and its Number is forced to 0, so each new
                    // chat choice starts at the top level even if an earlier session left the
                    // pointer deep in another tree.
                    Models.T_Variables? ExistingFlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (ExistingFlowVariable == null)
                    {
                        db.T_Variables.Add(new Models.T_Variables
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
                        ExistingFlowVariable.Number = 0;
                    }

                    // This save commits the flow row before the re-reads below. These commits stay
                    // in place even if a later line throws.
                    await db.SaveChangesAsync();

                    // Both rows are read back from the database so that ChatVariable and
                    // FlowVariable refer to the stored rows, whether they were just inserted or
                    // already existed.
                    Models.T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    Models.T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // FlowVariable.Number is 0 at this point, so this lists the chat's top-level
                    // nodes. Value is the bare name that step 3 matches on, and Text appends the
                    // node's Emoji for display.
                    foreach (Models.T_Flows flow in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync())
                    {
                        OptionList.Add(new _Options()
                        {
                            Value = flow.Name,
                            Text = flow.Name + " " + flow.Emoji
                        });
                    }

                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                        },
                    });

                    Response.Answers = Messages;
                    // The next request goes to step 3, where the chosen node name is resolved.
                    Response.Parameters = new Options
                    {
                        Status = 3
                    };
                    Response.Question = new Entry
                    {
                        List = new _List
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 2 chooses its action by an exact, case-sensitive comparison of Body.Value
                // with the option Values offered by step 3 or by the Subir un nivel branch.
                if (Body.Status == 2)
                {
                    // Actualizar switches from a list question to free text; the typed link comes
                    // back in Body.Text at step 4.
                    if (Body.Value == "Actualizar")
                    {
                        Messages.Add(new Return.Message
                        {
                            Text = new _Text
                            {
                                Text = "Cual es el nuevo link?"
                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Options
                        {
                            Status = 4
                        };
                        // This is an Input question instead of a List, so the client shows a text
                        // box with this placeholder rather than buttons.
                        Response.Question = new Entry
                        {
                            Input = new _Input
                            {
                                Text = new _Input._Text
                                {
                                    Placeholder = "Ejemplo https://misitioweb.com/api/controlador/funcion"
                                }
                            }
                        };

                        return Ok(Response);
                    }

                    // Ver flujos lists the children of the current node, because
                    // FlowVariable.Number now holds that node's ID instead of 0. Step 3 then
                    // descends into the one the user picks.
                    if (Body.Value == "Ver flujos")
                    {
                        Models.T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        Models.T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        foreach (Models.T_Flows flow in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync())
                        {
                            OptionList.Add(new _Options()
                            {
                                Value = flow.Name,
                                Text = flow.Name + " " + flow.Emoji
                            });
                        }

                        Messages.Add(new Return.Message
                        {
                            Text = new _Text
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Options
                        {
                            Status = 3
                        };
                        Response.Question = new Entry
                        {
                            List = new _List
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }

                    // Subir un nivel moves the stored pointer from the current node to its parent
                    // and then offers the options for that parent.
                    if (Body.Value == "Subir un nivel")
                    {
                        Models.T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                        Models.T_Variables? FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        // FlowParent is the current node, looked up by the stored ID, and
                        // FlowsNode is that node's parent. For example, stored ID 15 with Parent
                        // 12 gives FlowsNode 12, and the pointer becomes 12. This option is only
                        // offered when Parent > 0, so the second lookup normally has a real ID.
                        Models.T_Flows? FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        Models.T_Flows? FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        // These option rules match step 3, with one difference: Ver flujos is
                        // always added here, because the node just left is a child of FlowsNode.
                        if (FlowsNode.Category == 1)
                        {
                            OptionList.Add(new _Options()
                            {
                                Value = "Actualizar",
                                Text = "Actualizar &#x1F504;"
                            });
                        }

                        OptionList.Add(new _Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });

                        // Parent > 0 means FlowsNode is not a top-level node, so there is still a
                        // level above it to go to.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new _Options()
                            {
                                Value = "Subir un nivel",
                                Text = "Subir un nivel &#x2934;&#xFE0F;"
                            });
                        }

                        Messages.Add(new Return.Message
                        {
                            Text = new _Text
                            {
                                Text = "Selecciona una opcion para el flujo " + FlowsNode.Name
                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Options
                        {
                            Status = 2
                        };
                        Response.Question = new Entry
                        {
                            List = new _List
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }

                    // Any other Value, including free text the client let through, ends the
                    // conversation with Status -1.
                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                        },

                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Options
                    {
                        Status = -1
                    };

                    return Ok(Response);
                }

                // Step 3 resolves the chosen node name, moves the pointer down to that node and
                // offers what can be done with it.
                if (Body.Status == 3)
                {
                    Models.T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    Models.T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    // The name is searched only among siblings under the current parent in the
                    // chosen chat, so the same name elsewhere in the tree does not match. If
                    // siblings share a name, FirstOrDefault picks one of them.
                    Models.T_Flows? Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();
                    // After this save, steps 2 and 4 treat this node as the current one.
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();
                    // The node's children are loaded only to decide whether to offer Ver flujos.
                    var Flows = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    // Only nodes with Category 1 get the Actualizar option, so only those can
                    // reach step 4 through this menu.
                    if (Flow.Category == 1)
                    {
                        OptionList.Add(new _Options()
                        {
                            Value = "Actualizar",
                            Text = "Actualizar &#x1F504;"
                        });
                    }

                    // A node with Parent 0 sits at the top level, so Subir un nivel is left out
                    // for it.
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new _Options()
                        {
                            Value = "Subir un nivel",
                            Text = "Subir un nivel &#x2934;&#xFE0F;"
                        });
                    }

                    // With no children, Ver flujos would show an empty list, so it is offered only
                    // when at least one child exists.
                    if (Flows.ToList().Count > 0)
                    {
                        OptionList.Add(new _Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "Selecciona una opcion"
                        },
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Options
                    {
                        Status = 2
                    };
                    Response.Question = new Entry
                    {
                        List = new _List
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }

                // Step 4 writes Body.Text, exactly as received, into the Endpoint of the node that
                // the flow variable currently points to. This code does no format check on the
                // link.
                if (Body.Status == 4)
                {
                    Models.T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();
                    Models.T_Flows? Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();
                    Flow.Endpoint = Body.Text;
                    await db.SaveChangesAsync();
                    
                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?"
                        },
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Options
                    {
                        Status = 5
                    };
                    // Si and No are both Value and Text, and step 5 compares against Si exactly.
                    Response.Question = new Entry
                    {
                        List = new _List
                        {
                            Options = new List<_Options>
                            {
                                new _Options
                                {
                                    Value = "Si",
                                    Text = "Si"
                                },

                                new _Options
                                {
                                    Value = "No",
                                    Text = "No"
                                }
                            }

                        }
                    };

                    return Ok(Response);
                }

                // Step 5 either restarts at chat selection or ends the conversation.
                if (Body.Status == 5)
                {
                    // Si repeats the step 0 chat list, with a different prompt, and sends the
                    // client back to step 1. There, the flow pointer is reset to 0 again.
                    if(Body.Value == "Si")
                    {
                        Messages.Add(new Return.Message
                        {
                            Text = new _Text
                            {
                                Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo"
                            },
                        });

                        foreach (var Chat in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                        {
                            OptionList.Add(new _Options
                            {
                                Value = Chat.Username,
                                Text = Chat.Username
                            });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new Options
                        {
                            Status = 1
                        };
                        Response.Question = new Entry
                        {
                            List = new _List
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }

                    // Any answer other than Si ends the conversation.
                    Messages.Add(new Return.Message
                    {
                        Text = new _Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        },
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Options
                    {
                        Status = -1
                    };

                    return Ok(Response);
                }

                // A Body.Status outside 0 to 5 reaches this point and ends the conversation
                // without touching stored state.
                Messages.Add(new Return.Message
                {
                    Text = new _Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    },
                });

                Response.Answers = Messages;
                Response.Parameters = new Options
                {
                    Status = -1
                };

                return Ok(Response);
            }
            catch (Exception e)
            {
                // Any exception in any step ends up here. The client still gets 200 OK, with
                // Status -1 and the exception message included in the text. Database changes
                // already saved earlier in the same request are kept.
                Messages.Add(new Return.Message
                {
                    Text = new _Text
                    {
                        Text = "Ocurrio un error en el flujo "+e.Message+"<br><br>Flujo finalizado, puede comenzar de nuevo"
                    },
                });

                Response.Answers = Messages;
                Response.Parameters = new Options
                {
                    Status = -1
                };

                return Ok(Response);
            }
        }
    }
}
