/*
 * Gives an HttpContext an in-memory response body and posts a RemotePostForm with two fields
 * through it. The test compares the exact HTML written: a form that submits itself on load, with
 * each value HTML-encoded in a hidden input. It also checks the response content type and that the
 * web helper is flagged as having done a post.
 */
using System.Text;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Xunit;

namespace MasterCardHostedCheckout.Tests;

/// <summary>The remote post form</summary>
public class RemotePostFormTests
{
    [Fact]
    public async Task PostWritesAnAutoSubmittingFormOfEncodedHiddenInputs()
    {
        var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
        var body = new MemoryStream();
        accessor.HttpContext.Response.Body = body;
        var webHelper = new WebHelper(accessor);
        var form = new RemotePostForm(accessor, webHelper) { Url = "https://gateway.test/pay" };
        form.Add("amount", "10.00");
        // The ampersand, quotes and angle brackets show that the value is encoded inside the
        // attribute.
        form.Add("name", "Tom & \"Jerry\" <x>");

        await form.PostAsync();

        var html = Encoding.UTF8.GetString(body.ToArray());
        Assert.Equal("<html><head></head><body onload=\"document.MasterCardHostedCheckout.submit()\"><form id=\"mastercard_hosted_checkout\" name=\"MasterCardHostedCheckout\" method=\"POST\" action=\"https://gateway.test/pay\">"
            + "<input name=\"amount\" type=\"hidden\" value=\"10.00\"/><input name=\"name\" type=\"hidden\" value=\"Tom &amp; &quot;Jerry&quot; &lt;x&gt;\"/></form></body></html>", html);
        Assert.Equal("text/html", accessor.HttpContext.Response.ContentType);
        Assert.True(webHelper.IsPostBeingDone);
    }
}
