/*
 * Runs a step-by-step chatbot conversation in which an administrator picks one of their chatbots,
 * walks its tree of flow nodes and sets one node's status to active or inactive. Each request
 * carries the current step in Body.Status and the user's pick in Body.Value. Each reply holds
 * messages, an option list and, in Parameters.Status, the step the next request should carry,
 * where -1 ends the conversation. Between requests, the chosen chatbot ID and the current node ID
 * live in two T_Variables rows keyed by name, Body.Chatusername, Body.Username and the flow tag
 * "Update". Step 1 creates or resets those rows and steps 2 to 4 read them, so a conversation has
 * to pass through step 1 before the later steps work.
 */
using Quanovan.Classes.General;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Quanovan.Models;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {

        /// <summary>
        /// The action name fills the route template, so the last segment of this endpoint's path is
        /// Update_Status.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Status([FromBody] Message Body)
        {
            // These three objects are shared by every branch and by the catch block, so a message
            // added before an exception is still returned, followed by the error text.
            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            var Response = new Return();
            try
            {           
                // Step 0 is the entry point: it lists the chatbots administered by Body.Username
                // and sends the client on to step 1. If the user administers none, the option list
                // is empty.
                if (Body.Status == 0)
                {

                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le editara el status a un nodo",
                        },
                    });

                    // Both value and label are the chat's Username, because step 1 looks the
                    // chatbot up again by matching Body.Value against Username.
                    foreach (var Chat in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                    {
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = Chat.Username,
                            Text = Chat.Username,
                        });
                    }

                    Response.Answers = Messages;
                    // Status 1 tells the client to send the chosen chatbot username back as step
                    // 1.
                    Response.Parameters = new Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = OptionList,
                        },
                    };

                    return Ok(Response);
                }


                // Step 1 receives the chatbot username picked at step 0. The Administrator filter
                // means only a chatbot owned by the requesting user can be found.
                if (Body.Status == 1)
                {
                    var Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // Each conversation variable is stored as an upsert: the row is looked up by
                    // name, chat, flow tag and user, then added if absent or updated in place.
                    var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (ChatVariable == null)
                    {
                        // Number holds the chosen chatbot's ID, which later steps use as the
                        // Chat_ID filter on T_Flows.
                        db.T_Variables.Add(new Models.T_Variables
                        {
                            Name = "Flow_Update_Chat_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Update",
                            Number = Chat.ID,
                        });
                    }
                    else
                    {
                        ChatVariable.Number = Chat.ID;
                    }

                    await db.SaveChangesAsync();

                    // The second variable holds the ID of the current node in the flow tree.
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (FlowVariable == null)
                    {

                        // Number 0 stands for the top of the tree, since top-level flows have
                        // Parent 0, as the Parent > 0 checks in steps 2 and 3 assume. Resetting it
                        // on every pass through step 1 starts navigation at the top, wherever an
                        // earlier conversation stopped.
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
                        FlowVariable.Number = 0;
                    }

                    await db.SaveChangesAsync();

                    // Both rows are read again because, when a row was just created with Add, the
                    // local variable still holds null, and the filter below reads Number from it.
                    ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    // This lists the children of the current node. Because the node is 0 here,
                    // that means the chatbot's top-level flows: for chat ID 3, every T_Flows row
                    // with Chat_ID 3 and Parent 0.
                    foreach (var Flow in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync())
                    {
                        // Value is the bare name because step 3 matches by name; only the label
                        // gets the emoji appended.
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = Flow.Name,
                            Text = $"{Flow.Name} {Flow.Emoji}",
                        });
                    }

                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = "Selecciona un flujo para ver las opciones que tiene disponibles",
                        },
                    });

                    Response.Answers = Messages;
                    // The next step is 3, not 2, because the user first has to pick a node before
                    // any action can apply to it.
                    Response.Parameters = new Return.Options
                    {
                        Status = 3
                    };
                    Response.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = OptionList,
                        },
                    };

                    return Ok(Response);
                }

                // Step 2 receives one of the action values offered by step 3 or by the "Subir un
                // nivel" branch below. Each handled value returns, and any other value ends the
                // conversation.
                if (Body.Status == 2)
                {
                    // This branch only asks for the new value. The change itself happens in step
                    // 4, on the node currently stored in the flow variable.
                    if (Body.Value == "Actualizar")
                    {

                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Cual es el nuevo status?",

                            },
                        });


                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options
                        {
                            Status = 4
                        };
                        // Step 4 compares Body.Value against these two values. The labels append
                        // HTML character references.
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = new List<Return.Entry._List._Options>
                                {
                                    new Return.Entry._List._Options
                                    {
                                        Value = "Activo",
                                        Text = "Activo &#x1F7E2;",
                                    },
                                    new Return.Entry._List._Options
                                    {
                                        Value = "Inactivo",
                                        Text = "Inactivo &#x2B55;",
                                    },
                                },
                            },
                        };
                        return Ok(Response);
                    }

                    // This lists the children of the node chosen at step 3 and returns to step 3,
                    // so the user can go one level deeper. Unlike step 1, these labels carry no
                    // emoji.
                    if (Body.Value == "Ver flujos")
                    {
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        foreach (var Flow in await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync())
                        {
                            OptionList.Add(new Return.Entry._List._Options
                            {
                                Value = Flow.Name,
                                Text = Flow.Name,
                            });
                        }

                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles",

                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options
                        {
                            Status = 3
                        };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = OptionList,
                            },
                        };
                        return Ok(Response);
                    }


                    // This moves the current node up one level. Example: if the current node has
                    // ID 12 and Parent 7, the variable becomes 7. If node 7 has Parent 0, the
                    // "Subir un nivel" option is not offered again.
                    if (Body.Value == "Subir un nivel")
                    {
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        var FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        // FlowParent is the current node itself, found by the stored ID.
                        // FlowsNode, found through its Parent, is the node one level up.
                        var FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();

                        var FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        // Storing the parent's ID makes it the current node. A later "Actualizar"
                        // then changes the parent, and "Ver flujos" lists the parent's children,
                        // including the node just left.
                        FlowVariable_Up.Number = FlowsNode.ID;

                        await db.SaveChangesAsync();

                        // Unlike step 3, these two options are offered here without checking
                        // Category or whether the node has children.
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = "Actualizar",
                            Text = "Actualizar &#x1F504;",
                        });
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;",
                        });
                        // Going up again is offered only while the new current node is not
                        // top-level. At a top-level node Parent is 0, so the option disappears.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new Return.Entry._List._Options
                            {
                                Value = "Subir un nivel",
                                Text = "Subir un nivel &#x2934;&#xFE0F;",
                            });
                        }

                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = $"Selecciona una opcion para el flujo {FlowsNode.Name}",
                            },
                        });

                        Response.Answers = Messages;
                        // The reply returns to step 2, so the user chooses among these options for
                        // the node just reached.
                        Response.Parameters = new Return.Options
                        {
                            Status = 2
                        };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = OptionList,
                            },
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // This branch catches any Body.Value other than the three handled above,
                        // for example a free-typed reply, and ends the conversation.
                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = $"No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo",
                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options
                        {
                            Status = -1
                        };
                        return Ok(Response);
                    }
                }

                // Step 3 receives a flow name from the list shown at step 1 or step 2. The search
                // is limited to the chosen chatbot and the current node's children, so equal names
                // in other branches are not matched. Among siblings that share a name,
                // FirstOrDefault takes one of them.
                if (Body.Status == 3)
                {
                    var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    // The selected node becomes the current node. It is saved now, before the
                    // options are built, because the next step reads it from the database.
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    // The children are fetched only to decide whether "Ver flujos" is worth
                    // offering.
                    var FlowsNode = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    // Only nodes with Category 1 get the status update option in this step.
                    if (Flow.Category == 1)
                    {
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = "Actualizar",
                            Text = "Actualizar &#x1F504;",
                        });
                    }

                    // A top-level node has Parent 0, so going up is offered only below the top
                    // level.
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = "Subir un nivel",
                            Text = "Subir un nivel &#x2934;&#xFE0F;",
                        });
                    }
                    // If none of the three conditions holds, the reply still asks for step 2, but
                    // with an empty option list.
                    if (FlowsNode.ToList().Count > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;",
                        });
                    }

                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = $"Selecciona una opcion",
                        },
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options
                    {
                        Status = 2
                    };
                    Response.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = OptionList,
                        },
                    };

                    return Ok(Response);
                }

                if (Body.Status == 4)
                {
                    // Step 4 applies the value chosen in the "Actualizar" branch to the node whose
                    // ID is stored in the flow variable.
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    var Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    // "Activo" stores 1 and "Inactivo" stores 0. Any other value leaves Status
                    // unchanged, yet the save and the success message below still run.
                    if (Body.Value == "Activo")
                    {
                        Flow.Status = 1;
                    }

                    if (Body.Value == "Inactivo")
                    {
                        Flow.Status = 0;
                    }
                    await db.SaveChangesAsync();

                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = $"Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?",
                        },
                    });

                    Response.Answers = Messages;
                    // Step 5 asks whether to update another node.
                    Response.Parameters = new Return.Options
                    {
                        Status = 5
                    };
                    Response.Question = new Return.Entry
                    {
                        List = new Return.Entry._List
                        {
                            Options = new List<Return.Entry._List._Options>
                            {
                                new Return.Entry._List._Options
                                {
                                    Value = "Si",
                                    Text = "Si",
                                },
                                new Return.Entry._List._Options
                                {
                                    Value = "No",
                                    Text = "No",
                                },
                            },
                        },

                    };

                    return Ok(Response);

                }

                // Control reaches this point only when Status is not 0 to 4, since each of those
                // branches returns.
                if (Body.Status == 5)
                {
                    // "Si" restarts at the chatbot list exactly as step 0 does. The stored
                    // variables are not cleared here, because step 1 overwrites them.
                    if (Body.Value == "Si")
                    {

                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = "Selecciona de la lista el chatbot al cual se le actualizara un nodo",
                            },
                        });

                        // This is the same administrator filter as step 0, so the restart offers
                        // the same chatbots.
                        foreach (var Chat in await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync())
                        {
                            OptionList.Add(new Return.Entry._List._Options
                            {
                                Value = Chat.Username,
                                Text = Chat.Username,
                            });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options
                        {
                            Status = 1
                        };
                        Response.Question = new Return.Entry
                        {
                            List = new Return.Entry._List
                            {
                                Options = OptionList,
                            },
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Any answer other than "Si" ends the conversation.
                        Messages.Add(new Return.Message
                        {
                            Text = new Return.Message._Text
                            {
                                Text = $"Flujo finalizado, puede comenzar de nuevo",
                            },
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options
                        {
                            Status = -1
                        };
                        return Ok(Response);
                    }
                }
                else
                {
                    // This branch covers every Status outside 0 to 5, including negative values
                    // such as the -1 this method hands out, and ends the conversation.
                    Messages.Add(new Return.Message
                    {
                        Text = new Return.Message._Text
                        {
                            Text = $"Flujo finalizado, puede comenzar de nuevo",
                        },
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

            }
            catch (Exception Ex)
            {
                // Any exception thrown in the steps above lands here. Its text is embedded in the
                // reply, followed by HTML line breaks and the closing message.
                Messages.Add(new Return.Message
                {
                    Text = new Return.Message._Text
                    {
                        Text = $"Ocurrio un error en el flujo {Ex.Message}<br><br>Flujo finalizado, puede comenzar de nuevo",
                    },
                });
                Response.Answers = Messages;

                // Errors still return HTTP 200. Status -1 is the only signal telling the client
                // the conversation ended, just as it does in the normal end branches.
                Response.Parameters = new Return.Options
                {
                    Status = -1
                };

                return Ok(Response);
            }
        }
    }
}
