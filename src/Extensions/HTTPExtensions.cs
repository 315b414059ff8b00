/*
 * Builds a text dump of a request for debugging: the given action label, then each query key with
 * its values, then the whole body read as text.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions
{
    public static class HTTPExtensions
    {
        public static async Task<string> DebugHTTPRequestAsync(this HttpRequest request, string action)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(action);

            sb.AppendLine("Query");
            foreach (var item in request.Query)
            {
                sb.AppendLine($"{item.Key} - {item.Value}");
            }

            // Reading starts at the body stream's current position and runs to its end.
            using (StreamReader sr = new StreamReader(request.Body))
            {
                string body = await sr.ReadToEndAsync();
                sb.AppendLine($"Body {body}");
            }

            return sb.ToString();

        }
    }
}
