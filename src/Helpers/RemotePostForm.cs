/*
 * Builds an HTML form of hidden fields that posts the collected parameters to a gateway URL, and
 * can write that form into the current response as a page that submits itself on load. Callers set
 * the properties and call Add, then call PostAsync, or call CreateForm to get the markup alone.
 * SaveDebug lists the same URL and parameters as text. All three read one shared parameter
 * collection, so anything added beforehand is included.
 */
using Nop.Core;
using Nop.Core.Infrastructure;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers
{
    public class RemotePostForm
    {
        #region Fields

        private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

        private readonly IWebHelper _webHelper;

        private readonly NameValueCollection _postParams;

        #endregion

        #region Ctor

        /// <summary>
        /// Resolves the context accessor and the web helper from the engine container and passes
        /// them to the main constructor.
        /// </summary>
        public RemotePostForm() : this(EngineContext.Current.Resolve<Microsoft.AspNetCore.Http.IHttpContextAccessor>(),
            EngineContext.Current.Resolve<IWebHelper>())
        {
        }

        public RemotePostForm(Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor, IWebHelper webHelper)
        {
            // Defaults: POST to a fixed gateway URL, a form name that the onload submit script
            // uses, and one input for each value.
            _postParams = new NameValueCollection();
            Url = "https://www.bs.mastercard.gr/vpcdps";
            Method = "POST";
            FormName = "MasterCardHostedCheckout";
            IdForm = "mastercard_hosted_checkout";
            NewInputForEachValue = true;

            _httpContextAccessor = httpContextAccessor;
            _webHelper = webHelper;
        }

        #endregion

        #region Properties

        public string Url { get; set; }

        public string Method { get; set; }

        public string FormName { get; set; }

        public string IdForm { get; set; }

        public string AcceptCharset { get; set; }

        public bool NewInputForEachValue { get; set; }

        public NameValueCollection Params
        {
            get { return _postParams; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Values added under a name that is already present are kept alongside the earlier ones,
        /// so repeating a name stores several values.
        /// </summary>
        public void Add(string name, string value)
        {
            _postParams.Add(name, value);
        }

        public string CreateForm()
        {
            var strForm = new StringBuilder();

            if (!string.IsNullOrEmpty(AcceptCharset))
            {
                strForm.Append("<form id=\"" + IdForm + "\" name=\"" + FormName + "\" method=\"" + Method +
                               "\" action=\"" + Url + "\" accept-charset=\"" + AcceptCharset + "\">");
            }
            else
            {
                strForm.Append("<form id=\"" + IdForm + "\" name=\"" + FormName + "\" method=\"" + Method +
                               "\" action=\"" + Url + "\">");
            }

            // After Add("a","1") and Add("a","2"), this branch writes two inputs named a, with
            // values 1 and 2. The other branch writes a single input with the value "1,2" from the
            // comma-joining indexer.
            if (NewInputForEachValue)
            {
                foreach (string key in _postParams.Keys)
                {
                    var values = _postParams.GetValues(key);
                    if (values != null)
                    {
                        foreach (var value in values)
                        {
                            // Names and values are HTML-encoded, so quotes or angle brackets in
                            // them stay inside the attribute.
                            strForm.Append("<input name=\"" + WebUtility.HtmlEncode(key) + "\" type=\"hidden\" value=\"" + WebUtility.HtmlEncode(value) + "\"/>");
                        }
                    }
                }
            }
            else
            {
                for (var i = 0; i < _postParams.Keys.Count; i++)
                {
                    strForm.Append("<input name=\"" + WebUtility.HtmlEncode(_postParams.Keys[i]) + "\" type=\"hidden\" value=\"" + WebUtility.HtmlEncode(_postParams[_postParams.Keys[i]]) + "\"/>");
                }
            }

            strForm.Append("</form>");

            return strForm.ToString();
        }

        /// <summary>
        /// Post the form
        /// </summary>
        public async Task PostAsync()
        {
            var strForm = new StringBuilder();
            strForm.Append("<html>");
            strForm.Append("<head>");
            strForm.Append("</head>");
            // The onload handler calls submit on document.<FormName>, so FormName must match the
            // form's name attribute for the automatic post to run.
            strForm.Append("<body onload=\"document." + FormName + ".submit()\">");
            strForm.Append(CreateForm());
            strForm.Append("</body></html>");

            var response = _httpContextAccessor.HttpContext!.Response;
            // Clearing first drops anything already buffered, so the page makes up the whole
            // response. ContentLength comes from the UTF-8 byte count, not the character count.
            response.Clear();
            var data = Encoding.UTF8.GetBytes(strForm.ToString());
            response.ContentType = "text/html";
            response.ContentLength = data.Length;
            await response.Body.WriteAsync(data, 0, data.Length);

            // Flags the web helper that this request has written a post page.
            _webHelper.IsPostBeingDone = true;
        }

       /// <summary>
       /// Print Debug Data
       /// </summary>
        public string SaveDebug()
        {
            // All values of a repeated key appear on one line, joined by commas.
            StringBuilder strReturn = new StringBuilder();
            strReturn.AppendLine($"URL: {Url}");
            var coll = Params;
            var keys = coll.Keys;

            for (int i = 0; i < keys.Count; i++)
            {
                strReturn.AppendLine($"{keys[i]}: {coll[keys[i]]}");
            }

            return strReturn.ToString();
        }

        #endregion
    }
}
