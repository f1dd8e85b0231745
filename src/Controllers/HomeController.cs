/*
 * Serves the pages a visitor reaches by link: the upload page for the active session id, a
 * thank-you page for any other id, and the error page.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PhotoUploader.Models;
using System.Diagnostics;

namespace PhotoUploader.Controllers
{
    public class HomeController : Controller
    {
        public IActionResult Index() => View("NotFound");

        [Route("u/{id:int}")]
        public IActionResult Index(int id)
        {
            // Id is null while no session is running, so every id then leads to ThankYou.
            if (id == UploadViewModel.Id)
            {
                return View("../Upload/Index");
            }
            else
            {
                return View("./ThankYou");
            }
        }

        public IActionResult ThankYou()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // A 200 status means no error response is being produced, so the request is answered
            // as not found.
            if(Response.StatusCode == StatusCodes.Status200OK)
            {
                return View("NotFound");
            }
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }
    }
}
