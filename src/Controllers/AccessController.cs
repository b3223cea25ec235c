/*
 * Runs four multi-step chat dialogs that let an administrator grant or revoke users' access,
 * either to every flow of a chat or to one flow node and the nodes related to it. Each POST
 * carries a step number in Body.Status, and the action runs the matching block. The reply holds
 * bot messages, a question (an option list or a free-text area) and Parameters.Status, the step
 * the client should send next; -1 ends the dialog. Choices made in earlier steps persist between
 * requests as T_Variables rows keyed by chat, user, a per-dialog label and a name. Granting goes
 * through New.Generate with settings read from T_Parameters, while revoking deletes access rows
 * directly.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quanovan.Models;
using Quanovan.Classes.General;
using Quanovan.Classes.Access;
using Microsoft.AspNetCore.Authorization;

namespace Quanovan.Controllers
{
    /// <summary>
    /// Each action is reached at api/Access/ followed by the method name, through the [controller]
    /// and [action] route tokens. Every call must authenticate with the Bearer scheme, and
    /// [ApiController] binds the JSON body into Message.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class AccessController : ControllerBase
    {
        /// <summary>
        /// All queries, tracked edits and SaveChangesAsync commits of a request go through this one
        /// context, so a pending Remove or Add is only written when that request calls
        /// SaveChangesAsync.
        /// </summary>
        private readonly ChatbotContext db;

        /// <summary>
        /// The context is the controller's only state. Anything a dialog must remember from one
        /// step to the next is therefore stored in the database, never in fields.
        /// </summary>
        public AccessController(ChatbotContext context)
        {
            db = context;
        }

        /// <summary>
        /// Grants access to every flow of a chosen chat. Step 0 lists the caller's chats, step 1
        /// stores the chosen chat, step 2 takes newline-separated usernames and grants each one
        /// access, and step 3 asks whether to start again. This action has no try/catch, so an
        /// exception in a step leaves the action instead of becoming a chat message.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Add_Chat([FromBody] Message Body)
        {
            // Messages collects the bot's replies, OptionList the choices offered to the user, and
            // Response the envelope every branch returns. Each branch fills only the parts it
            // needs and returns at once, so no two steps run in one request.
            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            Return Response = new Return();
            #region INICIO
            // Step 0 offers each chat whose Administrator equals the caller's Username. Value and
            // Text are both the chat's Username, the string step 1 later matches against
            // Body.Text. An administrator with no chats gets an empty option list but is still
            // moved on to step 1.
            if (Body.Status == 0)
            {
                List<T_Chats> Chats = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();
                foreach(T_Chats Add in Chats)
                {
                    OptionList.Add(new Return.Entry._List._Options()
                    {
                        Value = Add.Username,
                        Text = Add.Username
                    });
                }
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Porfavor, selecciona el chat que buscas generar accesos"
                    }
                });
                Response.Answers = Messages;
                // Parameters.Status = 1 tells the client which step number to send with its next
                // answer; the server keeps no record of the current step itself.
                Response.Parameters = new Return.Options()
                {
                    Status = 1
                };
                // A List question makes the client show the options as choices; the chosen one
                // comes back in the next request.
                Response.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }
            #endregion

            #region SELECCION DE CHAT
            // Step 1 receives the chat username in Body.Text. The lookup needs both Username and
            // Administrator to match, so only chats the caller administers are accepted.
            if (Body.Status == 1)
            {

                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Body.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                // A name outside that set ends the dialog with status -1 instead of asking again.
                if (Chat == null)
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // The chosen chat is kept in the T_Variables row with Chat = Body.Chatusername,
                // User = Body.Username, Flow = "Chat" and Name = "Chat". Number holds the chat ID
                // and Text the chat username, and step 2 reads the same key to recover the chat.
                T_Variables? Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Chat" && u.Name == "Chat" && u.User == Body.Username).FirstOrDefaultAsync();

                // Upsert: the first run inserts the row and later runs overwrite it, so this code
                // keeps a single selection per key.
                if (Variable_Chat == null)
                {
                    db.T_Variables.Add(new T_Variables()
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Chat",
                        Name = "Chat",
                        Number = Chat.ID,
                        Text = Body.Text
                    });
                }
                else
                {
                    Variable_Chat.Text = Body.Text;
                    Variable_Chat.Number = Chat.ID;
                }

                // Must be committed before replying, because step 2 arrives as a separate request
                // and reads the row back from the database.
                await db.SaveChangesAsync();
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Ahora comparteme los usuarios que tendran accesos"
                    }
                });

                // An Area question asks for free text. The placeholder shows one username per
                // line, the format that step 2 splits on.
                Response.Question = new Return.Entry()
                {
                    Area = new Return.Entry._Area()
                    {
                        Placeholder = "Ejemplo Usuario1\nUsuario2\nUsuario2\n.\n.\n."
                    }
                };


                Response.Answers = Messages;
                Response.Parameters = new Return.Options()
                {
                    Status = 2
                };

                return Ok(Response);
            }
            #endregion

            #region ACCESO A CHAT
            // Step 2 grants access to the stored chat for every username listed in Body.Text.
            if (Body.Status == 2)
            {
                // Only spaces are removed before splitting on '\n', so "ana\n bob" becomes ["ana",
                // "bob"]. Tabs and carriage returns are not removed and stay part of the name that
                // is looked up.
                string[] Emails = Body.Text.Replace(" ", "").Split('\n');
                T_Variables? Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.Flow == "Chat" && u.Name == "Chat" && u.User == Body.Username).FirstOrDefaultAsync();
                // Every flow whose Chat_ID is the stored chat ID is included, whatever its Parent
                // or Category, so the grant covers the whole flow tree of the chat.
                List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == Variable_Chat.Number).ToListAsync();
                // Six T_Parameters rows are read by Name to build the mail and URL settings that
                // New.Generate receives; each lookup takes the first row with that name.
                T_Parameters Quanovan_Url = await db.T_Parameters.Where(u => u.Name == "BOOTIURL").FirstOrDefaultAsync();
                T_Parameters Smtp_Adress = await db.T_Parameters.Where(u => u.Name == "SMTPSENDER").FirstOrDefaultAsync();
                T_Parameters Smtp_Port = await db.T_Parameters.Where(u => u.Name == "SMTPPORT").FirstOrDefaultAsync();
                T_Parameters Smtp_Host = await db.T_Parameters.Where(u => u.Name == "SMTPSERVER").FirstOrDefaultAsync();
                T_Parameters Smtp_User = await db.T_Parameters.Where(u => u.Name == "SMTPUSERNAME").FirstOrDefaultAsync();
                T_Parameters? Smtp_Password = await db.T_Parameters.Where(u => u.Name == "SMTPPASSWORD").FirstOrDefaultAsync();

                // EmailParameters bundles sender address, host, port, user, password and base URL
                // exactly as stored in the parameter rows, without conversion.
                EmailParameters EmailData = new EmailParameters()
                {
                    Adress = Smtp_Adress.Value,
                    Host = Smtp_Host.Value,
                    Url = Quanovan_Url.Value,
                    Password = Smtp_Password.Value,
                    Port = Smtp_Port.Value,
                    User = Smtp_User.Value
                };

                // New.Generate takes the flow IDs as List<int?>, so the IDs are copied into a list
                // of that type in query order.
                List<int?> FlowsList = new List<int?>();

                foreach(T_Flows Flow in Flows)
                {
                    FlowsList.Add(Flow.ID);
                }
                List<string> UsuariosInexistentes = new List<string>();
                List<string> Errores = new List<string>();
                // Each entry is matched exactly against T_Users.Username. A found user is passed
                // to New.Generate with all flow IDs and the stored chat ID. An entry with no
                // matching user goes to UsuariosInexistentes and Generate is not called for it.
                foreach(string Email in Emails)
                {
                    T_Users? User = await db.T_Users.Where(u => u.Username == Email).FirstOrDefaultAsync();

                    if(User != null)
                    {
                        // A non-empty returned string counts as an error and is kept with a
                        // leading <br>. An empty string means the grant for that user is treated
                        // as successful.
                        string Error = await Quanovan.Classes.Access.New.Generate(User.Username, db, FlowsList, Variable_Chat.Number, EmailData);
                        if(Error.Length > 0)
                        {
                            Errores.Add("<br>" + Error);
                        }
                    }
                    else
                    {
                        UsuariosInexistentes.Add("<br>" + Email);
                    }
                }

                // Joining with an empty separator relies on the <br> already prefixed to each
                // entry, so ["<br>a", "<br>b"] becomes "<br>a<br>b", ready to render as HTML
                // lines.
                string ErroresString = String.Join(String.Empty, Errores);
                string ExistentesString = String.Join(String.Empty, UsuariosInexistentes);
                // Both sections get a heading and a trailing double break. Which of them end up in
                // the reply is decided just below.
                string ErroresFinalString = "los siguientes emails presentaron error durante la generacion del acceso<br>" + ErroresString + "<br><br>";
                string ExistentesFinalString = "los siguientes emails no se encontro la cuenta<br>" + ExistentesString + "<br><br>";
                string MessageString = "";
                // If either list is non-empty, both sections are appended. A run where only
                // unknown users occurred therefore still shows the error heading with nothing
                // under it. The success prefix appears in both cases, followed by the question
                // about granting more.
                if(ErroresString.Length > 0 || ExistentesString.Length > 0)
                {
                    MessageString = "✅Los accesos se generaron correctamente✅ sin embargo " + ErroresFinalString + ExistentesFinalString +  "le gustaria generar mas accesos?";
                }
                else
                {
                    MessageString = "✅Los accesos se generaron correctamente✅, le gustaria generar mas accesos?";
                }

                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = MessageString
                    }
                });


                Response.Answers = Messages;

                // The next step is 3. The Si/No options go into OptionList, which step 2 has not
                // used up to this point, so the list holds only these two entries.
                Response.Parameters = new Return.Options()
                {
                    Status = 3
                };
                OptionList.Add(new Return.Entry._List._Options()
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Return.Entry._List._Options()
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = OptionList
                    }

                };

                return Ok(Response);
            }
            #endregion

            #region VOLVEMOS A EMPEZAR SI LO NECESITA
            // Step 3 reads the answer from Body.Value, not Body.Text.
            if (Body.Status == 3)
            {
                // "Si" rebuilds the same chat list as step 0 and sends the client back to step 1.
                // Any other value, null included, ends the dialog with -1.
                if (Body.Value == "Si")
                {
                    List<T_Chats> Chats = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();
                    foreach (T_Chats Add in Chats)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Username,
                            Text = Add.Username
                        });
                    }
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Porfavor, selecciona el chat que buscas generar accesos"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 1
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                else
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });

                    Response.Answers = Messages;

                    Response.Parameters = new Return.Options()
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }
            }
            #endregion


            // Fallback for any Status the blocks above do not handle, such as -1 or an
            // out-of-range number: a closing message and -1.
            Messages.Add(new Return.Message()
            {
                Text = new Return.Message._Text()
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });

            Response.Answers = Messages;

            Response.Parameters = new Return.Options()
            {
                Status = -1
            };

            return Ok(Response);

        }


        /// <summary>
        /// Grants access to one flow node chosen by walking the chat's flow tree. Step 0 lists
        /// chats, step 1 stores the chat and resets the position to the top level, step 3 picks a
        /// node by name, and step 2 acts on the current node (Generar, Ver flujos, Subir un nivel).
        /// Steps 2 and 3 alternate while browsing. Step 4 collects users and grants access, and
        /// step 5 asks whether to start again.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Add_Flow([FromBody] Message Body)
        {


            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            Return Response = new Return();
            // The try covers every step. An absent row, such as an unknown chat name leaving Chat
            // null when Chat.ID is read, becomes an exception that the catch turns into a chat
            // message with status -1.
            try
            {
                #region INICIO
                // Step 0 builds the same chat list as Add_Chat's first step, with a different
                // prompt placed before the options.
                if (Body.Status == 0)
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le dara acceso a un nodo"
                        }
                    });
                    List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                    foreach (T_Chats Add in Chats)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Username,
                            Text = Add.Username
                        });
                    }
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 1
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                #endregion

                #region SELECCION DE CHAT
                if (Body.Status == 1)
                {

                    // Step 1 takes the chat by the caller as Administrator and the name in
                    // Body.Text.
                    T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Text).FirstOrDefaultAsync();

                    // This dialog keeps two rows under Flow = "Flow". Access_Flow_Chat_Variable
                    // holds the chosen chat ID, and Access_Flow_Flow_Variable holds the current
                    // node ID, where 0 stands for the top level (flows whose Parent is 0).
                    T_Variables? ChatVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (ChatVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Name = "Access_Flow_Chat_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Flow",
                            Number = Chat.ID,
                        });
                    }
                    else
                    {
                        ChatVariable.Number = Chat.ID;
                    }
                    // Saved at once so the later re-read finds the row even when it was only just
                    // inserted.
                    await db.SaveChangesAsync();


                    T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (FlowVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Name = "Access_Flow_Flow_Variable",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Flow",
                            Number = 0,
                        });
                    }
                    else
                    {
                        // Choosing a chat always restarts navigation at the top level, dropping
                        // any node position left over from an earlier run.
                        FlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();

                    // Both rows are read back from the database, so newly inserted and updated
                    // rows are handled the same way. Their Number values select the chat and the
                    // parent for the child query.
                    T_Variables ChatVariableUpdate = await db.T_Variables.Where(u => u.Name == "Access_Flow_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariableUpdate = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();


                    // With the position reset to 0 this returns the top-level flows of the chosen
                    // chat. Value is the bare Name, which step 3 matches; Text appends the emoji
                    // for display only.
                    List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariableUpdate.Number && u.Parent == FlowVariableUpdate.Number).ToListAsync();

                    foreach (T_Flows Add in Flows)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Name,
                            Text = Add.Name + " " + Add.Emoji
                        });
                    }

                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                        }
                    });

                    Response.Answers = Messages;
                    // The next step is 3 (node selection), not 2, because a node has to be picked
                    // before any action can apply to it.
                    Response.Parameters = new Return.Options()
                    {
                        Status = 3
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);

                }
                #endregion

                #region SELECCION DE SUBFLUJO
                // Step 2 receives in Body.Value one of the action options built by step 3 or by
                // the "Subir un nivel" branch.
                if (Body.Status == 2)
                {

                    // "Generar" only asks for the user list. The target node stays the one stored
                    // in Access_Flow_Flow_Variable, which step 4 reads.
                    if (Body.Value == "Generar")
                    {
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Comparteme los emails a los que se les generara el acceso"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 4
                        };
                        Response.Question = new Return.Entry()
                        {
                            Area = new Return.Entry._Area()
                            {
                                Placeholder = "Ejemplo correo1@gmail.com\ncorreo2@gmail.com\n."
                            }
                        };
                        return Ok(Response);
                    }
                    else if (Body.Value == "Ver flujos")
                    {

                        // "Ver flujos" lists the children of the current node, those whose Parent
                        // equals the stored node ID, and moves to step 3 so one of them can be
                        // picked.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                        List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        foreach (T_Flows Add in Flows)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = Add.Name,
                                Text = Add.Name + " " + Add.Emoji
                            });

                        }

                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 3
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else if (Body.Value == "Subir un nivel")
                    {

                        // "Subir un nivel" moves the stored position to the parent of the current
                        // node. Example: with A (ID 5, Parent 0), its child B (ID 9, Parent 5) and
                        // the position at 9, FlowParent is B, FlowsNode is A, and the position
                        // becomes 5.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();
                        // The new position is committed before the reply so the next request
                        // starts from it.
                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        // "Ver flujos" is offered without checking for children, because the node
                        // just left has FlowsNode as its Parent.
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Generar",
                            Text = "Generar &#x1F504;"
                        });
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                        // Climbing further is offered only when the new node has a Parent above
                        // the top level. At A in the example Parent is 0, so the option is left
                        // out.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = "Subir un nivel",
                                Text = "Subir un nivel &#x2934;&#xFE0F;"
                            });
                        }



                        // The prompt names the node now current, so the user can see where the
                        // climb ended.
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona una opcion para el flujo " + FlowsNode.Name
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 2
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else
                    {
                        // Any other value, including an empty one, ends the dialog instead of
                        // asking again.
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;

                        Response.Parameters = new Return.Options()
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }

                }
                #endregion

                #region SELECCION DE NODO
                // Step 3 receives in Body.Value a flow name taken from the last list shown.
                if (Body.Status == 3)
                {

                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                    // The name is matched only among children of the current position in the
                    // stored chat, so equal names in other branches are ignored. Among siblings
                    // sharing a name, the first row returned wins.
                    T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    // The picked node becomes the current position and is saved before the options
                    // are built, so steps 2 and 4 act on it.
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    // The picked node's children in the same chat decide whether "Ver flujos" is
                    // offered.
                    List<T_Flows> FlowsExist = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    // Generar is always offered. Subir un nivel is added when the node is not
                    // top-level, and Ver flujos when it has children. The next step is 2.
                    OptionList.Add(new Return.Entry._List._Options()
                    {
                        Value = "Generar",
                        Text = "Generar &#x1F504;"
                    });
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Subir un nivel",
                            Text = "Subir un nivel &#x2934;&#xFE0F;"
                        });
                    }
                    if (FlowsExist.ToList().Count > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona una opcion"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 2
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                #endregion

                #region GENERACION DE ACCESOS
                if (Body.Status == 4)
                {
                    // The target is whatever node the stored position points to; steps 2 and 3
                    // have kept it up to date.
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Access_Flow_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Flows Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    // Same splitting rule as Add_Chat: spaces are removed and each '\n'-separated
                    // entry is one username.
                    string[] splitedusers = Body.Text.Replace(" ", "").Split('\n');
                    List<int?> FlowsAccess = new List<int?>();

                    List<int?> FlowsActive = new List<int?>();
                    List<int?> FlowsTemp = new List<int?>();

                    // The chosen node is always granted. Only a node with Category 0 is expanded
                    // downward, so a node of any other category grants just itself plus its
                    // ancestors.
                    FlowsAccess.Add(Flow.ID);
                    if (Flow.Category == 0)
                    {
                        FlowsActive.Add(Flow.ID);
                    }

                    // Breadth-first descent. Each pass queries the children of every active ID
                    // within the node's chat and adds all of them to FlowsAccess. Only Category 0
                    // children are queued for the next pass. Limit stops the loop after 50 passes,
                    // that is 50 levels below the chosen node.
                    int Limit = 50;
                    do
                    {

                        foreach (int? item in FlowsActive)
                        {
                            // This runs synchronously with ToList inside the async method, one
                            // query per active node per pass.
                            List<T_Flows> FlowsNodes = db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == item).ToList();

                            foreach (T_Flows FlowItem in FlowsNodes)
                            {
                                if (FlowItem.Category == 0)
                                {
                                    FlowsAccess.Add(FlowItem.ID);
                                    FlowsTemp.Add(FlowItem.ID);
                                }
                                else
                                {
                                    FlowsAccess.Add(FlowItem.ID);
                                }
                            }
                        }

                        // Copying FlowsTemp before clearing it gives the next pass its own list,
                        // while FlowsTemp is reused to collect the level after that.
                        FlowsActive = new List<int?>(FlowsTemp);
                        FlowsTemp.Clear();

                        Limit--;
                    } while (FlowsActive.Count != 0 && Limit > 0);



                    // Ancestor walk. Starting again from the chosen node, each pass adds the
                    // current ID and queues its Parent until a node with Parent 0 is reached, also
                    // capped at 50 passes.
                    FlowsActive = new List<int?>();
                    FlowsTemp = new List<int?>();

                    FlowsActive.Add(Flow.ID);


                    Limit = 50;
                    do
                    {

                        foreach (int? item in FlowsActive)
                        {
                            // The lookup is limited to the chosen node's chat, so a Parent
                            // pointing outside that chat yields no row.
                            T_Flows? FlowItem = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.ID == item).FirstOrDefaultAsync();

                            // Trace: chosen B (ID 9, Parent 5, Category 0) with one child C (ID
                            // 12, Category 1) under A (ID 5, Parent 0). Descent gives [9, 12]. The
                            // walk adds 9 again and queues 5, then adds 5, ending with [9, 12, 9,
                            // 5]. The chosen ID therefore appears twice, and the list is passed to
                            // Generate as is.
                            if (FlowItem.Parent != 0)
                            {
                                FlowsAccess.Add(FlowItem.ID);
                                FlowsTemp.Add(FlowItem.Parent);
                            }
                            else
                            {
                                FlowsAccess.Add(FlowItem.ID);
                            }

                        }

                        FlowsActive = new List<int?>(FlowsTemp);
                        FlowsTemp.Clear();

                        Limit--;
                    } while (FlowsActive.Count != 0 && Limit > 0);


                    // Same mail and URL settings as in Add_Chat's grant step, read fresh for this
                    // request.
                    T_Parameters Quanovan_Url = await db.T_Parameters.Where(u => u.Name == "BOOTIURL").FirstOrDefaultAsync();
                    T_Parameters Smtp_Adress = await db.T_Parameters.Where(u => u.Name == "SMTPSENDER").FirstOrDefaultAsync();
                    T_Parameters Smtp_Port = await db.T_Parameters.Where(u => u.Name == "SMTPPORT").FirstOrDefaultAsync();
                    T_Parameters Smtp_Host = await db.T_Parameters.Where(u => u.Name == "SMTPSERVER").FirstOrDefaultAsync();
                    T_Parameters Smtp_User = await db.T_Parameters.Where(u => u.Name == "SMTPUSERNAME").FirstOrDefaultAsync();
                    T_Parameters? Smtp_Password = await db.T_Parameters.Where(u => u.Name == "SMTPPASSWORD").FirstOrDefaultAsync();

                    EmailParameters EmailData = new EmailParameters()
                    {
                        Adress = Smtp_Adress.Value,
                        Host = Smtp_Host.Value,
                        Url = Quanovan_Url.Value,
                        Password = Smtp_Password.Value,
                        Port = Smtp_Port.Value,
                        User = Smtp_User.Value
                    };

                    List<string> UsuariosInexistentes = new List<string>();
                    List<string> Errores = new List<string>();

                    // Each known user is granted the collected IDs within the chosen node's
                    // Chat_ID. Errors and unknown names are gathered for the summary.
                    foreach (string Email in splitedusers)
                    {
                        T_Users? User = await db.T_Users.Where(u => u.Username == Email).FirstOrDefaultAsync();

                        if (User != null)
                        {
                            // As in Add_Chat, a non-empty string from Generate counts as an error
                            // for this user.
                            string Error = await Quanovan.Classes.Access.New.Generate(User.Username, db, FlowsAccess, Flow.Chat_ID, EmailData);
                            if (Error.Length > 0)
                            {
                                Errores.Add("<br>" + Error);
                            }
                        }
                        else
                        {
                            UsuariosInexistentes.Add("<br>" + Email);
                        }
                    }

                    // The summary follows Add_Chat's rules: headings appear only when at least one
                    // list is non-empty, and then both headings appear.
                    string ErroresString = String.Join(String.Empty, Errores);
                    string ExistentesString = String.Join(String.Empty, UsuariosInexistentes);
                    string ErroresFinalString = "los siguientes emails presentaron error durante la generacion del acceso<br>" + ErroresString + "<br><br>";
                    string ExistentesFinalString = "los siguientes emails no se encontro la cuenta<br>" + ExistentesString + "<br><br>";
                    string MessageString = "";
                    if (ErroresString.Length > 0 || ExistentesString.Length > 0)
                    {
                        MessageString = "✅Los accesos se generaron correctamente✅ sin embargo " + ErroresFinalString + ExistentesFinalString + "le gustaria generar mas accesos?";
                    }
                    else
                    {
                        MessageString = "✅Los accesos se generaron correctamente✅, le gustaria generar mas accesos?";
                    }

                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = MessageString
                        }
                    });

                    Response.Answers = Messages;
                    // The next step is 5, with an inline Si/No list built here instead of
                    // OptionList.
                    Response.Parameters = new Return.Options()
                    {
                        Status = 5
                    };

                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = new List<Return.Entry._List._Options>()
                            {
                                    new Return.Entry._List._Options()
                                    {
                                        Value = "Si",
                                        Text = "Si"
                                    },
                                    new Return.Entry._List._Options()
                                    {
                                        Value = "No",
                                        Text = "No"
                                    }


                            }
                        }

                    };

                    return Ok(Response);
                }
                #endregion

                #region VOLVEMOS A EMPEZAR SI LO NECESITA
                // Step 5 checks Body.Value.
                if (Body.Status == 5)
                {
                    // "Si" restarts at the chat list and step 1. Any other value ends the dialog
                    // with -1.
                    if (Body.Value == "Si")
                    {

                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona de la lista el chatbot al cual se le generara acceso a un nodo"
                            }
                        });
                        List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                        foreach (T_Chats Add in Chats)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = Add.Username,
                                Text = Add.Username
                            });
                        }
                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 1
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;

                        Response.Parameters = new Return.Options()
                        {
                            Status = -1
                        };
                        return Ok(Response);
                    }

                }
                #endregion

                // Status values not handled above end the dialog.
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;

                Response.Parameters = new Return.Options()
                {
                    Status = -1
                };

                return Ok(Response);

            }
            catch (Exception ex)
            {
                // Any exception from any step, including database errors and errors thrown by
                // Generate, is returned as a normal 200 reply whose text includes ex.Message, and
                // the dialog ends with -1.
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Ocurrio un error en el flujo " + ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;

                Response.Parameters = new Return.Options()
                {
                    Status = -1
                };

                return Ok(Response);
            }

        }

        /// <summary>
        /// Revokes chat access from listed users. It uses the same steps and prompts as Add_Chat,
        /// but its state row is keyed by Flow = "Remove_Chat", so it never reads the selection
        /// stored by Add_Chat. Like Add_Chat it has no try/catch.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Remove_Chat([FromBody] Message Body)
        {
            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            Return Response = new Return();
            #region INICIO
            // Step 0 builds the same chat list as Add_Chat, with a removal prompt.
            if (Body.Status == 0)
            {
                List<T_Chats> Chats = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();
                foreach (T_Chats Add in Chats)
                {
                    OptionList.Add(new Return.Entry._List._Options()
                    {
                        Value = Add.Username,
                        Text = Add.Username
                    });
                }
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Porfavor, selecciona el chat que buscas eliminar accesos"
                    }
                });

                Response.Answers = Messages;
                Response.Parameters = new Return.Options()
                {
                    Status = 1
                };
                Response.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = OptionList
                    }
                };



                return Ok(Response);
            }
            #endregion

            #region SELECCION DE CHAT
            if (Body.Status == 1)
            {

                // Only chats the caller administers are accepted. Any other name ends the dialog
                // with -1.
                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Body.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // State key: Flow = "Remove_Chat" and Name = "Chat". Number stores the chat ID and
                // Text the chat name, and the row is inserted or overwritten as in Add_Chat.
                T_Variables? Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Remove_Chat" && u.Name == "Chat").FirstOrDefaultAsync();

                if (Variable_Chat == null)
                {
                    db.T_Variables.Add(new T_Variables()
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Remove_Chat",
                        Name = "Chat",
                        Number = Chat.ID,
                        Text = Body.Text
                    });
                }
                else
                {
                    Variable_Chat.Text = Body.Text;
                    Variable_Chat.Number = Chat.ID;
                }

                // Committed before replying so step 2, a separate request, can read the chosen
                // chat.
                await db.SaveChangesAsync();
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Ahora comparteme los usuarios que se eliminaran los accesos"
                    }
                });

                // The user list uses the same one-per-line format that step 2 splits.
                Response.Question = new Return.Entry()
                {
                    Area = new Return.Entry._Area()
                    {
                        Placeholder = "Ejemplo Usuario1\nUsuario2\nUsuario2\n.\n.\n."
                    }
                };


                Response.Answers = Messages;
                Response.Parameters = new Return.Options()
                {
                    Status = 2
                };

                return Ok(Response);
            }
            #endregion

            #region ACCESO A CHAT
            // Step 2 removes, for each listed user that exists, the per-flow access for every flow
            // of the chat, then the chat-level access and T_Users_Chats rows.
            if (Body.Status == 2)
            {
                // Same splitting as the grant dialogs: spaces removed, one username per
                // '\n'-separated entry.
                string[] Emails = Body.Text.Replace(" ", "").Split('\n');
                T_Variables? Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Remove_Chat" && u.Name == "Chat").FirstOrDefaultAsync();
                // Every flow of the stored chat is covered, regardless of its place in the tree.
                List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == Variable_Chat.Number).ToListAsync();

                foreach (string Email in Emails)
                {

                    T_Users? User = await db.T_Users.Where(u => u.Username == Email).FirstOrDefaultAsync();

                    if (User != null)
                    {
                        // For each flow, the first T_Flow_Access row for this user is marked for
                        // removal. These removals stay pending in the change tracker until
                        // SaveChangesAsync below. Any further rows for the same flow and user are
                        // left in place.
                        foreach (T_Flows Flow in Flows)
                        {
                            T_Flow_Access? FlowAccess = await db.T_Flow_Access.Where(u => u.Flow_ID == Flow.ID && u.User_ID == User.ID).FirstOrDefaultAsync();
                            if (FlowAccess != null)
                            {
                                db.T_Flow_Access.Remove(FlowAccess);
                            }
                        }
                        // ExecuteDeleteAsync sends a DELETE at once, outside the change tracker,
                        // and removes every T_Chats_Access and T_Users_Chats row for this chat and
                        // user. These deletions take effect for each user before the tracked flow
                        // removals are committed at the end. The returned row counts are not used.
                        int UserChatAccess = await db.T_Chats_Access.Where(u => u.Chat_ID == Variable_Chat.Number && u.User_ID == User.ID).ExecuteDeleteAsync();
                        int SessionStatus = await db.T_Users_Chats.Where(u => u.Chat_Id == Variable_Chat.Number && u.User_Id == User.ID).ExecuteDeleteAsync();
                    }
                }

                // Commits the flow-access removals for all listed users in a single call.
                await db.SaveChangesAsync();

                // The reply reports success without listing unknown usernames, which the loop
                // skips without recording them.
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "✅Los accesos se eliminaron correctamente✅, le gustaria eliminar mas accesos?"
                    }
                });


                Response.Answers = Messages;

                Response.Parameters = new Return.Options()
                {
                    Status = 3
                };
                OptionList.Add(new Return.Entry._List._Options()
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Return.Entry._List._Options()
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Return.Entry()
                {
                    List = new Return.Entry._List()
                    {
                        Options = OptionList
                    }

                };

                return Ok(Response);
            }
            #endregion

            #region VOLVEMOS A EMPEZAR SI LO NECESITA
            // Step 3: "Si" returns to the chat list and step 1, and any other value ends the
            // dialog.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    List<T_Chats> Chats = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();
                    foreach (T_Chats Add in Chats)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Username,
                            Text = Add.Username
                        });
                    }
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Porfavor, selecciona el chat que buscas eliminar accesos"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 1
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                else
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });

                    Response.Answers = Messages;

                    Response.Parameters = new Return.Options()
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }
            }
            #endregion


            Messages.Add(new Return.Message()
            {
                Text = new Return.Message._Text()
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });

            Response.Answers = Messages;

            Response.Parameters = new Return.Options()
            {
                Status = -1
            };

            return Ok(Response);


        }

        /// <summary>
        /// Revokes access to a chosen node and its Category 0 descendants. Navigation mirrors
        /// Add_Flow, with "Eliminar" in place of "Generar" and state rows named "Chat" and "Flow"
        /// under Flow = "Remove_Flow". Unlike Add_Flow, step 4 does not walk up to ancestors, so
        /// their access is left as it is.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Remove_Flow([FromBody] Message Body)
        {


            List<Return.Message> Messages = new List<Return.Message>();
            List<Return.Entry._List._Options> OptionList = new List<Return.Entry._List._Options>();
            Return Response = new Return();
            // As in Add_Flow, any exception in any step becomes a closing chat message in the
            // catch below.
            try
            {
                #region INICIO
                if (Body.Status == 0)
                {
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona de la lista el chatbot al cual se le eliminara acceso a un nodo"
                        }
                    });
                    List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                    foreach (T_Chats Add in Chats)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Username,
                            Text = Add.Username
                        });
                    }
                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 1
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                #endregion

                #region SELECCION DE CHAT
                if (Body.Status == 1)
                {

                    // An unknown chat name leaves Chat null, and reading Chat.ID throws into the
                    // catch.
                    T_Chats Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Text).FirstOrDefaultAsync();

                    // "Chat" holds the chosen chat ID. The row is upserted and saved before the
                    // position row is handled.
                    T_Variables? Chat_Variable = await db.T_Variables.Where(u => u.Name == "Chat" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (Chat_Variable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Name = "Chat",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Remove_Flow",
                            Number = Chat.ID,
                        });
                    }
                    else
                    {
                        Chat_Variable.Number = Chat.ID;
                    }
                    await db.SaveChangesAsync();


                    // "Flow" holds the current node ID, with 0 meaning the top level.
                    T_Variables? FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    if (FlowVariable == null)
                    {
                        db.T_Variables.Add(new T_Variables()
                        {
                            Name = "Flow",
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Flow = "Remove_Flow",
                            Number = 0,
                        });
                    }
                    else
                    {
                        // Selecting a chat always resets the position to the top level.
                        FlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();

                    // Both rows are re-read from the database so inserted and updated rows are
                    // handled alike, then they drive the top-level flow list.
                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Chat" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariableUpdate = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();


                    List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariableUpdate.Number).ToListAsync();

                    foreach (T_Flows Add in Flows)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = Add.Name,
                            Text = Add.Name + " " + Add.Emoji
                        });
                    }

                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 3
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);

                }
                #endregion

                #region SELECCION DE SUBFLUJO
                if (Body.Status == 2)
                {

                    // "Eliminar" only asks for the users. Step 4 reads the target node from the
                    // "Flow" row.
                    if (Body.Value == "Eliminar")
                    {
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Comparteme los usuarios a los que se les eliminara el acceso"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 4
                        };
                        Response.Question = new Return.Entry()
                        {
                            Area = new Return.Entry._Area()
                            {
                                Placeholder = "Ejemplo correo1@gmail.com\ncorreo2@gmail.com\n."
                            }
                        };
                        return Ok(Response);
                    }
                    else if (Body.Value == "Ver flujos")
                    {

                        // "Ver flujos" lists children of the current node and moves to step 3.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Chat" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                        List<T_Flows> Flows = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        foreach (T_Flows Add in Flows)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = Add.Name,
                                Text = Add.Name + " " + Add.Emoji
                            });

                        }

                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona un flujo para ver las opciones que tiene disponibles"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 3
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else if (Body.Value == "Subir un nivel")
                    {

                        // "Subir un nivel" works as in Add_Flow: the position moves to the parent
                        // of the current node and is saved before the options are built.
                        T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Chat" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                        T_Variables FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                        T_Flows FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();
                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Eliminar",
                            Text = "Eliminar &#x1F504;"
                        });
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                        // Climbing again is offered only when the new node is below the top level.
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = "Subir un nivel",
                                Text = "Subir un nivel &#x2934;&#xFE0F;"
                            });
                        }



                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona una opcion para el flujo " + FlowsNode.Name
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 2
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;

                        Response.Parameters = new Return.Options()
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }

                }
                #endregion

                #region SELECCION DE NODO
                // Step 3 sets the position to the flow named in Body.Value, among children of the
                // current position in the stored chat.
                if (Body.Status == 3)
                {

                    T_Variables ChatVariable = await db.T_Variables.Where(u => u.Name == "Chat" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();

                    // Among siblings with the same name, the first row returned is taken.
                    T_Flows Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    List<T_Flows> FlowsExist = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    OptionList.Add(new Return.Entry._List._Options()
                    {
                        Value = "Eliminar",
                        Text = "Eliminar &#x1F504;"
                    });
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Subir un nivel",
                            Text = "Subir un nivel &#x2934;&#xFE0F;"
                        });
                    }
                    if (FlowsExist.ToList().Count > 0)
                    {
                        OptionList.Add(new Return.Entry._List._Options()
                        {
                            Value = "Ver flujos",
                            Text = "Ver flujos &#x1F50D;"
                        });
                    }

                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "Selecciona una opcion"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 2
                    };
                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }
                #endregion

                #region ELIMINACION DE ACCESOS
                // Step 4 collects the chosen node and its descendants, then removes each listed
                // user's access to them.
                if (Body.Status == 4)
                {
                    T_Variables FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow" && u.Chat == Body.Chatusername && u.Flow == "Remove_Flow" && u.User == Body.Username).FirstOrDefaultAsync();
                    T_Flows Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    string[] splitedusers = Body.Text.Replace(" ", "").Split('\n');
                    List<int?> FlowsAccess = new List<int?>();

                    List<int?> FlowsActive = new List<int?>();
                    List<int?> FlowsTemp = new List<int?>();

                    // The chosen node is always included. It is expanded only when its Category is
                    // 0.
                    FlowsAccess.Add(Flow.ID);
                    if (Flow.Category == 0)
                    {
                        FlowsActive.Add(Flow.ID);
                    }

                    // Same breadth-first descent as Add_Flow: all children are added, only
                    // Category 0 children are queued, and the loop stops after 50 levels.
                    int Limit = 50;
                    do
                    {

                        foreach (int? item in FlowsActive)
                        {
                            List<T_Flows> FlowsNodes = db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == item).ToList();

                            foreach (T_Flows FlowItem in FlowsNodes)
                            {
                                if (FlowItem.Category == 0)
                                {
                                    FlowsAccess.Add(FlowItem.ID);
                                    FlowsTemp.Add(FlowItem.ID);
                                }
                                else
                                {
                                    FlowsAccess.Add(FlowItem.ID);
                                }
                            }
                        }

                        FlowsActive = new List<int?>(FlowsTemp);
                        FlowsTemp.Clear();

                        Limit--;
                    } while (FlowsActive.Count != 0 && Limit > 0);

                    // For each known user and each collected ID, the first matching T_Flow_Access
                    // row is marked for removal. Unknown usernames are skipped and not reported.
                    foreach (string Email in splitedusers)
                    {

                        T_Users? User = await db.T_Users.Where(u => u.Username == Email).FirstOrDefaultAsync();

                        if (User != null)
                        {
                            foreach (int? item in FlowsAccess)
                            {
                                // The flow is re-read by ID, and its ID then selects the access
                                // row for this user.
                                T_Flows? FlowItem = await db.T_Flows.Where(u => u.ID == item).FirstOrDefaultAsync();
                                T_Flow_Access? FlowAccess = await db.T_Flow_Access.Where(u => u.Flow_ID == FlowItem.ID && u.User_ID == User.ID).FirstOrDefaultAsync();
                                if (FlowAccess != null)
                                {
                                    db.T_Flow_Access.Remove(FlowAccess);
                                }
                            }
                        }
                    }
                    // All pending removals for every user are committed together here.
                    await db.SaveChangesAsync();

                    // The success message is sent whether or not any access row was found.
                    Messages.Add(new Return.Message()
                    {
                        Text = new Return.Message._Text()
                        {
                            Text = "✅Los accesos fueron removidos correctamente✅, le gustaria eliminar mas accesos?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new Return.Options()
                    {
                        Status = 5
                    };

                    Response.Question = new Return.Entry()
                    {
                        List = new Return.Entry._List()
                        {
                            Options = new List<Return.Entry._List._Options>()
                            {
                                    new Return.Entry._List._Options()
                                    {
                                        Value = "Si",
                                        Text = "Si"
                                    },
                                    new Return.Entry._List._Options()
                                    {
                                        Value = "No",
                                        Text = "No"
                                    }


                            }
                        }

                    };

                    return Ok(Response);
                }
                #endregion

                #region VOLVEMOS A EMPEZAR SI LO NECESITA
                // Step 5: "Si" returns to the chat list and step 1, and any other value ends the
                // dialog.
                if (Body.Status == 5)
                {
                    if (Body.Value == "Si")
                    {

                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Selecciona de la lista el chatbot al cual se le eliminara el acceso a un nodo"
                            }
                        });
                        List<T_Chats> Chats = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();
                        foreach (T_Chats Add in Chats)
                        {
                            OptionList.Add(new Return.Entry._List._Options()
                            {
                                Value = Add.Username,
                                Text = Add.Username
                            });
                        }
                        Response.Answers = Messages;
                        Response.Parameters = new Return.Options()
                        {
                            Status = 1
                        };
                        Response.Question = new Return.Entry()
                        {
                            List = new Return.Entry._List()
                            {
                                Options = OptionList
                            }
                        };
                        return Ok(Response);
                    }
                    else
                    {
                        Messages.Add(new Return.Message()
                        {
                            Text = new Return.Message._Text()
                            {
                                Text = "Flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;

                        Response.Parameters = new Return.Options()
                        {
                            Status = -1
                        };
                        return Ok(Response);
                    }

                }
                #endregion

                // Status values not handled above end the dialog.
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;

                Response.Parameters = new Return.Options()
                {
                    Status = -1
                };

                return Ok(Response);

            }
            catch (Exception ex)
            {
                // Exceptions from any step are reported with ex.Message in a normal reply, and the
                // dialog ends with -1.
                Messages.Add(new Return.Message()
                {
                    Text = new Return.Message._Text()
                    {
                        Text = "Ocurrio un error en el flujo " + ex.Message + "<br><br>Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;

                Response.Parameters = new Return.Options()
                {
                    Status = -1
                };

                return Ok(Response);
            }

        }
    }


}
