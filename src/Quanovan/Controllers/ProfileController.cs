/*
 * Serves the signed-in user's profile and stores uploaded profile and cover images, with every
 * action requiring authorization. Picture and Cover share the same flow. They check the upload's
 * extension against MimeType, generate a GUID file name and write the bytes under Users/Profile or
 * Users/Cover relative to the working directory. They return the generated name, which
 * FilesController's GetProfilePicture and GetCoverPicture later read from those same folders.
 */
using Quanovan.Classes.Profile;
using Quanovan.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Quanovan.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ProfileController : ControllerBase
    {
        private readonly ChatbotContext db;

        public ProfileController(ChatbotContext context)
        {
            db = context;
        }

        [HttpGet("[action]")]
        [Authorize]
        public async Task<IActionResult> GetProfile([FromQuery] string Username)
        {
            LoadProfile Profile = new LoadProfile(); 
            // Returns 404 when no user has exactly this username.
            var Validation = await db.T_Users.Where(u => u.Username == Username).FirstOrDefaultAsync();
            if (Validation == null)
            {
                return NotFound();
            }
            // Display_Name is exposed as Name; Picture is the stored file name, not the image
            // bytes.
            Profile.Name = Validation.Display_Name;
            Profile.Picture = Validation.Picture;
            Profile.Username = Validation.Username;
            return Ok(Profile);
        }

        [HttpPut("[action]")]
        [Authorize]
        public async Task<IActionResult> Picture([FromBody] Picture Body)
        {
            try
            {
                // A fresh GUID names the file, so uploads never overwrite each other and only the
                // client's extension is kept.
                string Id = Guid.NewGuid().ToString(); 
                string ext = Path.GetExtension(Body.FileName); 
                // Only the extension is checked, not the bytes: "avatar.PNG" gives ".PNG", which
                // matches image/png case-insensitively. A name with no extension gives "Unknown"
                // and is rejected.
                if (!MimeType.GetMimeType(ext).StartsWith("image/"))
                {
                    return BadRequest("El archivo no es una imagen");
                }
                string Route = "Users/Profile";
                if (!Directory.Exists(Route))
                {
                    Directory.CreateDirectory(Route);
                }
                string path = Path.Combine(Route, Id + ext);
                // A null Content makes WriteAllBytesAsync throw, which the catch reports as 500
                // with the exception message.
                await System.IO.File.WriteAllBytesAsync(path, Body.Content);
                // Nothing here records the name on the user row, so the client must keep the
                // returned value, e.g. "<guid>.PNG".
                return Ok(Id+ext);
            }
            catch(Exception Ex)
            {
                return StatusCode(500, Ex.Message); 
            }
        }
         
        [HttpPut("[action]")]
        [Authorize]
        public async Task<IActionResult> Cover([FromBody] Picture Body)
        {
            try
            {
                string Id = Guid.NewGuid().ToString();
                string ext = Path.GetExtension(Body.FileName);
                if (!MimeType.GetMimeType(ext).StartsWith("image/"))
                {
                    return BadRequest("El archivo no es una imagen");
                }
                // Same flow as Picture, but into the folder that GetCoverPicture reads from.
                string Route = "Users/Cover";
                if (!Directory.Exists(Route))
                {
                    Directory.CreateDirectory(Route);
                }
                string path = Path.Combine(Route, Id + ext);
                await System.IO.File.WriteAllBytesAsync(path, Body.Content);
                return Ok(Id + ext);
            }
            catch (Exception Ex)
            {
                return StatusCode(500, Ex.Message);
            }
        }



    }
}
