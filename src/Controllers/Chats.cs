/*
 * Runs step-by-step chat conversations that let a signed-in user create chat bots and edit the
 * ones they administer, and saves uploaded chat images to disk. Each conversation action reads the
 * Status number the client sends, does the work for that step, and replies with bot messages, the
 * Status the client must send next, and the kind of input to show. Answers gathered between steps
 * are kept in T_Variables rows keyed by the current chat, the user and a flow or variable name,
 * because every step arrives as a separate request. Image uploads in the create and
 * picture-editing flows are forwarded by HTTP PUT, with the user's stored bearer token, to the
 * ProfilePicture and CoverPicture paths. Those handlers save the bytes under a GUID name and
 * return that name, which is written into the chat record. Status -1 in a reply means the flow has
 * ended.
 */
using Quanovan.Classes.General;
using Quanovan.Classes.Profile;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Quanovan.Controllers
{
    /// <summary>
    /// Every route is api/Chats followed by the action name. The class-level attribute requires a
    /// bearer token on every action, including the two picture routes that the flows below call
    /// over HTTP, which is why those calls attach the user's stored token.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class ChatsController : ControllerBase
    {
        /// <summary>
        /// Database context supplied by dependency injection. Every step reads and writes chats,
        /// users and saved conversation answers through it, and each step calls SaveChangesAsync
        /// itself before replying, so no state is left pending between requests.
        /// </summary>
        private readonly ChatbotContext db;

        /// <summary>
        /// Keeps the injected context for the lifetime of the controller instance; the controller
        /// never disposes it.
        /// </summary>
        public ChatsController(ChatbotContext context)
        {
            db = context;
        }

        /// <summary>
        /// Saves a chat avatar image under the relative folder Chats/Profile and answers with the
        /// generated file name. The Create and Picture flows PUT to this route and store the
        /// returned text as the chat's Avatar.
        /// </summary>
        [HttpPut("[action]")]
        public Task<IActionResult> ProfilePicture([FromBody] ChatPicture Body) => SavePicture(Body, "Chats/Profile");

        /// <summary>
        /// Works like ProfilePicture but writes into Chats/Cover; the Create and Cover flows store
        /// the returned name as the chat's Wallpaper.
        /// </summary>
        [HttpPut("[action]")]
        public Task<IActionResult> CoverPicture([FromBody] ChatPicture Body) => SavePicture(Body, "Chats/Cover");

        /// <summary>
        /// Writes Body.Content to Route/&lt;guid&gt;&lt;ext&gt; and answers 200 with only that file
        /// name. It answers 400 when the extension does not map to an image/ type and 500 with the
        /// exception message on any other failure. Route is a relative path, so the folder is
        /// resolved against the process working directory. Example: FileName "logo.jpg" gives ext
        /// ".jpg", the file Chats/Profile/&lt;guid&gt;.jpg, and a response body of
        /// "&lt;guid&gt;.jpg".
        /// </summary>
        private async Task<IActionResult> SavePicture(ChatPicture Body, string Route)
        {
            try
            {
                // A new GUID becomes the stored name, so two uploads with the same original name
                // never share a path. Only the extension of the client's file name is kept.
                string Id = Guid.NewGuid().ToString();
                // Path.GetExtension keeps the leading dot and does not change letter case, so
                // "A.PNG" yields ".PNG" and the saved file keeps that case.
                string ext = Path.GetExtension(Body.FileName);
                // The type check relies only on the extension as mapped by MimeType.GetMimeType.
                // The bytes themselves are never inspected.
                if (!MimeType.GetMimeType(ext).StartsWith("image/"))
                {
                    return BadRequest("El archivo no es una imagen");
                }
                // Creates the folder on first use. CreateDirectory also creates a missing parent
                // such as Chats, so neither folder needs to exist beforehand.
                if (!Directory.Exists(Route))
                {
                    Directory.CreateDirectory(Route);
                }
                // Example: Route "Chats/Cover" and a name "<guid>.png" combine into
                // Chats/Cover/<guid>.png under the working directory.
                string path = Path.Combine(Route, Id + ext);
                // WriteAllBytesAsync replaces any file already at the path. The GUID name keeps
                // each upload on a path of its own.
                await System.IO.File.WriteAllBytesAsync(path, Body.Content);
                // The body is the bare file name, not a folder path or URL, and callers store it
                // exactly as returned.
                return Ok(Id + ext);
            }
            catch (Exception Ex)
            {
                // Any exception from the steps above, such as an I/O error while creating the
                // folder or writing the file, becomes a 500 that carries only the exception
                // message.
                return StatusCode(500, Ex.Message);
            }
        }

        /// <summary>
        /// Guides the user through creating a chat bot. Step 0 asks for a username; 1 checks and
        /// saves it; 2 saves the title; 3 and 4 save the profile and cover images; 5 saves the
        /// description; 6 saves the welcome text and builds the chat. Step 7 restarts at step 1 or
        /// ends. Only this flow wraps its steps in a try block, so an exception becomes a chat
        /// message with Status -1. The extra [Authorize] adds the default policy on top of the
        /// class-level bearer requirement.
        /// </summary>
        [HttpPost("[action]")]
        [Authorize]
        public async Task<IActionResult> Create([FromBody] Quanovan.Classes.General.Message Body)
        {
            // Bot messages for this reply, in display order. In step 6 an upload error message can
            // come before the final success message.
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            // The reply object. Answers carries the messages, Parameters.Status carries the step
            // the client must send next, and Question says which input to show: Input, Area, File
            // or List.
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            try
            {

                // Step 0 only prompts. Nothing is stored, and the reply moves the client to step 1
                // with a single-line text input.
                if (Body.Status == 0)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, enviame el nombre de usuario que tendra el nuevo chat, este mismo no podra contener espacios ni caracteres especiales"
                        }
                    });
                    // The same three parts are filled in every reply of this action, so the client
                    // can always read Answers, Parameters and Question.
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    // Input.Text asks for a one-line answer. The placeholder is only a sample
                    // value and is not stored anywhere.
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        Input = new Quanovan.Classes.General.Return.Entry._Input
                        {
                            Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                            {
                                Placeholder = "Ejemplo computadorasram"
                            }
                        }
                    };
                    return Ok(Response);
                }

                // Step 1 receives the proposed username of the new chat in Body.Text.
                if (Body.Status == 1)
                {
                    // Only a space character is rejected here; any other character passes.
                    // Body.Text must not be null, or Contains throws and the catch block ends the
                    // flow with Status -1.
                    if (Body.Text.Contains(" "))
                    {
                        Messages.Add(new Quanovan.Classes.General.Return.Message
                        {
                            Text = new Quanovan.Classes.General.Return.Message._Text
                            {
                                Text = "El usuario no puede contener espacios ni caracteres especiales, intenta de nuevo porfavor"
                            }
                        });
                        // Replying with Status 1 again keeps the client on this step, so the next
                        // answer is checked the same way until a username without spaces arrives.
                        Response.Answers = Messages;
                        Response.Parameters = new Quanovan.Classes.General.Return.Options
                        {
                            Status = 1
                        };
                        Response.Question = new Quanovan.Classes.General.Return.Entry
                        {
                            Input = new Quanovan.Classes.General.Return.Entry._Input
                            {
                                Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo fentevio"
                                }
                            }
                        };
                        return Ok(Response);
                    }

                    // Saved answers in this action are found by the current chat (Chatusername),
                    // the user and a fixed variable name. The Flow column is neither set nor
                    // matched here, unlike in the edit flows below.
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Username").FirstOrDefaultAsync();

                    // Insert-or-update: the first run of the step adds a row and later runs
                    // overwrite its Text. A user who restarts the flow therefore reuses the same
                    // row rather than adding another.
                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Username",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        VariableVerify.Text = Body.Text;
                    }

                    // The value must be saved now because step 6 runs in a later request and reads
                    // it back from the database.
                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Muy bien, cual seria el titulo para el nuevo chat?"
                        }
                    });
                    Response.Answers = Messages;
                    // Status 2 tells the client that its next answer is the chat title.
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 2
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        Input = new Quanovan.Classes.General.Return.Entry._Input
                        {
                            Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                            {
                                Placeholder = "Ejemplo Registros Bot"
                            }
                        }
                    };
                    // Returning here keeps the later status checks from running in the same
                    // request.
                    return Ok(Response);
                }

                // Step 2 stores the title under the variable name Chats_Create_Chat_Tittle with
                // that exact spelling. Step 6 reads it back by the same string, so both places
                // must change together.
                if (Body.Status == 2)
                {
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Tittle").FirstOrDefaultAsync();

                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Tittle",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        VariableVerify.Text = Body.Text;
                    }

                    // The title is committed before the reply, so the client may drop the
                    // connection afterward without losing it.
                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Es necesario asignar una foto de perfil para el bot, usa el boton de abajo para adjuntarla"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 3
                    };
                    // A File question with Multiple false asks for one attachment. Step 3 reads
                    // only Files[0].
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        File = new Quanovan.Classes.General.Return.Entry._File
                        {
                            Label = "Adjuntar foto",
                            Multiple = false
                        }
                    };

                    return Ok(Response);
                }

                // Step 3 keeps the uploaded profile image in the database until the chat exists:
                // the bytes go into Generic and the client's file name into Text. At least one
                // file must arrive, or Files[0] throws and the catch block ends the flow.
                if (Body.Status == 3)
                {
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Picture").FirstOrDefaultAsync();

                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Picture",
                            Generic = Body.Files[0].Content,
                            Text = Body.Files[0].Filename
                        });
                    }
                    else
                    {
                        // When the step repeats, both the bytes and the name are replaced, so step
                        // 6 uploads only the latest image.
                        VariableVerify.Generic = Body.Files[0].Content;
                        VariableVerify.Text = Body.Files[0].Filename;
                    }

                    // Generic may hold a whole image, so this save writes the full file contents
                    // into the variables table.
                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Muy bien, ahora necesito una foto de portada para el chat bot"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 4
                    };
                    // The cover request has the same single-file shape as the profile request, and
                    // step 4 likewise reads only Files[0].
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        File = new Quanovan.Classes.General.Return.Entry._File
                        {
                            Label = "Adjuntar portada",
                            Multiple = false
                        }
                    };

                    return Ok(Response);
                }

                // Step 4 handles the cover image exactly as step 3 handles the profile image,
                // under the variable name Chats_Create_Chat_Wallpaper.
                if (Body.Status == 4)
                {
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Wallpaper").FirstOrDefaultAsync();

                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Wallpaper",
                            Generic = Body.Files[0].Content,
                            Text = Body.Files[0].Filename
                        });
                    }
                    else
                    {
                        // Replacing both fields together keeps the saved name and the saved bytes
                        // from the same upload.
                        VariableVerify.Generic = Body.Files[0].Content;
                        VariableVerify.Text = Body.Files[0].Filename;
                    }

                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Muy bien, ahora necesito una descripcion para el chat bot"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 5
                    };
                    // An Area question asks for multi-line text, unlike the single-line Input used
                    // for the username and the title.
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        Area = new Quanovan.Classes.General.Return.Entry._Area
                        {
                            Placeholder = "Ejemplo Chat bot enfocado para el registro de sistemas"
                        }
                    };

                    return Ok(Response);
                }

                // Step 5 stores the description text under Chats_Create_Chat_Description.
                if (Body.Status == 5)
                {
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Description").FirstOrDefaultAsync();

                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Description",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        VariableVerify.Text = Body.Text;
                    }

                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Muy bien, ahora necesito un mensaje de bienvenida para el chat bot"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 6
                    };
                    // The welcome message is also requested through a multi-line Area.
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        Area = new Quanovan.Classes.General.Return.Entry._Area
                        {
                            Placeholder = "Ejemplo Bienvenido a Sistemas bot"
                        }
                    };

                    return Ok(Response);
                }

                // Step 6 saves the welcome text and then builds the chat from everything gathered.
                // It reads back the five earlier answers, inserts the chat and a link between the
                // user and the chat, uploads both images and records the returned file names.
                // Every read uses the same Chatusername and Username, so the client must send both
                // unchanged in steps 1 to 6.
                if (Body.Status == 6)
                {
                    T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Welcome").FirstOrDefaultAsync();

                    if (VariableVerify == null)
                    {
                        db.T_Variables.Add(new Quanovan.Models.T_Variables
                        {
                            Chat = Body.Chatusername,
                            User = Body.Username,
                            Name = "Chats_Create_Chat_Welcome",
                            Text = Body.Text
                        });
                    }
                    else
                    {
                        VariableVerify.Text = Body.Text;
                    }

                    // The welcome row is saved like the other answers, although the chat below
                    // copies Welcome directly from Body.Text instead of reading it back.
                    await db.SaveChangesAsync();

                    // If an earlier step never ran, the matching read returns null. The property
                    // access below then throws, and the catch block reports it with Status -1.
                    T_Variables VariableUsername = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Username").FirstOrDefaultAsync();
                    T_Variables VariableTittle = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Tittle").FirstOrDefaultAsync();
                    // The picture rows still hold raw bytes and the client's file names. They
                    // become stored files only through the uploads further down.
                    T_Variables VariablePicture = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Picture").FirstOrDefaultAsync();
                    T_Variables VariableWallpaper = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Wallpaper").FirstOrDefaultAsync();
                    T_Variables VariableDescription = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Name == "Chats_Create_Chat_Description").FirstOrDefaultAsync();

                    // New chats start with Status 0, the value the Estatus flow writes for
                    // Deshabilitar. The creating user becomes Administrator, which every edit flow
                    // filters on. Avatar and Wallpaper stay unset until the uploads succeed.
                    T_Chats New = new Quanovan.Models.T_Chats
                    {
                        Administrator = Body.Username,
                        Description = VariableDescription.Text,
                        Status = 0,
                        Title = VariableTittle.Text,
                        Username = VariableUsername.Text,
                        Welcome = Body.Text
                    };

                    db.T_Chats.Add(New);

                    // The chat is saved before the link row because New.ID is read next. A
                    // store-generated key is written back into the tracked entity only by this
                    // save.
                    await db.SaveChangesAsync();

                    // The creator's user row supplies User_Id for the link. If Body.Username has
                    // no T_Users row, User is null and the access below throws into the catch
                    // block.
                    T_Users User = await db.T_Users.Where(u => u.Username == Body.Username).FirstOrDefaultAsync();

                    // Links the creator to the new chat with Active 0 and an Updated_Date in
                    // server local time from DateTime.Now.
                    T_Users_Chats New_UserChat = new Quanovan.Models.T_Users_Chats
                    {
                        Chat_Id = New.ID,
                        Active = 0,
                        Updated_Date = DateTime.Now,
                        User_Id = User.ID
                    };

                    db.T_Users_Chats.Add(New_UserChat);

                    // After this save the chat and its link exist. A failure later in the step
                    // leaves them in place, possibly without Avatar or Wallpaper.
                    await db.SaveChangesAsync();

                    // The upload URL is the QUANOVAN_BACKEND_ENDPOINT environment variable
                    // followed by the path of this controller's ProfilePicture action. If the
                    // variable is unset, only the relative path remains, PutAsync throws for lack
                    // of an absolute address, and the catch block reports it.
                    string apiProfile = Environment.GetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT") + "/api/Chats/ProfilePicture";

                    // The user row is read again to take its stored Token, which is sent as the
                    // bearer credential that the picture routes require.
                    T_Users Usuario = await db.T_Users.Where(u => u.Username == Body.Username).FirstOrDefaultAsync();

                    // One client serves both uploads and is disposed when the step ends through
                    // the using declaration.
                    using var Client = new HttpClient();

                    // The 1200-second timeout, which is twenty minutes, applies to each PutAsync
                    // sent with this client.
                    Client.Timeout = TimeSpan.FromSeconds(1200);

                    Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Usuario.Token);

                    // Rebuilds the upload body from the bytes and name saved in step 3. Its shape
                    // matches the ChatPicture parameter that ProfilePicture binds from the request
                    // body.
                    ChatPicture Picture = new Quanovan.Classes.Profile.ChatPicture
                    {
                        FileName = VariablePicture.Text,
                        Content = VariablePicture.Generic
                    };

                    // Serialized with Newtonsoft.Json and sent as UTF-8 application/json so the
                    // receiving action can bind it from the body.
                    string serialize = JsonConvert.SerializeObject(Picture);
                    var content = new StringContent(serialize, Encoding.UTF8, "application/json");
                    string result = "";

                    var response = await Client.PutAsync(apiProfile, content);

                    // The body is read whatever the status. On 200 it is the text the picture
                    // route returned, which for SavePicture is the stored file name; on other
                    // codes it is not shown to the user.
                    result = await response.Content.ReadAsStringAsync();

                    // A failed upload does not stop the flow. An error message is queued, Avatar
                    // stays unset, and the chat is still reported as created below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Messages.Add(new Quanovan.Classes.General.Return.Message
                        {
                            Text = new Quanovan.Classes.General.Return.Message._Text
                            {
                                Text = "Ocurrio un error durante la carga de la fotografia"
                            }
                        });
                    }
                    else
                    {
                        // Example: a 200 reply whose body is "<guid>.jpg" sets Avatar to exactly
                        // that text.
                        New.Avatar = result;
                    }

                    // Avatar is committed before the cover upload, so a successful profile picture
                    // is kept even if the next request throws.
                    await db.SaveChangesAsync();

                    // The cover follows the same sequence: upload the bytes saved in step 4 to the
                    // CoverPicture path and store the returned name as Wallpaper.
                    string apiWallpaper = Environment.GetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT") + "/api/Chats/CoverPicture";

                    Quanovan.Classes.Profile.ChatPicture Wallpaper = new Quanovan.Classes.Profile.ChatPicture
                    {
                        FileName = VariableWallpaper.Text,
                        Content = VariableWallpaper.Generic
                    };

                    // serialize, content and result from the profile upload are reused and
                    // overwritten before use. The earlier content object is not disposed here.
                    serialize = JsonConvert.SerializeObject(Wallpaper);
                    content = new StringContent(serialize, Encoding.UTF8, "application/json");
                    result = "";

                    response = await Client.PutAsync(apiWallpaper, content);

                    result = await response.Content.ReadAsStringAsync();

                    // When both uploads fail, the reply holds two identical error messages
                    // followed by the success message.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Messages.Add(new Quanovan.Classes.General.Return.Message
                        {
                            Text = new Quanovan.Classes.General.Return.Message._Text
                            {
                                Text = "Ocurrio un error durante la carga de la fotografia"
                            }
                        });
                    }
                    else
                    {
                        // Example: a 200 reply "<guid>.png" from the cover route becomes
                        // Wallpaper; on any other code the field keeps its initial value.
                        New.Wallpaper = result;
                    }

                    // Commits Wallpaper; this is the last database write in step 6.
                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "El nuevo chat fue creado con exito, le gustaria crear otro chat?"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 7
                    };
                    // Step 7 is offered as a two-option list. The option Value is what comes back
                    // in Body.Value, and it is compared exactly against "Si".
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = new List<Quanovan.Classes.General.Return.Entry._List._Options>
                            {
                                new Quanovan.Classes.General.Return.Entry._List._Options
                                {
                                    Value = "Si",
                                    Text = "Si"
                                },
                                new Quanovan.Classes.General.Return.Entry._List._Options
                                {
                                    Value = "No",
                                    Text = "No"
                                }
                            }
                        }
                    };

                    return Ok(Response);
                }

                // Step 7: "Si" restarts at step 1 with the username prompt and skips step 0. Any
                // other value, including null or a different letter case, ends the flow.
                if (Body.Status == 7)
                {
                    if (Body.Value == "Si")
                    {
                        Messages.Add(new Quanovan.Classes.General.Return.Message
                        {
                            Text = new Quanovan.Classes.General.Return.Message._Text
                            {
                                Text = "Porfavor, enviame el nombre de usuario que tendra el nuevo chat, este mismo no podra contener espacios ni caracteres especiales"
                            }
                        });
                        // Earlier answers in T_Variables are not cleared. Steps 1 to 6 overwrite
                        // them as the next chat is entered.
                        Response.Answers = Messages;
                        Response.Parameters = new Quanovan.Classes.General.Return.Options
                        {
                            Status = 1
                        };
                        Response.Question = new Quanovan.Classes.General.Return.Entry
                        {
                            Input = new Quanovan.Classes.General.Return.Entry._Input
                            {
                                Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                                {
                                    Placeholder = "Ejemplo computadorasram"
                                }
                            }
                        };
                        return Ok(Response);
                    }

                    // Every answer other than an exact "Si" ends the flow here.
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };

                    return Ok(Response);
                }
            }
            catch (Exception ex)
            {
                // Any exception from steps 1 to 6 lands here. Its message is joined with <br> tags
                // for line breaks and shown as a bot message.
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ocurrio un error en el flujo<br><br>" + ex.Message + "<br><br>Puede comenzar de nuevo"
                    }
                });

                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };

                // Errors still return 200 OK, so callers tell failure apart only by Status -1 and
                // the message text, not by the HTTP code.
                return Ok(Response);
            }

            // Reached only when Status is outside 0 to 7, because every handled step returns
            // inside the try block.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Replaces the profile picture of one of the user's chats. Step 0 lists the chats, 1 saves
        /// the choice, 2 uploads the new image and sets Avatar, and 3 restarts at step 1 or ends.
        /// No try block wraps these steps, so an exception reaches the framework instead of
        /// becoming a chat message.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Picture([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            // Starts empty on every request. It is filled with chat choices in steps 0 and 3 and
            // with Si and No in step 2.
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 offers only chats whose Administrator is the current user, sorted by chat
            // username. With no such chat the List question has no options.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                // Value and Text are both the chat username. Step 1 reads the user's choice from
                // Body.Text.
                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar su foto de perfil"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the selected chat username under Flow "Picture" and Name "Chat", keyed
            // by the current chat and user, with Number fixed at 0. The choice is not checked
            // against the user's chats until step 2.
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Picture" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Picture",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                // Saved now because step 2 is a separate request that reads the choice back.
                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme la imagen de perfil para el chat bot"
                    }
                });
                // Asks for a single file. Step 2 uses only Files[0] and needs at least one file to
                // be sent.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    File = new Quanovan.Classes.General.Return.Entry._File
                    {
                        Label = "Cargar fotografia",
                        Multiple = false
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 sends the uploaded file to the ProfilePicture path with the user's token. It
            // then finds the chosen chat again among the user's own chats and sets Avatar only on
            // a 200 reply.
            if (Body.Status == 2)
            {
                // The endpoint is built from the environment variable exactly as in the Create
                // flow.
                string api = Environment.GetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT") + "/api/Chats/ProfilePicture";

                T_Users Usuario = await db.T_Users.Where(u => u.Username == Body.Username).FirstOrDefaultAsync();
                // Reads back the choice made in step 1. Its Text is used in the chat lookup below,
                // so step 1 must have run for the same chat and user.
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Picture" && u.Name == "Chat").FirstOrDefaultAsync();

                using var Client = new HttpClient();

                Client.Timeout = TimeSpan.FromSeconds(1200);

                Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Usuario.Token);

                // Here the image goes directly from the request to the picture route; unlike the
                // create flow, it is never stored in T_Variables.
                Quanovan.Classes.Profile.ChatPicture Picture = new Quanovan.Classes.Profile.ChatPicture
                {
                    FileName = Body.Files[0].Filename,
                    Content = Body.Files[0].Content
                };

                string serialize = JsonConvert.SerializeObject(Picture);
                var content = new StringContent(serialize, Encoding.UTF8, "application/json");
                string result = "";

                // The upload happens before the chat lookup, so the file is sent to the picture
                // route even when the lookup then ends the flow.
                var response = await Client.PutAsync(api, content);

                result = await response.Content.ReadAsStringAsync();

                // A failed upload queues an error message but the step continues, so the user sees
                // it together with the outcome message below.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Ocurrio un error durante la carga de la fotografia"
                        }
                    });
                }

                // Matching Administrator as well as Username limits the change to chats the
                // current user administers, whatever username arrived in step 1.
                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                // When no chat matches, the flow ends with Status -1, and any upload error queued
                // above is sent along with it.
                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // Avatar changes only on a 200 reply, whose body is the stored file name. On any
                // other code the old Avatar stays.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Chat.Avatar = result;
                }

                // When Avatar was not changed, this save has nothing to write.
                await db.SaveChangesAsync();

                // The reply text uses the same 200 check, so a failed upload yields the error line
                // followed by a not-updated line.
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = response.StatusCode == HttpStatusCode.OK ? "Se actualizo la foto del perfil del chat correctamente, le gustaria actualizar otro chat?" : "No se actualizo la foto del perfil del chat, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                // Status 3 comes with a Si or No list, and the answer returns in Body.Value.
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" lists the user's chats again and returns to step 1, skipping step 0.
            // Any other answer ends the flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    // Same Administrator filter as in step 0, so only the user's own chats are
                    // offered again.
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su foto de perfil"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Works like the Picture flow for the cover image, with the same steps and Status values.
        /// The choice is stored under Flow "Cover", the file goes to the CoverPicture path, and a
        /// 200 reply sets Wallpaper. No try block wraps these steps.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Cover([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 lists the chats the user administers, sorted by username, with the username
            // as both value and label.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar su foto de portada"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the selected chat under Flow "Cover". The separate Flow value keeps
            // this choice apart from one made in the Picture flow for the same chat and user.
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Cover" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Cover",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                // The choice must be committed before step 2, which reads it back in a new
                // request.
                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme la imagen de portada para el chat bot"
                    }
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    File = new Quanovan.Classes.General.Return.Entry._File
                    {
                        Label = "Cargar fotografia",
                        Multiple = false
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 uploads the file, finds the chosen chat again among the user's own chats, and
            // writes Wallpaper only on a 200 reply.
            if (Body.Status == 2)
            {
                string api = Environment.GetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT") + "/api/Chats/CoverPicture";

                T_Users Usuario = await db.T_Users.Where(u => u.Username == Body.Username).FirstOrDefaultAsync();
                // Step 1 must have run for the same chat and user, because Variable_Chat.Text
                // drives the chat lookup below.
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Cover" && u.Name == "Chat").FirstOrDefaultAsync();

                using var Client = new HttpClient();

                Client.Timeout = TimeSpan.FromSeconds(1200);

                Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Usuario.Token);

                // Only the first attached file is sent; any further files in the request are
                // ignored.
                Quanovan.Classes.Profile.ChatPicture Picture = new Quanovan.Classes.Profile.ChatPicture
                {
                    FileName = Body.Files[0].Filename,
                    Content = Body.Files[0].Content
                };

                string serialize = JsonConvert.SerializeObject(Picture);
                var content = new StringContent(serialize, Encoding.UTF8, "application/json");
                string result = "";

                // As in the Picture flow, the upload runs before the chat lookup.
                var response = await Client.PutAsync(api, content);

                result = await response.Content.ReadAsStringAsync();

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Ocurrio un error durante la carga de la fotografia"
                        }
                    });
                }

                // The Administrator filter limits the change to chats the current user
                // administers.
                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // Example: a 200 reply "<guid>.png" sets Wallpaper to that text; a 400 for a
                // non-image extension leaves the old value in place.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Chat.Wallpaper = result;
                }

                await db.SaveChangesAsync();

                // The reply wording follows the same 200 check used just above.
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = response.StatusCode == HttpStatusCode.OK ? "Se actualizo la foto de portada del chat correctamente, le gustaria actualizar otro chat?" : "No se actualizo la foto de portada del chat, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" offers the user's chats again and returns to step 1. Any other answer
            // ends the flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su foto de portada"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Changes the title of one of the user's chats. Step 0 lists the chats, 1 saves the choice
        /// under Flow "Title", 2 writes Body.Text into Title, and 3 restarts at step 1 or ends.
        /// Only chats whose Administrator is the current user can be changed, and a Status outside
        /// 0 to 3 ends the flow.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Title([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 lists the user's administered chats sorted by username.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar su titulo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the chosen chat username. When the step repeats it overwrites the
            // saved value, so the latest choice wins.
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Title" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Title",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme el nuevo titulo para el chat bot"
                    }
                });
                // A single-line Input question asks for the new title.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    Input = new Quanovan.Classes.General.Return.Entry._Input
                    {
                        Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                        {
                            Placeholder = "Ejemplo Quanovan"
                        }
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 looks the choice up again and applies the title. The text is stored exactly
            // as sent, with no length or character check here.
            if (Body.Status == 2)
            {
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Title" && u.Name == "Chat").FirstOrDefaultAsync();

                // The Administrator filter keeps the change to chats this user administers.
                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                // If the chosen chat no longer exists or belongs to another administrator, the
                // flow ends without any change.
                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // Example: a choice of "ventasbot" in step 1 and Body.Text "Sales Bot" set that
                // chat's Title to "Sales Bot".
                Chat.Title = Body.Text;

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Se actualizo el titulo del chat correctamente, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" lists the chats again and returns to step 1. Any other answer ends the
            // flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su titulo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Changes the description of one of the user's chats, following the same four steps as
        /// Title. The choice is stored under Flow "Description", and step 2 writes Body.Text into
        /// the chat's Description.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Description([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 offers the chats the user administers, sorted by username.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar su descripcion"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the chosen chat username under Flow "Description", keyed by the
            // current chat and user.
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Description" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Description",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme la nueva descripcion para el chat bot"
                    }
                });
                // The new description is requested through a single-line Input, unlike the
                // multi-line Area used for it in Create step 5.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    Input = new Quanovan.Classes.General.Return.Entry._Input
                    {
                        Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                        {
                            Placeholder = "Ejemplo Bot para ajustes"
                        }
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 reads the saved choice, finds that chat among the user's own chats and
            // replaces its Description.
            if (Body.Status == 2)
            {
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Description" && u.Name == "Chat").FirstOrDefaultAsync();

                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // Example: Body.Text "Bot para ajustes" replaces the whole previous description;
                // nothing is appended.
                Chat.Description = Body.Text;

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Se actualizo la descripcion del chat correctamente, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" returns to step 1 with a fresh chat list. Any other answer ends the
            // flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su descripcion"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Changes the welcome message of one of the user's chats in the same four steps. The
        /// choice is stored under Flow "Welcome", and step 2 writes Body.Text into the chat's
        /// Welcome.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Welcome([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 lists the user's administered chats sorted by username.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar su mensaje de bienvenida"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the chosen chat username under Flow "Welcome".
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Welcome" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Welcome",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme el nuevo mensaje de bienvenida para el chat bot"
                    }
                });
                // A single-line Input question asks for the new welcome message.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    Input = new Quanovan.Classes.General.Return.Entry._Input
                    {
                        Text = new Quanovan.Classes.General.Return.Entry._Input._Text
                        {
                            Placeholder = "Ejemplo Hola bienvenido"
                        }
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 finds the chosen chat among the user's own chats and replaces its Welcome
            // text.
            if (Body.Status == 2)
            {
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Welcome" && u.Name == "Chat").FirstOrDefaultAsync();

                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // The same field is filled from Body.Text in Create step 6, so both flows store
                // the welcome message in the same way.
                Chat.Welcome = Body.Text;

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Se actualizo el nuevo mensaje de bienvenida del chat correctamente, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" lists the chats again and returns to step 1. Any other answer ends the
            // flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su mensaje de bienvenida"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Turns one of the user's chats on or off. Step 0 lists the chats, and step 1 saves the
        /// choice under Flow "Disponible" and offers Habilitar or Deshabilitar. Step 2 sets
        /// Chat.Status to 1 or 0, and step 3 restarts at step 1 or ends.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Estatus([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 offers the chats the user administers, sorted by username.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas actualizar"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 1 stores the chosen chat under Flow "Disponible" and then asks for the new
            // state.
            if (Body.Status == 1)
            {
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Disponible" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Disponible",
                        Name = "Chat",
                        Number = 0,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                }

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Ahora comparteme el nuevo status para el chat bot"
                    }
                });
                // Option Values are plain words and step 2 compares only the Value; the Text
                // labels add an HTML character reference after the word.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = new List<Quanovan.Classes.General.Return.Entry._List._Options>()
                        {
                            new Quanovan.Classes.General.Return.Entry._List._Options
                            {
                                Text = "Habilitar &#x1F7E2;",
                                Value = "Habilitar"
                            },
                            new Quanovan.Classes.General.Return.Entry._List._Options
                            {
                                Text = "Deshabilitar &#x1F534;",
                                Value = "Deshabilitar"
                            }
                        }
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 finds the chosen chat among the user's own chats and applies the selected
            // state.
            if (Body.Status == 2)
            {
                T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Disponible" && u.Name == "Chat").FirstOrDefaultAsync();

                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Variable_Chat.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // Habilitar sets Status to 1 and Deshabilitar sets it to 0, the value Create gives
                // new chats. Any other Value leaves Status unchanged, yet the success message
                // below is still sent.
                if (Body.Value == "Habilitar")
                {
                    Chat.Status = 1;
                }

                if (Body.Value == "Deshabilitar")
                {
                    Chat.Status = 0;
                }

                await db.SaveChangesAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Se actualizo el nuevo estatus del chat correctamente, le gustaria actualizar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" lists the chats again and returns to step 1. Any other answer ends the
            // flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas actualizar su status"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }

        /// <summary>
        /// Deletes a chat and its related rows. Step 0 lists the user's chats; step 1 checks the
        /// choice, saves the chat ID and asks for confirmation, showing how many flows the chat
        /// has. Step 2 deletes on "Si", and step 3 restarts at step 1 or ends. Ownership is checked
        /// in step 1, and step 2 then finds the chat by the saved ID alone.
        /// </summary>
        [HttpPost("[action]")]
        public async Task<IActionResult> Delete([FromBody] Quanovan.Classes.General.Message Body)
        {
            List<Quanovan.Classes.General.Return.Message> Messages = new List<Quanovan.Classes.General.Return.Message>();
            List<Quanovan.Classes.General.Return.Entry._List._Options> OptionList = new List<Quanovan.Classes.General.Return.Entry._List._Options>();
            Quanovan.Classes.General.Return Response = new Quanovan.Classes.General.Return();

            // Step 0 lists the chats the user administers, sorted by username.
            if (Body.Status == 0)
            {
                var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).OrderBy(u => u.Username).ToListAsync();

                foreach (var Item in List_Chat)
                {
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = Item.Username,
                        Text = Item.Username
                    });
                }
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Porfavor, selecciona el chat que buscas eliminar"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 1
                };
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Unlike the edit flows, step 1 checks the choice at once against the user's chats. An
            // unknown username, or one belonging to another administrator, ends the flow before
            // anything is saved.
            if (Body.Status == 1)
            {
                T_Chats Chat = await db.T_Chats.Where(u => u.Username == Body.Text && u.Administrator == Body.Username).FirstOrDefaultAsync();

                if (Chat == null)
                {
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Flujo finalizado, puede comenzar de nuevo"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = -1
                    };
                    return Ok(Response);
                }

                // The chat ID is kept in Number so that step 2 can find the chat by key instead of
                // by username.
                T_Variables VariableVerify = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Delete" && u.Name == "Chat").FirstOrDefaultAsync();

                if (VariableVerify == null)
                {
                    db.T_Variables.Add(new Quanovan.Models.T_Variables
                    {
                        Chat = Body.Chatusername,
                        User = Body.Username,
                        Flow = "Delete",
                        Name = "Chat",
                        Number = Chat.ID,
                        Text = Body.Text
                    });
                }
                else
                {
                    VariableVerify.Text = Body.Text;
                    VariableVerify.Number = Chat.ID;
                }

                await db.SaveChangesAsync();

                // The chat's T_Flows rows are counted only for the confirmation text. Example:
                // chat "ventasbot" with 12 flows yields "El chat ventasbot contiene 12 nodos,
                // ...".
                var List_Flows = await db.T_Flows.Where(u => u.Chat_ID == Chat.ID).ToListAsync();

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "El chat " + Chat.Username + " contiene " + List_Flows.Count() + " nodos, Esta seguro que desea eliminar el chat y los nodos?"
                    }
                });
                // Confirmation list; the answer comes back in Body.Value at step 2.
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = new List<Quanovan.Classes.General.Return.Entry._List._Options>()
                        {
                            new Quanovan.Classes.General.Return.Entry._List._Options
                            {
                                Value = "Si",
                                Text = "Si"
                            },
                            new Quanovan.Classes.General.Return.Entry._List._Options
                            {
                                Value = "No",
                                Text = "No"
                            }
                        }
                    }
                };
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 2
                };
                return Ok(Response);
            }

            // Step 2 deletes only on an exact "Si". Any other answer keeps the chat and still
            // offers to delete another one.
            if (Body.Status == 2)
            {
                if (Body.Value == "Si")
                {
                    // Reads the ID saved in step 1. The lookup below matches only ID and relies on
                    // the Administrator check made in step 1.
                    T_Variables Variable_Chat = await db.T_Variables.Where(u => u.Chat == Body.Chatusername && u.User == Body.Username && u.Flow == "Delete" && u.Name == "Chat").FirstOrDefaultAsync();

                    T_Chats Chat = await db.T_Chats.Where(u => u.ID == Variable_Chat.Number).FirstOrDefaultAsync();

                    var List_Flows = await db.T_Flows.Where(u => u.Chat_ID == Chat.ID).ToListAsync();
                    // Holds the count from the most recent bulk delete; each statement below
                    // overwrites it.
                    int RowsDeleted = 0;

                    // For each flow, its T_Flow_Access rows are deleted in the database at once by
                    // ExecuteDeleteAsync, while the flow itself is only marked for removal and
                    // goes at the next SaveChangesAsync. Example: 3 flows produce 3 separate
                    // access-row delete statements.
                    foreach (var item in List_Flows)
                    {
                        RowsDeleted = await db.T_Flow_Access.Where(u => u.Flow_ID == item.ID).ExecuteDeleteAsync();
                        db.Remove(item);
                    }

                    // These bulk deletes also run at once, outside the change tracker, so each is
                    // committed before the flows and the chat are removed. If a later statement
                    // fails, rows already deleted stay deleted.
                    RowsDeleted = await db.T_Users_Chats.Where(u => u.Chat_Id == Chat.ID).ExecuteDeleteAsync();
                    RowsDeleted = await db.T_Chats_Access.Where(u => u.Chat_ID == Chat.ID).ExecuteDeleteAsync();
                    // History rows are matched on Area_ID against the chat ID.
                    RowsDeleted = await db.T_History.Where(u => u.Area_ID == Chat.ID).ExecuteDeleteAsync();
                    RowsDeleted = await db.T_Media.Where(u => u.Chat_Id == Chat.ID).ExecuteDeleteAsync();

                    // A single save removes the tracked flows and the chat together, after every
                    // dependent row above is already gone.
                    db.T_Chats.Remove(Chat);
                    await db.SaveChangesAsync();

                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Se elimino correctamente el chat y toda la informacion asociada a el, le gustaria eliminar otro chat?"
                        }
                    });
                    // Status 3 with a Si or No list lets the user delete another chat or stop.
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 3
                    };
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = "Si",
                        Text = "Si"
                    });
                    OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                    {
                        Value = "No",
                        Text = "No"
                    });
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                // Reached for any answer other than "Si". Nothing has been deleted, and the Delete
                // variable row keeps its saved ID.
                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "No se elimino el chat, le gustaria eliminar otro chat?"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = 3
                };
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "Si",
                    Text = "Si"
                });
                OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                {
                    Value = "No",
                    Text = "No"
                });
                Response.Question = new Quanovan.Classes.General.Return.Entry
                {
                    List = new Quanovan.Classes.General.Return.Entry._List
                    {
                        Options = OptionList
                    }
                };
                return Ok(Response);
            }

            // Step 3: "Si" lists the user's remaining chats and returns to step 1. Any other
            // answer ends the flow.
            if (Body.Status == 3)
            {
                if (Body.Value == "Si")
                {
                    // This list is built after any deletion in step 2, so a deleted chat is no
                    // longer offered.
                    var List_Chat = await db.T_Chats.Where(u => u.Administrator == Body.Username).ToListAsync();

                    foreach (var Item in List_Chat)
                    {
                        OptionList.Add(new Quanovan.Classes.General.Return.Entry._List._Options
                        {
                            Value = Item.Username,
                            Text = Item.Username
                        });
                    }
                    Messages.Add(new Quanovan.Classes.General.Return.Message
                    {
                        Text = new Quanovan.Classes.General.Return.Message._Text
                        {
                            Text = "Porfavor, selecciona el chat que buscas eliminar"
                        }
                    });
                    Response.Answers = Messages;
                    Response.Parameters = new Quanovan.Classes.General.Return.Options
                    {
                        Status = 1
                    };
                    Response.Question = new Quanovan.Classes.General.Return.Entry
                    {
                        List = new Quanovan.Classes.General.Return.Entry._List
                        {
                            Options = OptionList
                        }
                    };
                    return Ok(Response);
                }

                Messages.Add(new Quanovan.Classes.General.Return.Message
                {
                    Text = new Quanovan.Classes.General.Return.Message._Text
                    {
                        Text = "Flujo finalizado, puede comenzar de nuevo"
                    }
                });
                Response.Answers = Messages;
                Response.Parameters = new Quanovan.Classes.General.Return.Options
                {
                    Status = -1
                };
                return Ok(Response);
            }

            // Fallback for any Status outside 0 to 3.
            Messages.Add(new Quanovan.Classes.General.Return.Message
            {
                Text = new Quanovan.Classes.General.Return.Message._Text
                {
                    Text = "Flujo finalizado, puede comenzar de nuevo"
                }
            });
            Response.Answers = Messages;
            Response.Parameters = new Quanovan.Classes.General.Return.Options
            {
                Status = -1
            };

            return Ok(Response);
        }
    }
}
