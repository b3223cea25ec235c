using Microsoft.AspNetCore.Mvc;
using System.IO;

namespace Quanovan.Controllers
{
    /// <summary>
    /// Serves stored files by name. Path.GetFileName keeps only the last segment of the request, so
    /// "a/b/c.pdf" reads Files/c.pdf. Every folder is relative to the process working directory.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class FilesController : ControllerBase
    {
        [HttpGet("[action]")]
        public IActionResult GetFile(string fileName)
        {
            string filePath = Path.Combine("Files", Path.GetFileName(fileName));

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            // Used only for the download name. For "x/y.txt", info.Name is "y.txt", which matches
            // the file actually read.
            FileInfo info = new FileInfo(fileName);
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, "application/octet-stream", info.Name);
        }

        [HttpGet("[action]")]
        public IActionResult GetPicture(string imageName)
        {
            // The MIME type comes from the extension alone. An unmapped extension yields the
            // literal "Unknown", which is passed on as the content type.
            string filePath = Path.Combine("Files", Path.GetFileName(imageName));
            // Obtener el MIME Type del archivo
            string mimeType = MimeType.GetMimeType(filePath);
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            // The whole file is loaded into memory before it is sent.
            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, mimeType);
        }
        /// <summary>
        /// Same lookup as GetPicture. The extension does not have to be pdf; any file in Files is
        /// served with its mapped type.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetPdf(string fileName)
        {
            string filePath = Path.Combine("Files", Path.GetFileName(fileName));
            // Obtener el MIME Type del archivo
            string mimeType = MimeType.GetMimeType(filePath);
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, mimeType);
        }

        /// <summary>
        /// Same lookup as GetPicture. The audio type is not enforced.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetAudio(string fileName)
        {
            string filePath = Path.Combine("Files", Path.GetFileName(fileName));
            // Obtener el MIME Type del archivo
            string mimeType = MimeType.GetMimeType(filePath);
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, mimeType);
        }

        /// <summary>
        /// Same lookup as GetPicture. The video type is not enforced, and large files are read
        /// fully into memory.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetVideo(string fileName)
        {
            string filePath = Path.Combine("Files", Path.GetFileName(fileName));

            // Obtener el tipo MIME del archivo
            string mimeType = MimeType.GetMimeType(filePath);

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devolver el archivo con el tipo MIME correcto
            return File(fileBytes, mimeType);
        }

        /// <summary>
        /// Reads the folder that ProfileController.Picture writes to. The file is sent as
        /// octet-stream with no download name.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetProfilePicture(string imageName)
        {
            string filePath = Path.Combine("Users", "Profile", Path.GetFileName(imageName));

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, "application/octet-stream");
        }
        /// <summary>
        /// Reads the folder that ProfileController.Cover writes to, using the same rules as
        /// GetProfilePicture.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetCoverPicture(string imageName)
        {
            string filePath = Path.Combine("Users", "Cover", Path.GetFileName(imageName));

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, "application/octet-stream");
        }

        /// <summary>
        /// Reads Chats/Profile, using the same name rules as the user pictures.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetChatProfilePicture(string imageName)
        {
            string filePath = Path.Combine("Chats", "Profile", Path.GetFileName(imageName));

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, "application/octet-stream");
        }
        /// <summary>
        /// Reads Chats/Cover, using the same name rules as the user pictures.
        /// </summary>
        [HttpGet("[action]")]
        public IActionResult GetChatCoverPicture(string imageName)
        {
            string filePath = Path.Combine("Chats", "Cover", Path.GetFileName(imageName));

            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

            // Devuelve el archivo como un flujo de bytes (binario)
            return File(fileBytes, "application/octet-stream");
        }
    }
}
