/*
 * Turns one backend reply into chat HTML fragments, saves them, and returns them to the caller as
 * a Frontend object. Html.Code first walks the reply's answer messages. For each one it writes any
 * attached bytes under a Files/ folder, records T_Media rows and adds one T_History row per
 * bubble. It then rebuilds the helper panel from toolkits, builds one reply control and its send
 * button from the question, and builds a hint span. The helper, input, hint and send markup are
 * also stored as UTF-8 bytes on the T_Users_Chats row, so that row's Helper is the starting point
 * for the next call. The db context is saved after each answer bubble and once more at the end.
 */
using Quanovan.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using static Quanovan.Classes.Chats.Return.Entry;

namespace Quanovan.Classes.Chats
{
    /// <summary>
    /// Holder for the static Code method. It keeps no fields, so all state lives in the database
    /// context and in the row objects passed in.
    /// </summary>
    public class Html
    {
        /// <summary>
        /// Builds the page fragments for one backend reply. Body supplies the content. ChatUser is
        /// the per-user chat row whose Helper, Question, Hint, Send and Updated_Date are
        /// overwritten. Chat.ID and User.ID tag every media and history row. Anything thrown inside
        /// the main block is caught and its message is added as an extra answer string, so the
        /// caller still gets a Frontend back, possibly with only part of the work saved.
        /// </summary>
        public static Frontend Code(ChatbotContext db, Return Body, T_Users_Chats ChatUser, T_Chats Chat, T_Users User)
        {
            Frontend Frontend = new Frontend();
            // Base URL placed in front of every /api/Files link. If the variable is unset,
            // interpolating the null yields an empty string, and the links become root-relative
            // paths.
            var AppSettings = Environment.GetEnvironmentVariable("QUANOVAN_BACKEND_ENDPOINT");
            // Collects one bubble per answer message, in order. The caller receives this list as
            // Frontend.Answer.
            List<string> Answers = new List<string>();
            // Each fragment starts empty, so a reply without the matching part returns and stores
            // an empty string rather than the previous call's markup. Helper is the one exception
            // and is seeded just below.
            string Input = "";
            string Helper = "";
            string SendButton = "";
            string AnswerString = "";
            string ScrollId = "";
            string Hint = "";

            // Seeds Helper from the stored panel. When the reply carries no Helper section, the
            // existing panel is passed back and saved again unchanged.
            if (ChatUser.Helper != null)
            {
                Helper = Encoding.UTF8.GetString(ChatUser.Helper);
            }

            try
            {
                // Each message becomes one bubble. Its parts are checked in a fixed order: text,
                // link, image, file, video, audio, pdf. Each present part overwrites AnswerString,
                // so when several are set the bubble shows the last one, while every present media
                // part still adds its own T_Media row.
                foreach (Return.Message Message in Body.Answers)
                {
                    // One GUID serves both as the bubble's DOM id and as the stem of the stored
                    // file name. This keeps names on disk distinct even when two uploads share a
                    // name; for example, two photo.png files become two different <guid>.png
                    // files.
                    var ReturnId = Guid.NewGuid().ToString();

                    if (Message.Text != null)
                    {
                        AnswerString = $"<div class=\"tyn-reply-text\">{Message.Text.Text}</div>";
                    }

                    if (Message.Link != null)
                    {
                        // Links are not written to disk. The T_Media row keeps the URL itself as
                        // Value and the link text as Name, with Type 1.
                        AnswerString = $"<div class=\"tyn-reply-text\"><a href=\"{Message.Link.Link}\" class=\"tyn-link\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">link</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Message.Link.Text}</h6></div></div></a></div>";
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 1,
                            User_Id = User.ID,
                            Value = Message.Link.Link,
                            Name = Message.Link.Text,
                        });
                    }

