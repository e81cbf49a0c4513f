using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Sends an HttpResponseMessage built by the controllers: its status, headers, content headers
    /// and body.
    /// </summary>
    internal class HttpResponseMessageResult : IActionResult
    {
        private readonly HttpResponseMessage message;

        internal HttpResponseMessageResult(HttpResponseMessage message)
        {
            this.message = message;
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            response.StatusCode = (int)message.StatusCode;
            foreach (var header in message.Headers)
                response.Headers[header.Key] = header.Value.ToArray();
            if (message.Content == null)
                return;
            foreach (var header in message.Content.Headers)
                response.Headers[header.Key] = header.Value.ToArray();
            await message.Content.CopyToAsync(response.Body);
        }
    }
}
