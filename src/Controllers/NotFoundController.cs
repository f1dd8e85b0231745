/*
 * Answers every request routed here with the shared NotFound view.
 */
using Microsoft.AspNetCore.Mvc;

namespace PhotoUploader.Controllers
{
    public class NotFoundController: Controller
    {
        public IActionResult Index() => View("NotFound");
    }
}
