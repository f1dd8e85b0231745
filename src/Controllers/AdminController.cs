/*
 * Exposes local-only admin endpoints that drive the shared upload session and the host process.
 * Each action first checks that the caller connects from a loopback address. Other callers get the
 * NotFound view, so the endpoints look absent from outside. Start and Stop change the static
 * session in UploadViewModel, which the home and upload controllers read, while Shutdown asks the
 * host to end.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using PhotoUploader.Models;
using System.Net;
using System.Reflection;

namespace PhotoUploader.Controllers
{
    public class AdminController: Controller
    {
        /// <summary>
        /// Injected host lifetime, used only by Shutdown to end the process.
        /// </summary>
        private IHostApplicationLifetime applicationLifetime;

        public AdminController(IHostApplicationLifetime appLifetime)
        {
            applicationLifetime = appLifetime;
        }

        [Route("start/{id:int}")]
        public IActionResult Start(int id)
        {
            if (IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress))
            {
                // Opens a session for this id with a fresh key and both counters reset to zero.
                UploadViewModel.Start(id);
                return Content("Start");
            }
            return View("NotFound");
        }

        [Route("stop")]
        public IActionResult Stop()
        {
            if (IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress))
            {
                UploadViewModel.Stop();
                return Content("Stop");
            }
            return View("NotFound");
        }

        [Route("shutdown")]
        public IActionResult Shutdown()
        {
            if (IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress))
            {
                applicationLifetime.StopApplication();
                return Content("Shutdown");
            }
            return View("NotFound");
        }

        [Route("version")]
        public IActionResult Version()
        {
            if (IPAddress.IsLoopback(HttpContext.Connection.RemoteIpAddress))
            {
                return Content(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
            return View("NotFound");
        }
    }
}