                    if (Message.Image != null)
                    {
                        // Path.GetExtension returns the dot-prefixed extension, or an empty string
                        // when the name has none, so the saved file may end up with no extension
                        // at all.
                        var ImageExtension = Path.GetExtension(Message.Image.FileName);
                        var ImageName = ReturnId + ImageExtension;

                        // The folder is relative to the process's current working directory and is
                        // created on first use. The same check repeats before every write, so no
                        // earlier setup is needed.
                        if (!Directory.Exists(@"Files/"))
                        {
                            Directory.CreateDirectory(@"Files/");
                        }

                        // WriteAllBytes creates the file or overwrites an existing one. With a
                        // fresh GUID stem it creates a new file in practice.
                        System.IO.File.WriteAllBytes(@"Files/" + ImageName, Message.Image.Content);
                        // The same GetPicture URL serves as the link target and as the img source.
                        // The img onload hook calls the page's ScrollOnLoadMedia function.
                        AnswerString = $"<div class=\"tyn-reply-media\"><a href=\"{AppSettings}/api/Files/GetPicture?imageName={ImageName}\" target=\"_blank\"><img onload=\"ScrollOnLoadMedia()\" crossorigin=\"anonymous\" src=\"{AppSettings}/api/Files/GetPicture?imageName={ImageName}\" class=\"tyn-image\" alt=\"\"></a></div>";
                        // Value stores the generated disk name used in the URL. Name stores the
                        // sender's original file name, which the file-type bubbles show as their
                        // caption.
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 2,
                            User_Id = User.ID,
                            Value = ImageName,
                            Name = Message.Image.FileName,
                        });
                    }
                    if (Message.File != null)
                    {
                        var FileExtension = Path.GetExtension(Message.File.FileName);
                        var FileName = ReturnId + FileExtension;

                        if (!Directory.Exists(@"Files/"))
                        {
                            Directory.CreateDirectory(@"Files/");
                        }

                        // The size shown in the bubble is read back from the written file rather
                        // than from the byte array, so it is the length on disk.
                        System.IO.File.WriteAllBytes(@"Files/" + FileName, Message.File.Content);


                        // Create a FileInfo object
                        FileInfo fileInfo = new FileInfo(@"Files/" + FileName);

                        // Get the file size in bytes
                        long fileSize = fileInfo.Length;

                        // Convert the file size to a human-readable format
                        string[] unitSuffixes = { "bytes", "KB", "MB", "GB" };
                        // The loop divides by 1024 until the value drops below 1024 or the last
                        // suffix is reached. For example, 1,572,864 bytes gives 1536 after one
                        // pass and 1.5 after two, so the label is 1.5 MB. A 500-byte file stays
                        // 500 bytes. Anything of 1024 GB or more stays in GB, so 2 TB shows as
                        // 2048 GB.
                        int unitIndex = 0;
                        double size = fileSize;

                        while (size >= 1024 && unitIndex < unitSuffixes.Length - 1)
                        {
                            size /= 1024;
                            unitIndex++;
                        }

                        // Round the size to 2 decimal places
                        size = Math.Round(size, 2);                

                        // double.ToString uses the current culture, so the decimal separator in
                        // the label follows the server's locale; under a comma-decimal culture the
                        // label reads 1,5 MB.
                        string formattedSize = size.ToString() + " " + unitSuffixes[unitIndex];

                        // Links to GetFile with no target attribute, while the pdf variant opens
                        // GetPdf in a new tab. The caption is the original file name, with the
                        // size label beneath it.
                        AnswerString = $"<div class=\"tyn-reply-file\"><a href=\"{AppSettings}/api/Files/GetFile?fileName={FileName}\" class=\"tyn-file\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">cloud_download</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Message.File.FileName}</h6><div class=\"meta\">{formattedSize}</div></div></div></a></div>";
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 3,
                            User_Id = User.ID,
                            Value = FileName,
                            Name = Message.File.FileName,
                        });
                    }
                    if (Message.Video != null)
                    {
                        var VideoExtension = Path.GetExtension(Message.Video.FileName);
                        var VideoName = ReturnId + VideoExtension;

                        if (!Directory.Exists(@"Files/"))
                        {
                            Directory.CreateDirectory(@"Files/");
                        }

                        System.IO.File.WriteAllBytes(@"Files/" + VideoName, Message.Video.Content);

                        // The result is written into the source element's type attribute below.
                        var contentType = MimeType.GetMimeType(@"wwwroot\"+ VideoName);

                        // The fallback sentence is shown only by browsers that cannot render the
                        // video element.
                        AnswerString = $"<div class=\"tyn-reply-media\"><video width=\"100%\" controls><source src=\"{AppSettings}/api/Files/GetVideo?fileName={VideoName}\" type=\"{contentType}\">Your browser does not support the video tag.</video></div>";
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 4,
                            User_Id = User.ID,
                            Value = VideoName,
                            Name = Message.Video.FileName,
                        });
                    }
                    if (Message.Audio != null)
                    {
                        var AudioExtension = Path.GetExtension(Message.Audio.FileName);
                        var AudioName = ReturnId + AudioExtension;

                        if (!Directory.Exists(@"Files/"))
                        {
                            Directory.CreateDirectory(@"Files/");
                        }

                        System.IO.File.WriteAllBytes(@"Files/" + AudioName, Message.Audio.Content);

                        var contentType = MimeType.GetMimeType(@"Files/" + AudioName);

                        // Audio uses the same tyn-reply-text bubble style as links, with a music
                        // icon beside the player.
                        AnswerString = $"<div class=\"tyn-reply-text\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">library_music</i></div><div class=\"tyn-media-col\"><audio  controls><source src=\"{AppSettings}/api/Files/GetAudio?fileName={AudioName}\" type=\"{contentType}\">Your browser does not support the audio tag.</audio></div></div></div>";
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 5,
                            User_Id = User.ID,
                            Value = AudioName,
                            Name = Message.Audio.FileName,
                        });
                    }

                    // Handled like a generic file, including the size label, but stored with Type
                    // 6 and linked to GetPdf instead of GetFile.
                    if (Message.Pdf != null)
                    {
                        var FileExtension = Path.GetExtension(Message.Pdf.FileName);
                        var FileName = ReturnId + FileExtension;

                        if (!Directory.Exists(@"Files/"))
                        {
                            Directory.CreateDirectory(@"Files/");
                        }

                        System.IO.File.WriteAllBytes(@"Files/" + FileName, Message.Pdf.Content);


                        // Create a FileInfo object
                        FileInfo fileInfo = new FileInfo(@"Files/" + FileName);

                        // Get the file size in bytes
                        long fileSize = fileInfo.Length;

                        // Convert the file size to a human-readable format
                        string[] unitSuffixes = { "bytes", "KB", "MB", "GB" };
                        int unitIndex = 0;
                        double size = fileSize;

                        while (size >= 1024 && unitIndex < unitSuffixes.Length - 1)
                        {
                            size /= 1024;
                            unitIndex++;
                        }

                        // Round the size to 2 decimal places
                        size = Math.Round(size, 2);

                        string formattedSize = size.ToString() + " " + unitSuffixes[unitIndex];

                        AnswerString = $"<div class=\"tyn-reply-file\"><a href=\"{AppSettings}/api/Files/GetPdf?fileName={FileName}\" class=\"tyn-file\" target=\"_blank\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i style=\"color:red\" class=\"material-icons\">picture_as_pdf</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Message.Pdf.FileName}</h6><div class=\"meta\">{formattedSize}</div></div></div></a></div>";
                        db.T_Media.Add(new T_Media()
                        {
                            Chat_Id = Chat.ID,
                            Type = 6,
                            User_Id = User.ID,
                            Value = FileName,
                            Name = Message.Pdf.FileName,
                        });
                    }


                    // Wraps whatever AnswerString holds in a bubble whose element id is ReturnId.
                    // This exact markup is both returned in Answers and stored in history.
                    var ResBubble = $"<div id=\"{ReturnId}\" class=\"tyn-reply-bubble\">{AnswerString}</div>";
                    Answers.Add(ResBubble);

                    // History keeps the rendered HTML as UTF-8 bytes. Each row is dated with local
                    // server time via DateTime.Now and stored with Origin 2 and Area_ID set to the
                    // chat's ID.
                    db.T_History.Add(new T_History()
                    {
                        Area_ID = Chat.ID,
                        Date_Record = DateTime.Now,
                        Message = Encoding.UTF8.GetBytes(ResBubble),
                        Origin = 2,
                        User_ID = User.ID,
                    });
                    // Saving inside the loop commits this message's media and history rows before
                    // the next message starts. If a later message throws, the earlier ones stay
                    // persisted.
                    db.SaveChanges();
                    // After the loop, ScrollId holds the id of the last bubble. It stays empty
                    // when the reply had no answers.
                    ScrollId = ReturnId;
                }

                // The helper panel is replaced or extended only when the reply carries a Helper
                // section; otherwise the seeded value survives.
                if (Body.Helper != null)
                {
                    // Clearing first means a Helper section without Append replaces the whole
                    // panel with the new toolkits.
                    Helper = "";

                    // Remove nulls the stored bytes before the Append check reads them. So Remove
                    // plus Append still yields only the new toolkits. The nulled value is later
                    // overwritten by the save at the end of the method.
                    if (Body.Helper.Remove)
                    {
                        ChatUser.Helper = null;
                    }

                    // Append alone starts from the previously stored panel and adds the new
                    // bubbles after it.
                    if (Body.Helper.Append && ChatUser.Helper != null)
                    {
                        Helper = Encoding.UTF8.GetString(ChatUser.Helper);
                    }

                    // Toolkits follow the same per-part rules as answer messages, including the
                    // disk writes and T_Media rows. They produce no history rows and have no save
                    // of their own; their media rows are committed by the final SaveChanges.
                    foreach (Return.Tools.Toolkit Toolkit in Body.Helper.Toolkits)
                    {
                        // A fresh GUID per toolkit, used as bubble id and file stem just as for
                        // answers.
                        var ReturnId = Guid.NewGuid().ToString();

                        if (Toolkit.Text != null)
                        {
                            AnswerString = $"<div class=\"tyn-reply-text\">{Toolkit.Text.Text}</div>";
                        }

                        if (Toolkit.Link != null)
                        {
                            AnswerString = $"<div class=\"tyn-reply-text\"><a href=\"{Toolkit.Link.Link}\" class=\"tyn-link\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">link</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Toolkit.Link.Text}</h6></div></div></a></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 1,
                                User_Id = User.ID,
                                Value = Toolkit.Link.Link,
                                Name = Toolkit.Link.Text,
                            });
                        }

                        if (Toolkit.Image != null)
                        {
                            var ImageExtension = Path.GetExtension(Toolkit.Image.FileName);
                            var ImageName = ReturnId + ImageExtension;

                            if (!Directory.Exists(@"Files/"))
                            {
                                Directory.CreateDirectory(@"Files/");
                            }

                            System.IO.File.WriteAllBytes(@"Files/" + ImageName, Toolkit.Image.Content);
                            // The URL string is split across two interpolated pieces but forms the
                            // same markup as the answer image bubble.
                            AnswerString = $"<div class=\"tyn-reply-media\"><a href=\"{AppSettings}/api/Files/GetPicture?imageName={ImageName}\" target=\"_blank\"><img onload=\"ScrollOnLoadMedia()\" crossorigin=\"anonymous\" src=\"{AppSettings}" +
                                $"/api/Files/GetPicture?imageName={ImageName}\" class=\"tyn-image\" alt=\"\"></a></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 2,
                                User_Id = User.ID,
                                Value = ImageName,
                                Name = Toolkit.Image.FileName,
                            });
                        }
                        if (Toolkit.File != null)
                        {
                            var FileExtension = Path.GetExtension(Toolkit.File.FileName);
                            var FileName = ReturnId + FileExtension;

                            if (!Directory.Exists(@"Files/"))
                            {
                                Directory.CreateDirectory(@"Files/");
                            }

                            // The size label is computed the same way as for answer files, from
                            // the length on disk.
                            System.IO.File.WriteAllBytes(@"Files/" + FileName, Toolkit.File.Content);

                            // Create a FileInfo object
                            FileInfo fileInfo = new FileInfo(@"Files/" + FileName);

                            // Get the file size in bytes
                            long fileSize = fileInfo.Length;

                            // Convert the file size to a human-readable format
                            string[] unitSuffixes = { "bytes", "KB", "MB", "GB" };
                            int unitIndex = 0;
                            double size = fileSize;

                            while (size >= 1024 && unitIndex < unitSuffixes.Length - 1)
                            {
                                size /= 1024;
                                unitIndex++;
                            }

                            // Round the size to 2 decimal places
                            size = Math.Round(size, 2);

                            string formattedSize = size.ToString() + " " + unitSuffixes[unitIndex];

                            AnswerString = $"<div class=\"tyn-reply-file\"><a href=\"{AppSettings}/api/Files/GetFile?fileName={FileName}\" class=\"tyn-file\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">cloud_download</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Toolkit.File.FileName}</h6><div class=\"meta\">{formattedSize}</div></div></div></a></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 3,
                                User_Id = User.ID,
                                Value = FileName,
                                Name = Toolkit.File.FileName,
                            });
                        }
                        if (Toolkit.Video != null)
                        {
                            var VideoExtension = Path.GetExtension(Toolkit.Video.FileName);
                            var VideoName = ReturnId + VideoExtension;

                            if (!Directory.Exists(@"Files/"))
                            {
                                Directory.CreateDirectory(@"Files/");
                            }

                            System.IO.File.WriteAllBytes(@"Files/" + VideoName, Toolkit.Video.Content);

                            // Fills the source type attribute the same way as the answer video
                            // branch.
                            var contentType = MimeType.GetMimeType(@"wwwroot\" + VideoName);

                            AnswerString = $"<div class=\"tyn-reply-media\"><video width=\"100%\" controls><source src=\"{AppSettings}/api/Files/GetVideo?fileName={VideoName}\" type=\"{contentType}\">Your browser does not support the video tag.</video></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 4,
                                User_Id = User.ID,
                                Value = VideoName,
                                Name = Toolkit.Video.FileName,
                            });
                        }
                        if (Toolkit.Audio != null)
                        {
                            var AudioExtension = Path.GetExtension(Toolkit.Audio.FileName);
                            var AudioName = ReturnId + AudioExtension;

                            if (!Directory.Exists(@"Files/"))
                            {
                                Directory.CreateDirectory(@"Files/");
                            }

                            System.IO.File.WriteAllBytes(@"Files/" + AudioName, Toolkit.Audio.Content);

                            var contentType = MimeType.GetMimeType(@"Files/" + AudioName);

                            AnswerString = $"<div class=\"tyn-reply-text\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i class=\"material-icons\">library_music</i></div><div class=\"tyn-media-col\"><audio  controls><source src=\"{AppSettings}/api/Files/GetAudio?fileName={AudioName}\" type=\"{contentType}\">Your browser does not support the audio tag.</audio></div></div></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 5,
                                User_Id = User.ID,
                                Value = AudioName,
                                Name = Toolkit.Audio.FileName,
                            });
                        }

                        if (Toolkit.Pdf != null)
                        {
                            var FileExtension = Path.GetExtension(Toolkit.Pdf.FileName);
                            var FileName = ReturnId + FileExtension;

                            if (!Directory.Exists(@"Files/"))
                            {
                                Directory.CreateDirectory(@"Files/");
                            }

                            System.IO.File.WriteAllBytes(@"Files/" + FileName, Toolkit.Pdf.Content);


                            // Create a FileInfo object
                            FileInfo fileInfo = new FileInfo(@"Files/" + FileName);

                            // Get the file size in bytes
                            long fileSize = fileInfo.Length;

                            // Convert the file size to a human-readable format
                            string[] unitSuffixes = { "bytes", "KB", "MB", "GB" };
                            int unitIndex = 0;
                            double size = fileSize;

                            while (size >= 1024 && unitIndex < unitSuffixes.Length - 1)
                            {
                                size /= 1024;
                                unitIndex++;
                            }

                            // Round the size to 2 decimal places
                            size = Math.Round(size, 2);

                            string formattedSize = size.ToString() + " " + unitSuffixes[unitIndex];

                            AnswerString = $"<div class=\"tyn-reply-file\"><a href=\"{AppSettings}/api/Files/GetPdf?fileName={FileName}\" class=\"tyn-file\" target=\"_blank\"><div class=\"tyn-media-group\"><div class=\"tyn-media tyn-size-lg text-bg-light\"><i style=\"color:red\" class=\"material-icons\">picture_as_pdf</i></div><div class=\"tyn-media-col\"><h6 class=\"name\">{Toolkit.Pdf.FileName}</h6><div class=\"meta\">{formattedSize}</div></div></div></a></div>";
                            db.T_Media.Add(new T_Media()
                            {
                                Chat_Id = Chat.ID,
                                Type = 6,
                                User_Id = User.ID,
                                Value = FileName,
                                Name = Toolkit.Pdf.FileName,
                            });
                        }

                        // Helper bubbles carry the extra chat-helper class. They are concatenated
                        // into one string rather than listed, and that single string is what gets
                        // stored on ChatUser.
                        var ResBubble = $"<div id=\"{ReturnId}\" class=\"tyn-reply-bubble chat-helper\">{AnswerString}</div>";
                        Helper += ResBubble;
                    }

                }

                // Builds the single reply control. The question parts are checked in order: input,
                // file, scanner, area, list, checklist, table. Each present part overwrites Input,
                // so the last present one wins. SendButton is set only by input, area, checklist
                // and table, so a file, scanner or list on its own leaves it empty.
                if (Body.Question != null)
                {
                    if (Body.Question.Input != null)
                    {
                        // The send button calls the page's sendinput function. It is set even when
                        // none of the input kinds below matches, in which case Input stays empty.
                        SendButton = "<div id=\"SendButton\"><button onclick=\"sendinput()\" type=\"button\" style=\"cursor:pointer; width: 100%;\" class=\"detail-button\"><i style=\"cursor:pointer;\" class=\"material-icons\">send</i> </button></div>";

                        // Because of the else-if chain, only the first non-null input kind is
                        // used. Every kind uses the element id Message.
                        if (Body.Question.Input.Text != null)
                        {
                            // The preset value is HTML-encoded before it goes into the
                            // single-quoted value attribute.
                            Input = $"<input style=\"color:var(--reply-text)\" id=\"Message\" value='{WebUtility.HtmlEncode(Body.Question.Input.Text.Value)}' class=\"tyn-chat-form-input\" type=\"text\" placeholder=\"{Body.Question.Input.Text.Placeholder}\">";
                        }

                        else if (Body.Question.Input.Number != null)
                        {
                            // Number, date, time and datetime inputs take their value through
                            // string interpolation and have no placeholder.
                            Input = $"<input style=\"color:var(--reply-text)\" id=\"Message\" value='{Body.Question.Input.Number.Value}' class=\"tyn-chat-form-input\" type=\"number\">";
                        }

                        else if (Body.Question.Input.Date != null)
                        {
                            // The date, time and datetime variants add minimum sizes and turn off
                            // the WebKit native appearance.
                            Input = $"<input style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\" id=\"Message\" value='{Body.Question.Input.Date.Value}' class=\"tyn-chat-form-input\" type=\"date\" >";
                        }

                        else if (Body.Question.Input.Time != null)
                        {
                            Input = $"<input style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\" id=\"Message\" value='{Body.Question.Input.Time.Value}' class=\"tyn-chat-form-input\" type=\"time\" >";
                        }

                        else if (Body.Question.Input.DateTime != null)
                        {
                            Input = $"<input style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\" id=\"Message\" value='{Body.Question.Input.DateTime.Value}' class=\"tyn-chat-form-input\" type=\"datetime-local\" >";
                        }

                        else if (Body.Question.Input.Password != null)
                        {
                            // Password inputs take a prefilled, HTML-encoded value the same way as
                            // text inputs.
                            Input = $"<input style=\"color:var(--reply-text)\" id=\"Message\" value='{WebUtility.HtmlEncode(Body.Question.Input.Password.Value)}' class=\"tyn-chat-form-input\" type=\"password\" placeholder=\"{Body.Question.Input.Password.Placeholder}\">";
                        }
                    }

                    if (Body.Question.File != null)
                    {
                        // A per-question GUID suffixes the form id, the label target, the file
                        // input name and the hidden submit button id. This lets the visible
                        // button's data-file-input selector be matched to this form on the page.
                        var UploadButton = Guid.NewGuid().ToString();

                        var MultipleAtribu = "";
                        var MultipleACCEPT = "";
                        // Multiple adds an empty multiple attribute so several files can be
                        // picked. Accept, when given, is copied into a single-quoted accept
                        // attribute.
                        if (Body.Question.File.Multiple)
                        {
                            MultipleAtribu = "multiple=\"\"";
                        }
                        if (Body.Question.File.Accept != null)
                        {
                            MultipleACCEPT = $"accept='{Body.Question.File.Accept}'";
                        }

                        // The visible button calls UploadClick and points at the file input
                        // through its data attribute. The form posts multipart data to /Upload
                        // through the hidden submit button.
                        Input = $"<form style=\"height: 44px;margin-right: 15px;color:var(--reply-text)\"   action=\"/Upload\" method=\"POST\" enctype=\"multipart/form-data\" id=\"upload-form-{UploadButton}\"><label for=\"file-upload-{UploadButton}\" style=\"cursor:pointer; width: 100%;\" class=\"custom-file-upload\">" +
                           $"<button onclick=\"UploadClick()\" type=\"button\" style=\"cursor:pointer; width: 100%;\" class=\"detail-button send-files-button\" data-file-input=\"#file-upload-{UploadButton}\">" +
                           $"<i class=\"material-icons\">attach_file</i><span>{Body.Question.File.Label}</span></button></label>" +
                           $"<input id=\"file-upload-button\" {MultipleACCEPT} class=\"file-upload\" type=\"file\" name=\"myFile-{UploadButton}\" style=\"display:none;\" {MultipleAtribu}><button style=\"display:none\" id=\"upload-btn-{UploadButton}\" type=\"submit\">Upload</button></form>";
                    }

                    if (Body.Question.Scanner != null)
                    {
                        // A scanner question replaces the input with one button labelled by the
                        // placeholder. No send button is set for it.
                        Input = $"<button id=\"openScannerBtn\" style=\"border-right: 1px solid var(--form-bg);height:44px; border-bottom: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0; white-space: nowrap;width: 100%;\"><i style=\"cursor:pointer;\" class=\"material-icons\">qr_code_scanner</i>" +
                          $"{Body.Question.Scanner.Placeholder}" +
                          $"</button>\r\n";
                    }

                    if (Body.Question.Area != null)
                    {
                        // Textarea questions also use the element id Message and the same
                        // sendinput button.
                        SendButton = "<div id=\"SendButton\"><button onclick=\"sendinput()\" type=\"button\" style=\"cursor:pointer; width: 100%;\" class=\"detail-button\"><i style=\"cursor:pointer;\" class=\"material-icons\">send</i> </button></div>";

                        Input = $"<textarea style=\"height: 100px;color:var(--reply-text);border-color: transparent;outline: none;\" rows=\"4\" id=\"Message\" class=\"AreaElement custom-scrollbar\" placeholder=\"{Body.Question.Area.Placeholder}\"></textarea>";
                    }

                    if (Body.Question.List != null)
                    {
                        // ListRandom makes the select's id unique for each rendering. Only the
                        // single-select style uses it.
                        var ListRandom = Guid.NewGuid().ToString();

                        // The list style comes from the user's stored Input preference, not from
                        // the reply. When it matches none of the four styles, Input keeps what
                        // earlier parts built.
                        if (User.Input == (int)Return.Entry._List.ToogleList.Single)
                        {
                            // The single-select fires SendSelect on change. Its first option is a
                            // placeholder entry with a fixed Spanish label and value.
                            Input = $"<select style=\"height: 44px;color:var(--reply-text);background-color: var(--form-input-bg);text-allign:center\" onchange=\"SendSelect(this)\" id=\"Message-{ListRandom}\" class=\"form-select selectElement custom-scrollbar\" aria-label=\"Select one item\">";
                            Input += "<option value=\"Seleccionar una opcion...\">Seleccionar una opcion</option>";
                            foreach (var Option in Body.Question.List.Options)
                            {
                                // Options are patched in place on the Body object. A missing Text
                                // takes the Value and a missing Value takes the Text, so a
                                // one-sided option shows and sends the same string. If both are
                                // null, both stay null.
                                if (Option.Text == null)
                                {
                                    Option.Text = Option.Value;
                                }
                                if (Option.Value == null)
                                {
                                    Option.Value = Option.Text;
                                }
                                Input = Input + $"<option value=\"{Option.Value}\">{Option.Text}</option>";
                            }

                            Input += "</select>";
                        }
                        else if (User.Input == (int)Return.Entry._List.ToogleList.PickerList)
                        {
                            // The picker, wrapped and horizontal styles each render options as
                            // clickable items that call message(value, text) directly. Both
                            // arguments are JavaScript-string-encoded for the single-quoted call.
                            Input = "<ul class=\"custom-scrollbar\" id =\"SelectorInput\" style=\"overflow-y: auto; border: 1px;background-color:var(--form-input-bg);border-radius:5px;color:var(--reply-text);max-height:132px \">";
                            foreach (var _Option in Body.Question.List.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                // data-value holds the raw value alongside the encoded arguments
                                // in the onclick call.
                                Input = Input + $"<li onclick=\"message('{HttpUtility.JavaScriptStringEncode(_Option.Value)}','{HttpUtility.JavaScriptStringEncode(_Option.Text)}')\" data-value=\"{_Option.Value}\" style=\"text-align: center; cursor:pointer; border-bottom: 1px solid var(--form-bg);min-height:44px;display: flex;align-items:center;justify-content:center\">{_Option.Text}</li>";
                            }

                            Input += "</ul>";
                        }
                        else if (User.Input == (int)Return.Entry._List.ToogleList.MultipleList)
                        {
                            // Wrapped button grid, capped at 132px tall, scrolling when it
                            // overflows.
                            Input = "<div id=\"SelectorInput\" class=\"button-container custom-scrollbar\" style=\"display: flex; flex-wrap: wrap; border-radius: 5px; background-color: var(--form-bg); margin-left: 0px !important; overflow: auto;max-height:132px\">";
                            foreach (var _Option in Body.Question.List.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                Input = Input + $"<button onclick=\"message('{HttpUtility.JavaScriptStringEncode(_Option.Value)}','{HttpUtility.JavaScriptStringEncode(_Option.Text)}')\" style=\"border-right: 1px solid var(--form-bg);height:44px; border-bottom: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0;\">" +
                                   $"{_Option.Text}" +
                                   $"</button>\r\n";
                            }

                            Input += "</div>";
                        }
                        else if (User.Input == (int)Return.Entry._List.ToogleList.MultipleListSP)
                        {
                            // The SP variant keeps all buttons on one row, with nowrap labels,
                            // horizontal scrolling and an 88px height cap.
                            Input = "<div id=\"SelectorInput\" class=\"button-container custom-scrollbar\" style=\"display: flex; border-radius: 5px; background-color: var(--form-bg); margin-left: 0px !important;max-height:88px;overflow-x: auto;\">";
                            foreach (var _Option in Body.Question.List.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                Input = Input + $"<button onclick=\"message('{HttpUtility.JavaScriptStringEncode(_Option.Value)}','{HttpUtility.JavaScriptStringEncode(_Option.Text)}')\" style=\"border-right: 1px solid var(--form-bg);height:44px; border-bottom: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0; white-space: nowrap;\">" +
                                    $"{_Option.Text}" +
                                    $"</button>\r\n";
                            }

                            Input += "</div>";
                        }
                    }

                    if (Body.Question.Checklist != null)
                    {
                        var ListCheckRandom = Guid.NewGuid().ToString();

                        // Checklist answers are submitted through the page's checklist function
                        // rather than sendinput.
                        SendButton = "<div id=\"SendButton\"><button onclick=\"checklist()\" type=\"button\" style=\"cursor:pointer; width: 100%;\" class=\"detail-button\"><i style=\"cursor:pointer;\" class=\"material-icons\">send</i> </button></div>";

                        // The style comes from the user's stored Checklist preference. An
                        // unmatched value leaves Input as earlier parts built it.
                        if (User.Checklist == (int)Return.Entry._Checklist.ToogleChecklist.MultipleChecklist)
                        {
                            Input = "<div id=\"SelectorInput\" class=\"button-container custom-scrollbar\" style=\"display: grid; border-radius: 5px; background-color: var(--form-bg); margin-left: 0px !important;max-height:132px;overflow-x: auto;\">";

                            // The counter numbers each option from 0, and the checkbox, its label
                            // and the two hidden inputs all use it in their ids. For example, the
                            // third option produces domiciliosToggle2, hiddentextdomiciliosToggle2
                            // and hiddenvaluedomiciliosToggle2, which pairs each checkbox with its
                            // text and value.
                            var HckecList = 0;
                            foreach (var _Option in Body.Question.Checklist.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                // The checkboxes are hidden, and the label acts as the visible
                                // toggle. On change, toggleColor receives the checkbox id.
                                Input = Input + "<input type=\"checkbox\" id=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button\" style=\"display: none;\" onchange=\"toggleColor('domiciliosToggle" + HckecList + "')\">" +
                                    "  <label for=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button-label\" " +
                                    "style=\"justify-content: center;flex-grow: 1; border-right: 1px solid var(--form-bg); padding: 10px 20px; border: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0; cursor: pointer; background-color: var(--form-input-bg); color:  var(--button-color); user-select: none;text-align: center;\">" +
                                    _Option.Text + "</label>" +
                                    "<input type=\"hidden\" id=\"hiddentextdomiciliosToggle" + HckecList + "\" value=\"" + _Option.Text + "\">" +
                                    "  <input type=\"hidden\" id=\"hiddenvaluedomiciliosToggle" + HckecList + "\" value=\"" + _Option.Value + "\">";
                                HckecList++;
                            }

                            Input += "</div>";
                        }
                        else if (User.Checklist == (int)Return.Entry._Checklist.ToogleChecklist.MultipleChecklistSP)
                        {
                            // Same items as the grid variant, laid out as a wrapping flex row with
                            // fixed 44px labels.
                            Input = "<div id=\"SelectorInput\" class=\"button-container custom-scrollbar\" style=\"display: flex; border-radius: 5px; background-color: var(--form-bg); margin-left: 0px !important;max-height:132px;overflow-x: auto;flex-wrap: wrap;\">";

                            var HckecList = 0;
                            foreach (var _Option in Body.Question.Checklist.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                Input = Input + "<input type=\"checkbox\" id=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button\" style=\"display: none;\" onchange=\"toggleColor('domiciliosToggle" + HckecList + "')\">" +
                                    "  <label for=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button-label\" " +
                                    "style=\"justify-content: center;flex-grow: 1; border-right: 1px solid var(--form-bg); padding: 10px 20px; height: 44px; border: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0; white-space: nowrap; cursor: pointer; background-color: var(--form-input-bg); color:  var(--button-color); user-select: none;text-align: center;\">" +
                                    _Option.Text + "</label>" +
                                    "<input type=\"hidden\" id=\"hiddentextdomiciliosToggle" + HckecList + "\" value=\"" + _Option.Text + "\">" +
                                    "  <input type=\"hidden\" id=\"hiddenvaluedomiciliosToggle" + HckecList + "\" value=\"" + _Option.Value + "\">";
                                HckecList++;
                            }

                            Input += "</div>";
                        }
                        else if (User.Checklist == (int)Return.Entry._Checklist.ToogleChecklist.MultipleChecklist3DO)
                        {
                            // The 3DO variant uses a single non-wrapping row, capped at 88px, with
                            // horizontal scrolling.
                            Input = "<div id=\"SelectorInput\" class=\"button-container custom-scrollbar\" style=\"display: flex; border-radius: 5px; background-color: var(--form-bg); margin-left: 0px !important;max-height:88px;overflow-x: auto;\">";

                            var HckecList = 0;
                            foreach (var _Option in Body.Question.Checklist.Options)
                            {
                                if (_Option.Text == null)
                                {
                                    _Option.Text = _Option.Value;
                                }
                                if (_Option.Value == null)
                                {
                                    _Option.Value = _Option.Text;
                                }
                                Input = Input + "<input type=\"checkbox\" id=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button\" style=\"display: none;\" onchange=\"toggleColor('domiciliosToggle" + HckecList + "')\">" +
                                    "  <label for=\"domiciliosToggle" + HckecList + "\" class=\"toggle-button-label\" " +
                                    "style=\"justify-content: center;flex-grow: 1; border-right: 1px solid var(--form-bg); padding: 10px 20px; height: 44px; border: 1px solid var(--form-bg); border-radius: 5px; margin-left: 0; white-space: nowrap; cursor: pointer; background-color: var(--form-input-bg); color:  var(--button-color); user-select: none;text-align: center;\">" +
                                    _Option.Text + "</label>" +
                                    "<input type=\"hidden\" id=\"hiddentextdomiciliosToggle" + HckecList + "\" value=\"" + _Option.Text + "\">" +
                                    "  <input type=\"hidden\" id=\"hiddenvaluedomiciliosToggle" + HckecList + "\" value=\"" + _Option.Value + "\">";
                                HckecList++;
                            }

                            Input += "</div>";
                        }
                    }

                    if (Body.Question.Table != null)
                    {
                        // Table answers are collected by the page's table function. The table
                        // element itself carries the id Message.
                        SendButton = "<div id=\"SendButton\"><button onclick=\"table()\" type=\"button\" style=\"cursor:pointer; width: 100%;\" class=\"detail-button\"><i style=\"cursor:pointer;\" class=\"material-icons\">send</i> </button></div>";

                        var table = "<div class=\"tablebackend\"><table id=\"Message\"><thead>";

                        // The header row takes its two column titles from the table's Question and
                        // Response fields.
                        table = table + $" <tr><th>{Body.Question.Table.Question}</th><th>{Body.Question.Table.Response}</th></tr>";

                        table += "</thead><tbody>";

                        string Elemet = "";

                        // Each entry becomes a row, with the question text in the first cell and a
                        // response control in the second. All controls share name="name" and have
                        // no per-row id, so only their position in the table distinguishes them.
                        foreach (var Entrie in Body.Question.Table.Entries)
                        {
                            table = table + "<tr><td>" + Entrie.Question + "</td><td>";

                            // Uses the same input kinds and order as the top-level input, with
                            // name="name" in place of id Message.
                            if (Entrie.Response.Input != null)
                            {
                                if (Entrie.Response.Input.Text != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text)\" value='{WebUtility.HtmlEncode(Entrie.Response.Input.Text.Value)}' class=\"tyn-chat-form-input\" type=\"text\" placeholder=\"{Entrie.Response.Input.Text.Placeholder}\">";
                                }

                                else if (Entrie.Response.Input.Number != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text)\" value='{Entrie.Response.Input.Number.Value}' class=\"tyn-chat-form-input\" type=\"number\">";
                                }

                                else if (Entrie.Response.Input.Date != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\" value='{Entrie.Response.Input.Date.Value}' class=\"tyn-chat-form-input\" type=\"date\" >";
                                }

                                else if (Entrie.Response.Input.Time != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\" value='{Entrie.Response.Input.Time.Value}' class=\"tyn-chat-form-input\" type=\"time\" >";
                                }

                                else if (Entrie.Response.Input.DateTime != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text);min-width:95%;min-height:95%;-webkit-appearance: none;\"  value='{Entrie.Response.Input.DateTime.Value}' class=\"tyn-chat-form-input\" type=\"datetime-local\" >";
                                }

                                else if (Entrie.Response.Input.Password != null)
                                {
                                    Elemet = $"<input name=\"name\" style=\"color:var(--reply-text)\"  value='{WebUtility.HtmlEncode(Entrie.Response.Input.Password.Value)}' class=\"tyn-chat-form-input\" type=\"password\" placeholder=\"{Entrie.Response.Input.Password.Placeholder}\">";
                                }

                                // After the input kinds are tried, the chosen element is appended
                                // and the row is closed.
                                table = table + Elemet + "</td></tr>";
                            }

                            if (Entrie.Response.Area != null)
                            {
                                // A two-row textarea used for longer answers inside a table cell.
                                Elemet = $"<textarea name=\"name\" style=\"color:var(--reply-text);border-color: transparent;outline: none;\" rows=\"2\"  class=\"AreaElement custom-scrollbar\" placeholder=\"{Entrie.Response.Area.Placeholder}\"></textarea>";
                                table = table + Elemet + "</td></tr>";
                            }

                            if (Entrie.Response.List != null)
                            {
                                // Each table select gets its own GUID id. Unlike the top-level
                                // single-select it has no onchange handler, so its value is read
                                // only when the table is sent.
                                var ListRandom = Guid.NewGuid().ToString();

                                Elemet = $"<select name=\"name\" style=\"height: 44px;color:var(--reply-text);background-color: var(--form-input-bg);text-allign:center;border-color: var(--form-input-bg);\"  id=\"Message-{ListRandom}\" class=\"form-select selectElement custom-scrollbar\" aria-label=\"Select one item\">";
                                Elemet += "<option value=\"Seleccionar una opcion...\">Seleccionar una opcion</option>";
                                // Options are patched in place exactly as in the top-level list.
                                foreach (var Option in Entrie.Response.List.Options)
                                {
                                    if (Option.Text == null)
                                    {
                                        Option.Text = Option.Value;
                                    }
                                    if (Option.Value == null)
                                    {
                                        Option.Value = Option.Text;
                                    }
                                    Elemet = Elemet + $"<option value=\"{Option.Value}\">{Option.Text}</option>";
                                }

                                Elemet += "</select>";
                                table = table + Elemet + "</td></tr>";
                            }
                        }

                        // Cerrar la tabla
                        table += "</tbody></table></div>";

                        // The finished table becomes the whole input, replacing anything earlier
                        // question parts built.
                        Input = table;
                    }
                }


                // Only a text hint is rendered; a hint without Text leaves Hint empty.
                if(Body.Hint != null)
                {
                    if (Body.Hint.Text != null)
                    {
                        Hint = $"<span>{Body.Hint.Text.Text}</span>";
                    }
                }

                // Stores the four fragments as UTF-8 bytes, so the next call starts from this
                // Helper. Question, Hint and Send are fully replaced each time and become empty
                // byte arrays when this reply lacks them.
                ChatUser.Helper = Encoding.UTF8.GetBytes(Helper);
                ChatUser.Question = Encoding.UTF8.GetBytes(Input);
                ChatUser.Hint = Encoding.UTF8.GetBytes(Hint);
                ChatUser.Send = Encoding.UTF8.GetBytes(SendButton);
                // Uses local server time via DateTime.Now, the same clock as the history rows.
                ChatUser.Updated_Date = DateTime.Now;
                // This save also commits the helper toolkits' T_Media rows, which are not saved
                // anywhere earlier.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception is not rethrown. The failure shows up as
                // an extra entry after any bubbles already built. Fragments assigned before the
                // failure are still returned below, even if ChatUser was not saved.
                Answers.Add(ex.Message);
            }

            // Copies the local fragments into the result. When the try block completed, these are
            // the same strings that were stored on ChatUser.
            Frontend.Helper = Helper;
            Frontend.Input = Input;
            Frontend.Answer = Answers;
            Frontend.ScrollId = ScrollId;
            Frontend.Send = SendButton;
            Frontend.Hint = Hint;
            return Frontend;
        }
    }
}
