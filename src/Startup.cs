using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace PhotoUploader
{
    /// <summary>
    /// Registers MVC and maps the routes: the controllers' attribute routes, the conventional
    /// route, and the not-found page for every other path.
    /// </summary>
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
        }

        /// <summary>
        /// Unhandled errors are re-run as /Home/Error, which then sees the 500 status.
        /// </summary>
        public void Configure(IApplicationBuilder app)
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
                endpoints.MapFallbackToController("Index", "NotFound");
            });
        }
    }
}
