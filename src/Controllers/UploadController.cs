/*
 * Receives photo uploads for the active session and stores each one under the configured target
 * folder. A post must carry the session id and key set by the admin Start action, or it is
 * rejected as unauthorized. The file is first streamed to a temporary path named by a per-session
 * counter. It is then moved into a target subfolder with the same counter name, so equal file
 * names from different uploads do not overwrite each other. The response body is the running count
 * of files received in the session.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PhotoUploader.Models;
using System.IO;
using System.Threading.Tasks;

namespace PhotoUploader.Controllers
{
    // Route prefixed with a slash can not be overrided by the server settings.
    // Therefore use a Route without the slash to allow hosting on subfolders.
    [Route("upload")]
    [ApiController]
    public class UploadController : ControllerBase
    {
        /// <summary>
        /// 1024 * 1024 * 1024 bytes, that is 1 GiB, applied both to the multipart body and to the
        /// whole request.
        /// </summary>
        private const int MAX_IMAGE_SIZE = 1024 * 1024 * 1024;
        private readonly string targetFolder;
        private readonly string tempFolder;

        public UploadController(IConfiguration configuration)
        {
            // Both folder paths come from keys inside the ApplicationInsights configuration
            // section.
            targetFolder = configuration.GetSection("ApplicationInsights")["TargetFolder"];
            tempFolder = configuration.GetSection("ApplicationInsights")["TempFolder"];
        }

        [HttpGet]
        public string Get()
        {
            return "";
        }

        [HttpPost]
        [RequestFormLimits(MultipartBodyLengthLimit = MAX_IMAGE_SIZE)]
        [RequestSizeLimit(MAX_IMAGE_SIZE)]
        public async Task<IActionResult> Post(
            [FromForm] int id,
            [FromForm] string key,
            [FromForm] IFormFile file,
            [FromForm] long lastModified
            )
        {
            if (id == UploadViewModel.Id && key == UploadViewModel.Key)
            {
                if (file != null && file.FileName != null)
                {
                    // The next counter value, such as "0" for the first upload after Start, names
                    // both the temporary file and the final subfolder.
                    string folderName = UploadViewModel.GetFolderName();
                    string tempFilePath = Path.Combine(this.tempFolder, folderName);
                    Directory.CreateDirectory(tempFolder);

                    using (Stream inStream = file.OpenReadStream())
                    {
                        using (FileStream outStream = new FileStream(tempFilePath, FileMode.Create))
                        {
                            await inStream.CopyToAsync(outStream);
                        }
                    }
                    // lastModified is Unix time in milliseconds; zero or negative values leave the
                    // write time unchanged.
                    if (lastModified > 0)
                    {
                        System.IO.File.SetLastWriteTime(tempFilePath, System.DateTimeOffset.FromUnixTimeMilliseconds(lastModified).LocalDateTime);
                    }

                    string finalFolderPath = Path.Combine(this.targetFolder, folderName);
                    Directory.CreateDirectory(finalFolderPath);
                    string fileName = file.FileName;
                    // Chrome provides relative path, so trim folder info
                    if (fileName.Contains('\\'))
                    {
                        // For example photos\cat.jpg becomes cat.jpg.
                        fileName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
                    }
                    // Remove disallowed characters
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        fileName = fileName.Replace(c, '_');
                    }
                    // Prevent empty or hidden file names
                    if (fileName == "" || fileName.StartsWith("."))
                    {
                        fileName = "_" + fileName;
                    }
                    // The move overwrites any existing file of the same name in that subfolder.
                    System.IO.File.Move(tempFilePath, Path.Combine(finalFolderPath, fileName), true);

                    return Ok(UploadViewModel.IncrementUploadedFileNum());
                }
                else
                {
                    return BadRequest();
                }
            }
            else
            {
                return Unauthorized();
            }

        }
    }
}
