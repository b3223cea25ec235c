/*
 * Runs a step-by-step chat dialog that lets an administrator add a node or an endpoint flow to the
 * flow tree of one of their chatbots. Each POST carries a Status that selects one step. That step
 * reads the user's answer from Value or Text and replies with messages, the next Status in
 * Parameters, and either a list of options or a text input. Answers persist between requests as
 * T_Variables rows keyed by Chatusername, Username, the flow name "Create" and a variable name, so
 * later steps depend on rows written by earlier ones. The final steps read those rows back to
 * insert a T_Flows record, while errors and unmatched answers end the dialog with Status -1.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {
        /// <summary>
        /// Single entry point for every step of the dialog, routed by action name. It answers with
        /// HTTP 200 on every path, including errors, so the caller learns the outcome only from
        /// Parameters.Status and the message text. Several branches build their reply without
        /// returning and reach the shared return at the end of the method: Nodo in step 8, the
        /// non-Si answer in step 10, step 13, and the non-Si answer in step 14.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Create([FromBody] Classes.General.Message Body)
        {
            // Messages shown to the user. Each branch adds its text entries and assigns this list
            // to Response.Answers.
            List<Classes.General.Return.Message> Messages = new List<Classes.General.Return.Message>();
            // Options for a list question. Branches that offer fixed choices build their own list
            // inline instead of filling this one.
            List<Classes.General.Return.Entry._List._Options> OptionList = new List<Classes.General.Return.Entry._List._Options>();
            // Filled in by the chosen branch and returned whole, also from the catch block, which
            // reuses the same Messages list.
            Classes.General.Return Response = new Classes.General.Return();

            // Every database read and dereference below runs inside this try. A missing variable
            // row or lookup result that is dereferenced therefore ends in the catch block's Status
            // -1 reply rather than in an error response.
            try
            {
                // Step 0 starts the dialog: it lists the chats whose Administrator equals the
                // caller's Username and asks which one to extend. If the caller administers none,
                // the option list is sent empty.
                if (Body.Status == 0)
                {
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le agregara un nuevo nodo"
                        }
                    });

                    // The Administrator filter limits the offered chats to the caller's own; step
                    // 1 applies the same filter again when resolving the answer.
                    List<T_Chats> ListTable = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                    foreach (T_Chats item in ListTable)
                    {
                        // Value and Text are both the chat's Username. Step 1 receives the chosen
                        // Value and looks the chat up by it.
                        OptionList.Add(new()
                        {
                            Value = item.Username,
                            Text = item.Username
                        });
                    }

                    Response.Answers = Messages;
                    // Each reply's Status matches the branch that handles the answer to its
                    // question, here step 1.
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 1
                    };

                    // Question.List presents the chats as selectable choices.
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList,

                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 1)
                {
                    // Step 1: Body.Value is the chosen chat Username. The lookup also requires
                    // Administrator to equal the caller, so a name from a chat the caller does not
                    // administer yields null, and reading Chat.ID below then throws into the catch
                    // block.
                    T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    // The chosen chat's ID is stored under Flow_Create_Chat_Variable. Later
                    // requests carry only the answer to their own step, and this row is how they
                    // still know which chat the new record belongs to.
                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Find, then add or update: a row left by an earlier run is reused, so
                    // repeating the dialog overwrites the value instead of adding another row with
                    // the same key.
                    if (ChatVariable == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Chat_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Number = Chat.ID
                        });
                    }
                    else
                    {
                        ChatVariable.Number = Chat.ID;
                    }

                    // Saved here, and the position row is saved separately below, so both rows are
                    // stored by the end of this step.
                    await db.SaveChangesAsync();

                    // Flow_Create_Flow_Variable holds the ID of the tree position under which a
                    // new record will be created. The value 0 means the chat's top level, so
                    // picking a chat always restarts at its root.
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (FlowVariable == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Flow_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Number = 0
                        });
                    }
                    else
                    {
                        FlowVariable.Number = 0;
                    }

                    // Second save, so the position row, new or reset, is stored before the menu is
                    // built.
                    await db.SaveChangesAsync();

                    // Top-level entries of the chat (Parent 0) of any Category. Only their count
                    // is used, to decide whether browsing is offered, although Ver flujos later
                    // lists only Category 0 entries.
                    List<T_Flows> ListTable = await db.T_Flows.Where(u => u.Chat_ID == Chat.ID && u.Parent == 0).ToListAsync();

                    // Value is the plain string that step 2 compares against; the HTML character
                    // reference appears only in Text, for display.
                    OptionList.Add(new()
                    {
                        Value = "Crear nuevo",
                        Text = "Crear nuevo &#x1F4BE;"
                    });

                    // Example: a chat with three top-level entries gets both options, while a new
                    // chat with none gets only Crear nuevo.
                    if (ListTable.Count > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    // The menu is answered in step 2, which handles Crear nuevo, Ver flujos and
                    // Subir un nivel.
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Selecciona una opcion para aplicar al chatbot"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 2
                    };

                    // Status 2 goes out together with this option list, so whichever label the
                    // user picks reaches the menu step's Value comparison.
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList,

                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 2)
                {
                    // Step 2 dispatches on the menu choice. The same menu is produced by steps 1
                    // and 3 and by Subir un nivel itself, and each of those leaves the current
                    // tree position saved in the position row.
                    if (Body.Value == "Crear nuevo")
                    {
                        // Crear nuevo only asks for the title; the position where the record will
                        // be created is already stored. The title arrives as free text in
                        // Body.Text and is read at step 4.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Cual es el titulo que llevara el nuevo nodo?"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 4
                        };

                        // Question.Input asks for typed text instead of a list choice; the
                        // placeholder is only a display hint.
                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo Crear registros"
                                }
                            }
                        };

                        // Status 4 routes the typed title to the step that stores it.
                        return Ok(Response);
                    }
                    else if (Body.Value == "Ver flujos")
                    {
                        // Ver flujos reads the stored chat and position, both written in step 1.
                        // If those rows are absent the lookups return null and the Number reads
                        // below throw into the catch block.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        // Children of the current position. Example: with the position at 0 these
                        // are the chat's top-level entries, and after step 3 selected flow ID 5
                        // they are the entries whose Parent is 5.
                        List<T_Flows> ListTable = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        // Only Category 0 entries (nodes created with the Nodo answer at step 8)
                        // are offered for browsing. Category 1 entries, which carry an endpoint,
                        // are loaded here but not listed.
                        foreach (T_Flows item in ListTable.Where(u => u.Category == 0))
                        {
                            // Value is the bare name because step 3 resolves the choice by Name
                            // under the same parent. Text appends the stored emoji, which may be
                            // empty.
                            OptionList.Add(new()
                            {
                                Value = item.Name,
                                Text = item.Name + " " + item.Emoji
                            });
                        }

                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                            }
                        });

                        Response.Answers = Messages;
                        // Status 3 sends the chosen name to the step that moves the position into
                        // that node.
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 3
                        };

                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList,

                            }
                        };

                        return Ok(Response);
                    }
                    else if (Body.Value == "Subir un nivel")
                    {
                        // Subir un nivel moves the position one level up, from the current node to
                        // that node's parent.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        // The position here is a flow ID. The menus offer this option only when
                        // that node's Parent is above 0, so the parent lookup below searches for a
                        // non-zero ID.
                        T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();

                        // Worked example: node A (ID 5, Parent 0) contains node B (ID 9, Parent
                        // 5). With the position at 9, FlowParent is B, FlowsNode is A, and the
                        // position becomes 5. A's Parent is 0, so the option to go up is not
                        // offered again.
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        // Only the position changes. The top level (position 0) is reached again
                        // only through step 1, because stepping up always lands on an existing
                        // node's ID.
                        FlowVariable_Up.Number = FlowsNode.ID;

                        // Saved before the reply, so the next Crear nuevo or Ver flujos works from
                        // the raised position.
                        await db.SaveChangesAsync();

                        // Crear nuevo and Ver flujos are both added unconditionally here, whereas
                        // steps 1 and 3 offer Ver flujos only when there is something to list.
                        OptionList.Add(new()
                        {
                            Value = "Crear nuevo",
                            Text = "Crear nuevo &#x1F4BE;"
                        });

                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });

                        // Offered only when the new position itself has a parent, which keeps the
                        // next step-up from looking for a flow with ID 0.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new()
                            {
                                Value = "Subir un nivel",
                                Text = "Subir un nivel &#x2934;&#xFE0F;"
                            });
                        }

                        // The message names the node the position now points to.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Selecciona una opcion para el flujo " + FlowsNode.Name
                            }
                        });

                        Response.Answers = Messages;
                        // Status 2 brings the user back to this same menu step.
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 2
                        };

                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList,

                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Any other answer ends the dialog; Status -1 with no Question leaves
                        // nothing to answer.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }
                }
                else if (Body.Status == 3)
                {
                    // Step 3: the chosen node name is resolved among the children of the current
                    // position in the stored chat, which is the set that Ver flujos drew its list
                    // from.
                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Matching is by Name and parent, not by ID, so two siblings with the same
                    // name resolve to whichever the query returns first. If nothing matches, Flow
                    // is null and the next line throws into the catch block.
                    T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    // Moving into the node: from now on new records are created with this node as
                    // Parent, and Ver flujos lists its children.
                    FlowVariable.Number = Flow.ID;

                    // Saved so the next request, which carries only the answer, works from the new
                    // position.
                    await db.SaveChangesAsync();

                    // Children of the selected node, of any category, used only for the Ver flujos
                    // check below.
                    List<T_Flows> ListTable = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    OptionList.Add(new()
                    {
                        Value = "Crear nuevo",
                        Text = "Crear nuevo &#x1F4BE;"
                    });

                    // Subir un nivel is offered only when the node is not at the top level. Its
                    // handler depends on this, since it looks the node's parent up by ID.
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Subir un nivel",
                            Text = "Subir un nivel &#x2934;&#xFE0F;"
                        });
                    }

                    // Ver flujos is offered only when at least one child is a Category 0 node,
                    // matching the filter that the listing applies.
                    if (ListTable.Where(u => u.Category == 0).ToList().Count > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    // Crear nuevo is always in this list, so the menu always has at least one
                    // choice.
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Selecciona una opcion"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 2
                    };

                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList,

                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 4)
                {
                    // Step 4: Body.Text is the typed title. It is stored under
                    // Flow_Create_Title_Variable and becomes the new record's Name at creation; a
                    // row from an earlier run is overwritten.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Title_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Title_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    // Saved so that the creation in step 8, 10 or 13 can read the title back.
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Le gustaria asignar un emoji al nodo?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 5
                    };

                    // These options set only Value, which step 5 compares against the literal Si.
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = new()
                            {
                                new()
                                {
                                    Value = "Si"
                                },
                                new()
                                {
                                    Value = "No"
                                }

                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 5)
                {
                    // Step 5 first resets the Emoji row's Generic to null, whatever the answer.
                    // This keeps an emoji saved in an earlier run out of this record; step 6 fills
                    // the row only after a Si.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Emoji" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Emoji",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Generic = null
                        });
                    }
                    else
                    {
                        Flow.Generic = null;
                    }

                    // The reset is saved before branching, so step 6 finds the row it writes into.
                    await db.SaveChangesAsync();

                    // Only the exact value Si asks for an emoji. Any other answer, not only No,
                    // skips straight to the description at step 7.
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Comparteme el emoji"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 6
                        };

                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo 🦺"
                                }
                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Same prompt and Status 7 that step 6 sends, so both answers converge on
                        // a single description step.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Cual sera la descripcion del flujo la cual sera mostrada al usuario al ingresar"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 7
                        };

                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Modulo para generar permisos de usuario"
                                }
                            }
                        };

                        return Ok(Response);
                    }
                }
                else if (Body.Status == 6)
                {
                    // Step 6 updates the row created or reset in step 5, with no null check.
                    // Reaching this step without step 5 for the same chat and user leaves Flow
                    // null and ends in the catch block.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Emoji" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The typed text is stored as UTF-8 bytes in Generic rather than in Text. A
                    // single emoji outside the Basic Multilingual Plane takes four bytes, and the
                    // creation steps decode them back with UTF-8 into the record's Emoji. Whatever
                    // was typed is stored, emoji or not.
                    Flow.Generic = System.Text.Encoding.UTF8.GetBytes(Body.Text);

                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Cual sera la descripcion del flujo la cual sera mostrada al usuario al ingresar"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 7
                    };

                    Response.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Modulo para generar permisos de usuario"
                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 7)
                {
                    // Step 7: the description text is kept under Flow_Create_Prefix_Variable and
                    // ends up in the new record's Prefix column.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Prefix_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Prefix_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    // Saved for the creation step, which reads it back by the same name.
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Por favor elige el tipo de flujo que sera"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 8
                    };

                    // Flujo leads to the endpoint questions (steps 9 to 13) and a Category 1
                    // record; Nodo creates a Category 0 record immediately.
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = new()
                            {
                                new()
                                {
                                    Value = "Flujo",
                                    Text = "Flujo"
                                },
                                new()
                                {
                                    Value = "Nodo",
                                    Text = "Nodo"
                                }

                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 8)
                {
                    // Step 8 with Nodo creates the record now, from the values collected in steps
                    // 1 to 7.
                    if (Body.Value == "Nodo")
                    {
                        // A single query fetches the five rows this record needs, filtered by the
                        // same Chat, Flow and User keys used elsewhere; the named rows are then
                        // picked out in memory.
                        List<T_Variables> ListParameters = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username && (u.Name == "Flow_Create_Chat_Variable" || u.Name == "Flow_Create_Title_Variable" || u.Name == "Flow_Create_Prefix_Variable" || u.Name == "Flow_Create_Flow_Variable" || u.Name == "Emoji")).ToListAsync();

                        T_Variables Chat = ListParameters.FirstOrDefault(u => u.Name == "Flow_Create_Chat_Variable");

                        T_Variables Flow_Create_Title_Variable = ListParameters.FirstOrDefault(u => u.Name == "Flow_Create_Title_Variable");

                        T_Variables Flow_Create_Prefix_Variable = ListParameters.FirstOrDefault(u => u.Name == "Flow_Create_Prefix_Variable");

                        T_Variables Flow_Create_Flow_Variable = ListParameters.FirstOrDefault(u => u.Name == "Flow_Create_Flow_Variable");

                        T_Variables Flow_Create_Emoji_Variable = ListParameters.FirstOrDefault(u => u.Name == "Emoji");

                        // The empty string remains the emoji whenever step 5 left Generic null,
                        // that is, whenever the user answered anything but Si there.
                        string Emoji = "";

                        // The Emoji row itself must exist. Step 5 always creates or resets it;
                        // without it this dereference throws into the catch block.
                        if(Flow_Create_Emoji_Variable.Generic != null)
                        {
                            Emoji = System.Text.Encoding.UTF8.GetString(Flow_Create_Emoji_Variable.Generic);
                        }

                        // Category 0 marks a node: a record without an Endpoint that Ver flujos
                        // lists and step 3 can move into. Parent is the stored position, for
                        // example 0 for the chat's top level or the ID chosen in step 3.
                        db.T_Flows.Add(new()
                        {
                            Category = 0,
                            Chat_ID = Chat.Number,
                            Status = 1,
                            Name = Flow_Create_Title_Variable.Text,
                            Prefix = Flow_Create_Prefix_Variable.Text,
                            Parent = Flow_Create_Flow_Variable.Number,
                            Emoji = Emoji
                        });

                        // The T_Variables rows are left in place after creation. The next run
                        // overwrites them step by step, and steps 1 and 5 reset the position and
                        // emoji.
                        await db.SaveChangesAsync();

                        // No return follows in this branch: the Status 14 reply is built here and
                        // the method continues to its final return.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "El nodo se genero correctamente, le gustaria generar otro nodo?"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 14
                        };

                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = new()
                                {
                                    new()
                                    {
                                        Value = "Si",
                                        Text = "Si"
                                    },
                                    new()
                                    {
                                        Value = "No",
                                        Text = "No"
                                    }

                                }
                            }
                        };
                    }
                    else if (Body.Value == "Flujo")
                    {
                        // Flujo asks for the endpoint URL as free text; nothing checks its format.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Por favor comparteme la url del flujo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 9
                        };

                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo https://sitioweb/api/controlador/funcion"
                                }
                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Any answer other than Nodo or Flujo ends the dialog.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "No se eligio ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }
                }
                else if (Body.Status == 9)
                {
                    // Step 9 stores the endpoint URL text under Flow_Create_Endpoint_Variable, for
                    // the creation in step 10 or 13.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Endpoint_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Endpoint_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    // Si leads to three credential questions (steps 11 to 13); any other answer
                    // creates the record at step 10 without credentials.
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "El flujo tendra seguridad de inicio de sesion por token?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 10
                    };

                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = new()
                            {
                                new()
                                {
                                    Value = "Si",
                                    Text = "Si"
                                },
                                new()
                                {
                                    Value = "No",
                                    Text = "No"
                                }

                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 10)
                {
                    // Step 10: only the exact value Si asks for credentials; any other answer
                    // creates the record now.
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Cual es el usuario que tendra el flujo para la autenticacion por token?"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 11
                        };

                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo Superbotillo"
                                }
                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Each stored value is read with its own query on the same keys. A missing
                        // row makes the matching property read below throw into the catch block.
                        T_Variables Flow_Create_Chat_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables Flow_Create_Title_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Title_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables Flow_Create_Prefix_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Prefix_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables Flow_Create_Flow_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables Flow_Create_Endpoint_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Endpoint_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Variables Flow_Create_Emoji_Variable = await db.T_Variables.Where(u => u.Name == "Emoji" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                        // Category 1 marks an endpoint flow: it carries Endpoint, is not listed by
                        // Ver flujos, and cannot become the position. Username, Password and Token
                        // are left unset on this path.
                        db.T_Flows.Add(new()
                        {
                            Category = 1,
                            Endpoint = Flow_Create_Endpoint_Variable.Text,
                            Chat_ID = Flow_Create_Chat_Variable.Number,
                            Status = 1,
                            Name = Flow_Create_Title_Variable.Text,
                            Prefix = Flow_Create_Prefix_Variable.Text,
                            Parent = Flow_Create_Flow_Variable.Number,
                            Emoji = Flow_Create_Emoji_Variable.Generic != null ? System.Text.Encoding.UTF8.GetString(Flow_Create_Emoji_Variable.Generic) : ""
                        });

                        // After saving, the reply asks whether to add another record and, as in
                        // step 8, the branch falls through to the shared return.
                        await db.SaveChangesAsync();

                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "El flujo se genero correctamente, le gustaria generar otro nodo?"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 14
                        };

                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = new()
                                {
                                    new()
                                    {
                                        Value = "Si",
                                        Text = "Si"
                                    },
                                    new()
                                    {
                                        Value = "No",
                                        Text = "No"
                                    }

                                }
                            }
                        };
                    }
                }
                else if (Body.Status == 11)
                {
                    // Step 11 stores the token-login user name typed by the user, which step 13
                    // copies into the record.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Username_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Username_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    // Saved so that step 13 can read it back as Flow_Create_Username_Variable.
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Cual es el password que tendra el flujo para la autenticacion por token?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 12
                    };

                    Response.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Ejemplo Superpassword"
                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 12)
                {
                    // Step 12 stores the token-login password typed by the user in the row's Text
                    // column, which step 13 copies into the record.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Password_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Password_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Cual es el link que tendra el flujo para la autenticacion por token?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 13
                    };

                    Response.Question = new()
                    {
                        Input = new()
                        {
                            Text = new()
                            {
                                Placeholder = "Ejemplo https://website/api/Login/Authenticate"
                            }
                        }
                    };

                    return Ok(Response);
                }
                else if (Body.Status == 13)
                {
                    // Step 13 stores the login link under Flow_Create_Token_Variable and then
                    // creates the record in the same request.
                    T_Variables Flow = await db.T_Variables.Where(u => u.Name == "Flow_Create_Token_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    if (Flow == null)
                    {
                        db.T_Variables.Add(new()
                        {
                            Name = "Flow_Create_Token_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Create",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        Flow.Text = Body.Text;
                    }

                    // The record's Token is taken straight from Body.Text below, so it does not
                    // depend on this row being read back.
                    await db.SaveChangesAsync();

                    // All stored answers are read back. This path needs eight rows, including the
                    // Username and Password rows from steps 11 and 12.
                    T_Variables Flow_Create_Chat_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Title_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Title_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Prefix_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Prefix_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Flow_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Username_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Username_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Password_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Password_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Endpoint_Variable = await db.T_Variables.Where(u => u.Name == "Flow_Create_Endpoint_Variable" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    T_Variables Flow_Create_Emoji_Variable = await db.T_Variables.Where(u => u.Name == "Emoji" && u.Chat == Body.Chatusername && u.Flow == "Create" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The same Category 1 record as in step 10, plus Username, Password and Token,
                    // where Token is the link typed in this step.
                    db.T_Flows.Add(new()
                    {
                        Category = 1,
                        Endpoint = Flow_Create_Endpoint_Variable.Text,
                        Chat_ID = Flow_Create_Chat_Variable.Number,
                        Status = 1,
                        Name = Flow_Create_Title_Variable.Text,
                        Prefix = Flow_Create_Prefix_Variable.Text,
                        Parent = Flow_Create_Flow_Variable.Number,
                        Username = Flow_Create_Username_Variable.Text,
                        Password = Flow_Create_Password_Variable.Text,
                        Token = Body.Text,
                        Emoji = Flow_Create_Emoji_Variable.Generic != null ? System.Text.Encoding.UTF8.GetString(Flow_Create_Emoji_Variable.Generic) : ""
                    });

                    // After saving, the Status 14 reply is built and the method falls through to
                    // its final return.
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "El flujo se genero correctamente, le gustaria generar otro nodo?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = 14
                    };

                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = new()
                            {
                                new()
                                {
                                    Value = "Si",
                                    Text = "Si"
                                },
                                new()
                                {
                                    Value = "No",
                                    Text = "No"
                                }

                            }
                        }
                    };
                }
                else if (Body.Status == 14)
                {
                    // Step 14: Si restarts at the chat list, repeating step 0's query and reply so
                    // that the next answer goes to step 1.
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Selecciona de la lista el chatbot al cual se le agregara un nuevo nodo"
                            }
                        });

                        // Same chat query as step 0; each option's Value is the chat's Username,
                        // for step 1 to resolve.
                        List<T_Chats> ListTable = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                        foreach (T_Chats item in ListTable)
                        {
                            OptionList.Add(new()
                            {
                                Value = item.Username,
                                Text = item.Username
                            });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = 1
                        };

                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList,

                            }
                        };

                        return Ok(Response);
                    }
                    else
                    {
                        // Any other answer ends the dialog; this branch has no return and reaches
                        // the final one.
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = "Flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Classes.General.Return.Options
                        {
                            Status = -1
                        };
                    }
                }
                else
                {
                    // Statuses with no branch, including -1 sent back after an ending, produce the
                    // closing message.
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Classes.General.Return.Options
                    {
                        Status = -1
                    };

                    return Ok(Response);
                }
            }
            catch (Exception Ex)
            {
                // Every exception ends the dialog with Ex.Message shown to the user. Messages may
                // already hold entries that the failing branch added before it threw, so the reply
                // can contain those followed by this error text.
                Messages.Add(new()
                {
                    Text = new()
                    {
                        Text = "Ocurrio un error en el flujo " + Ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                // Returned with HTTP 200 like every other reply; Status -1 signals that the dialog
                // has ended.
                Response.Answers = Messages;
                Response.Parameters = new Classes.General.Return.Options
                {
                    Status = -1
                };

                return Ok(Response);
            }

            // Shared return for the branches that build Response without returning: Nodo in step
            // 8, the non-Si answer in step 10, step 13, and the non-Si answer in step 14.
            return Ok(Response);
        }
    }
}
