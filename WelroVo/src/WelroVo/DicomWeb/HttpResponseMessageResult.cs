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
            // 204 No Content carries no content headers or body (HTTP/2 refuses them).
            if (message.Content == null || message.StatusCode == System.Net.HttpStatusCode.NoContent)
                return;
            foreach (var header in message.Content.Headers)
                response.Headers[header.Key] = header.Value.ToArray();
            await message.Content.CopyToAsync(response.Body);
        }
    }
}
