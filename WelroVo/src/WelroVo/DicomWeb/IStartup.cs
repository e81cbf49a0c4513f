/*
 * Defines an ASP.NET Core startup contract with one service-registration method and one
 * pipeline-configuration method.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace WelroVo.DicomWeb
{
    public interface IStartup
    {
        void ConfigureServices(IServiceCollection services);

        void Configure(IApplicationBuilder app);
    }
}
