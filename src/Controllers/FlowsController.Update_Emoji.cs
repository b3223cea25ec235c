using Quanovan.Classes.General;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Quanovan.Controllers
{
    public partial class FlowsController : ControllerBase
    {

        [HttpPost("[action]")]
        public async Task<IActionResult> Update_Emoji([FromBody] Message Body)
        {
            //List that stores the return messages
            List<Return.Message> Messages = new()
            {
            };
            //List that stores the options from the db query results
            List<Return.Entry._List._Options> OptionList = new()
            {
            };
            //Instance of the Response object to be returned
            Return Response = new();

            try
            {
                if (Body.Status == 0)
                {
                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = $"Selecciona de la lista el chatbot al cual se le editara el emoji a un nodo" 
                        }
                    });

                    //Query looking for the chatbots with the username of the administrator user 
                    var ChatData = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                    //Iterating through the database's chat table base on the query results 
                    foreach (var Chat in ChatData)
                    {
                        OptionList.Add(new()
                        {
                            Value = Chat.Username,
                            Text = Chat.Username
                        });
                    }

                    Response.Answers = Messages;
                    Response.Parameters = new()
                    {
                        Status = 1
                    };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }
                if (Body.Status == 1)
                {
                    var Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username && u.Username == Body.Value).FirstOrDefaultAsync();

                    //Query looking for the Flow_Update_Chat_Variable variable by user and chatbot to add or update value 
                    var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Update or add the variable with the data received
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
                    await db.SaveChangesAsync();

                    //Query looking for the Flow_Update_Flow_Variable to reset the number 
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Update the variable to reset it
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
                        FlowVariable.Number = 0;
                    }
                    await db.SaveChangesAsync();

                    //Query looking for the variable Flow_Update_Chat_Variable to get the chatbot id for next query 
                    ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Query looking for the variable Flow_Update_Flow_Variable to get the flow id for next query 
                    FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Query looking for flows with the variable data retrieved
                    var FlowData = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                    //Iterating through the database's flow table base on the query results to add them to the response options 
                    foreach (var Flow in FlowData)
                    {
                        OptionList.Add(new()
                        {
                            Value = Flow.Name,
                            Text = $"{Flow.Name} {Flow.Emoji}"
                        });
                    }

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = $"Selecciona un flujo para ver las opciones que tiene disponibles"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new()
                    {
                        Status = 3
                    };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }
                if (Body.Status == 2)
                {
                    //Validate if the value selected it's Update
                    if (Body.Value == "Actualizar")
                    {
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = $"Cual es el nuevo emoji?"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = 4
                        };
                        Response.Question = new()
                        {
                            Input = new()
                            {
                                Text = new()
                                {
                                    Placeholder = "Ejemplo &#x1F9E9;"                                    
                                }
                            }
                        };

                        return Ok(Response);
                    }
                    //Validate if the value selected it's See flows
                    else if (Body.Value == "Ver flujos")
                    {                      
                        //Query looking for the variable Flow_Update_Chat_Variable to get the chatbot id for next query 
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        //Query looking for the variable Flow_Update_Flow_Variable to get the flow id for next query 
                        var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        //Query looking for flows with the variable data retrieved
                        var FlowData = await db.T_Flows.Where(u => u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).ToListAsync();

                        //Iterating through the database's flow table base on the query results to add them to the response options 
                        foreach (var Flow in FlowData)
                        {
                            OptionList.Add(new()
                            {
                                Value = Flow.Name,
                                Text = $"{Flow.Name} {Flow.Emoji}"
                            });
                        }

                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = $"Selecciona un flujo para ver las opciones que tiene disponibles"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = 3
                        };
                        Response.Question = new()
                        {
                            List = new()
                            {
                                Options = OptionList
                            }
                        };

                        return Ok(Response);
                    }
                    //Validate if the value selected it's Up a level
                    else if (Body.Value == "Subir un nivel")
                    {
                        //Query looking for the variable Flow_Update_Chat_Variable to get the chatbot id for next query 
                        var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        //Query looking for the variable Flow_Update_Flow_Variable to get the flow id for next query 
                        var FlowVariable_Up = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                        //Query looking for the current flow 
                        T_Flows? FlowParent = await db.T_Flows.Where(u => u.ID == FlowVariable_Up.Number).FirstOrDefaultAsync();
                        //Querying looking the parent node of the current node 
                        T_Flows FlowsNode = await db.T_Flows.Where(u => u.ID == FlowParent.Parent).FirstOrDefaultAsync();

                        //Update the Flow_Update_Flow_Variable variable to move up
                        FlowVariable_Up.Number = FlowsNode.ID;
                        await db.SaveChangesAsync();

                        OptionList.Add(new()
                        {
                            Value = "Actualizar",
                            Text = $"Actualizar &#x1F504;"
                        });
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = $"Ver flujos &#x1F50D;"
                        });

                        //Validate if the current node is not the root
                        if (FlowsNode.Parent > 0)
                        {
                            OptionList.Add(new()
                            {
                                Value = "Subir un nivel",
                                Text = $"Subir un nivel &#x2934;&#xFE0F;"
                            });
                        }

                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = $"Selecciona una opcion para el flujo {FlowsNode.Name}"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = 2
                        };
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
                            Text = new()
                            {
                                Text = $"No se selecciono ninguna opcion valida, flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }
                }
                if (Body.Status == 3)
                {
                    //Query looking for the variable Flow_Update_Chat_Variable to get the chatbot id and select the flow 
                    var ChatVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Chat_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Query looking for the variable Flow_Update_Flow_Variable to update with the selected flow  
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Query looking for the flow selected 
                    T_Flows? Flow = await db.T_Flows.Where(u => u.Name == Body.Value && u.Chat_ID == ChatVariable.Number && u.Parent == FlowVariable.Number).FirstOrDefaultAsync();

                    //Update variable with the selected flow 
                    FlowVariable.Number = Flow.ID;
                    await db.SaveChangesAsync();

                    //Query looking for flows with the variable data retrieved
                    var FlowData = await db.T_Flows.Where(u => u.Chat_ID == Flow.Chat_ID && u.Parent == Flow.ID).ToListAsync();

                    OptionList.Add(new()
                    {
                        Value = "Actualizar",
                        Text = $"Actualizar &#x1F504;"
                    });

                    //Validate if the selected flow it's not root
                    if (Flow.Parent > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Subir un nivel",
                            Text = $"Subir un nivel &#x2934;&#xFE0F;"
                        });
                    }
                    //Validate if the query returned flows
                    if (FlowData.ToList().Count > 0)
                    {
                        OptionList.Add(new()
                        {
                            Value = "Ver flujos",
                            Text = $"Ver flujos &#x1F50D;"
                        });
                    }

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = $"Selecciona una opcion"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new()
                    {
                        Status = 2
                    };
                    Response.Question = new()
                    {
                        List = new()
                        {
                            Options = OptionList
                        }
                    };

                    return Ok(Response);
                }
                if (Body.Status == 4)
                {
                    //Query looking for the variable Flow_Update_flow_Variable to get the flow id
                    var FlowVariable = await db.T_Variables.Where(u => u.Name == "Flow_Update_Flow_Variable" && u.Chat == Body.Chatusername && u.Flow == "Update" && u.User == Body.Username).FirstOrDefaultAsync();

                    //Query looking for the flow selected 
                    T_Flows? Flow = await db.T_Flows.Where(u => u.ID == FlowVariable.Number).FirstOrDefaultAsync();

                    //Replace flow's emoji with the received message
                    Flow.Emoji = Body.Text;
                    await db.SaveChangesAsync();

                    Messages.Add(new()
                    {
                        Text = new()
                        {
                            Text = $"Se actualizo correctamente el nodo, le gustaria actualizar otro nodo?"
                        }
                    });

                    Response.Answers = Messages;
                    Response.Parameters = new()
                    {
                        Status = 5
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
                if (Body.Status == 5)
                {
                    //Validate if the value selected it's Yes
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new()
                        {
                            Text = new()
                            {
                                Text = $"Selecciona de la lista el chatbot al cual se le actualizara un nodo"
                            }
                        });

                        //Query looking for the chatbots with the username of the administrator user 
                        var ChatData = await db.T_Chats.Where(c => c.Administrator == Body.Username).ToListAsync();

                        //Iterating through the database's chat table base on the query results 
                        foreach (var Chat in ChatData)
                        {
                            OptionList.Add(new()
                            {
                                Value = Chat.Username,
                                Text = Chat.Username
                            });
                        }

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = 1
                        };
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
                            Text = new()
                            {
                                Text = $"Flujo finalizado, puede comenzar de nuevo"
                            }
                        });

                        Response.Answers = Messages;
                        Response.Parameters = new()
                        {
                            Status = -1
                        };

                        return Ok(Response);
                    }
                }

                Messages.Add(new()
                {
                    Text = new()
                    {
                        Text = $"Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;
                Response.Parameters = new()
                {
                    Status = -1
                };

                return Ok(Response);
            }
            catch (Exception Error)
            {
                Messages.Add(new()
                {
                    Text = new()
                    {
                        Text = $"Ocurrio un error en el flujo {Error.Message}<br><br>Flujo finalizado, puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;
                Response.Parameters = new()
                {
                    Status = -1
                };

                return Ok(Response);
            }
        }
    }
}
