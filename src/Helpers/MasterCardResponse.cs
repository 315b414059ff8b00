/*
 * Carries the outcome of a gateway call, together with the request and response parameters behind
 * it, and renders them all as text.
 */
using System.Collections.Specialized;
using System.Text;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers
{
    public class MasterCardResponse
    {
        /// <summary>
        /// Both collections start empty, so ToString prints each parameter header even when nothing
        /// was added.
        /// </summary>
        public MasterCardResponse()
        {
            RequestValueCollection = new NameValueCollection();
            ResponseValueCollection = new NameValueCollection();
        }

        public string SessionId { get; set; }

        public string SuccessIndicator { get; set; }

        public string OrderId { get; set; }

        public string OrderAmount { get; set; }

        public string ErrorMessage { get; set; }    

        public string ErrorDescription { get; set; }    

        /// <summary>
        /// Returns true only when ErrorDescription has non-whitespace text; ErrorMessage plays no
        /// part in the result.
        /// </summary>
        public bool HasErrorMessage()
        {
            if (!string.IsNullOrWhiteSpace(ErrorDescription))
                return true;

            return false;
        }

        public string UrlEndpoint { get; set; }

        public NameValueCollection RequestValueCollection { get; set; }

        public NameValueCollection ResponseValueCollection { get; set; }

        /// <summary>
        /// Writes one line per item and appends separator to the end of each line, so with "|" the
        /// first line reads "RequestUrl: x|". Enumerating a NameValueCollection yields its keys,
        /// and its indexer joins all values of a key with commas, so Add("a","1") followed by
        /// Add("a","2") prints as "a - 1,2".
        /// </summary>
        public string ToString(string separator = "")
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"RequestUrl: {UrlEndpoint}{separator}");

            if (!string.IsNullOrWhiteSpace(ErrorDescription))
                sb.AppendLine($"ErrorDescription: {ErrorDescription}{separator}");

            if (this.RequestValueCollection != null)
            {
                sb.AppendLine("RequestParams :" + separator);
                foreach (var key in this.RequestValueCollection)
                {
                    var value = RequestValueCollection[key.ToString()]!;
                    sb.AppendLine($"\t {key} - {value}{separator}");
                }
            }

            if (this.ResponseValueCollection != null)
            {
                sb.AppendLine("ResponseParams :" + separator);
                foreach (var key in this.ResponseValueCollection)
                {
                    var value = ResponseValueCollection[key.ToString()]!;
                    sb.AppendLine($"\t {key} - {value}{separator}");
                }
            }

            return sb.ToString();
        }
    }
}
