/*
 * Wraps a Web API action so its request is logged and any exception it throws becomes a JSON 500
 * reply. Each call is tagged with a linkId request header, which reuses the caller's value if one
 * was sent, so the verbose and error log entries for one call share an id. The request body is
 * captured before the action runs. On success the action's response is returned after a verbose
 * log. On failure the error is logged with the request headers and a VMResult body is returned
 * instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Linq;
using Cyrera.Core;
using Newtonsoft.Json;
using System.Text;

namespace Cyrera.ShopPay
{
    /// <summary>
    /// WebApi ActionFilter
    /// </summary>
    public class DorvavanActionFilter : IActionFilter
    {
        /// <summary>
        /// Returning false tells Web API that only one instance of this filter applies to an
        /// action.
        /// </summary>
        public bool AllowMultiple { get { return false; } }

        public async Task<HttpResponseMessage> ExecuteActionFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            // A Guid formatted without dashes gives a 32-character hex id.
            string linkId =Guid.NewGuid().ToString().Replace("-", "");
            // When the header is already present, its first value replaces the new Guid, so the id
            // chosen upstream is kept.
            if (!actionContext.Request.Headers.Contains("linkId"))
                actionContext.Request.Headers.Add("linkId", linkId);
            else
                linkId = actionContext.Request.Headers.GetValues("linkId").FirstOrDefault();

            var requestData = await actionContext.Request.Content.ReadAsStringAsync();
            // When the raw body reads as blank, the bound argument named request is serialized so
            // the log still holds a payload.
            if(string.IsNullOrWhiteSpace(requestData) && actionContext.ActionArguments.ContainsKey("request"))
                requestData = JsonConvert.SerializeObject(actionContext.ActionArguments["request"]);

            try
            {
                var response = await continuation();
                DorvavanLogger.LogVerbose("apiActionFilter", linkId, new
                {
                    requestData,
                    uri = actionContext.Request.RequestUri.AbsoluteUri,
                    method = actionContext.Request.Method.Method
                });

                return response;
            }
            catch (Exception ex)
            {
                DorvavanLogger.LogError("apiActionFilter", linkId, new
                {
                    requestData,
                    method = actionContext.Request.Method,
                    uri = actionContext.Request.RequestUri.AbsoluteUri,
                    headers = actionContext.Request.Headers
                }, ex);

                // resultCode mirrors the HTTP status code returned with it.
                var result = new VMResult { result = false, resultCode = 500, message = "stda系统内部出错" };
                return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json")
                };
            }
        }
    }
}
