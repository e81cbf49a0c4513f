/*
 * Sets up the ASP.NET Core host to serve controller endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace WelroVo.DicomWeb
{
    public class Startup
    {
        // services Method

        public static void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddControllersAsServices();
        }
        /// <summary>
        /// CORS and authentication sit between UseRouting and UseEndpoints so they see the matched
        /// endpoint.
        /// </summary>
        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseCors();
            app.UseAuthentication();
            app.UseEndpoints(e => e.MapControllers());
        }
    }
}
