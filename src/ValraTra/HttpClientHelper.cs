/*
 * Sends HTTP requests, each on its own short-lived HttpClient, in blocking and awaitable forms,
 * with string bodies or models serialized to JSON by Newtonsoft. An optional callback receives the
 * client before the request, so callers can add headers such as the shop client id. Any exception
 * becomes a synthesized 500 response instead of propagating, so callers only inspect the status
 * code. CheckMessage and CheckMessageAsync then turn a response into a VMResult envelope, and
 * DownloadFile and GetWanIp build on the same pattern.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;

namespace ValraTra
{
    public class HttpClientHelper
    {
        /// <summary>
        /// Blocks on the async call with Result. By default GetAsync buffers the response body
        /// before it completes, so the content can still be read after the client is disposed.
        /// </summary>
        public static System.Net.Http.HttpResponseMessage Get(string url,Action<HttpClient> action=null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    // The callback runs before any request, so headers it adds to
                    // DefaultRequestHeaders apply to the request; it affects only this one client.
                    if (action != null)
                        action(httpClient);
                    return httpClient.GetAsync(url).Result;
                }
                
            }
            catch
            {
                // Covers network errors, timeouts and the AggregateException thrown by Result
                // alike, so a 500 here does not mean the server answered.
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Awaited inside the using block, so the client stays alive until the response arrives.
        /// </summary>
        public async static Task<System.Net.Http.HttpResponseMessage> GetAsync(string url, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    return await httpClient.GetAsync(url);
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Sends data as-is with a UTF-8 application/json content type; nothing checks that it is
        /// JSON.
        /// </summary>
        public static System.Net.Http.HttpResponseMessage Post(string url,string data, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpContent content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    return httpClient.PostAsync(url, content).Result;
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Async form of Post; the body is the raw data string.
        /// </summary>
        public async  static Task<System.Net.Http.HttpResponseMessage> PostAsync(string url, string data, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpContent content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    return await httpClient.PostAsync(url, content);
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Serializes model with Newtonsoft defaults; a null model is sent as the JSON text null.
        /// </summary>
        public static System.Net.Http.HttpResponseMessage Post<T>(string url,T model, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpContent content = new StringContent(JsonConvert.SerializeObject(model), System.Text.Encoding.UTF8, "application/json");
                    return httpClient.PostAsync(url, content).Result;
                }
            }
            catch (Exception ex)
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Async form of Post&lt;T&gt;, with the same serialization and the same 500 on any
        /// failure.
        /// </summary>
        public async  static Task<System.Net.Http.HttpResponseMessage> PostAsync<T>(string url,T model, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpContent content = new StringContent(JsonConvert.SerializeObject(model), System.Text.Encoding.UTF8, "application/json");
                    return await httpClient.PostAsync(url, content);
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Works with any method. A body is attached only when data has non-whitespace text, so a
        /// GET or DELETE can pass null.
        /// </summary>
        public static System.Net.Http.HttpResponseMessage Send(string url, System.Net.Http.HttpMethod method, string data, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpRequestMessage requestMessage = new HttpRequestMessage(method, url);
                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        requestMessage.Content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    }
                    return httpClient.SendAsync(requestMessage).Result;
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Same body rule as Send; awaiting keeps the client alive until the response returns.
        /// </summary>
        public async static Task<System.Net.Http.HttpResponseMessage> SendAsync(string url, System.Net.Http.HttpMethod method, string data, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpRequestMessage requestMessage = new HttpRequestMessage(method, url);
                    if (!string.IsNullOrWhiteSpace(data))
                    {
                        requestMessage.Content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    }
                    return await httpClient.SendAsync(requestMessage);
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Attaches a body only for a non-null model. A value-type model is never null, so it is
        /// always sent.
        /// </summary>
        public static System.Net.Http.HttpResponseMessage Send<T>(string url, System.Net.Http.HttpMethod method, T model, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpRequestMessage requestMessage = new HttpRequestMessage(method, url);
                    if (model!=null)
                    {
                        requestMessage.Content = new StringContent(JsonConvert.SerializeObject(model), System.Text.Encoding.UTF8, "application/json");
                    }
                    return httpClient.SendAsync(requestMessage).Result;
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        public async static Task<System.Net.Http.HttpResponseMessage> SendAsync<T>(string url, System.Net.Http.HttpMethod method, T model, Action<HttpClient> action = null)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    if (action != null)
                        action(httpClient);
                    HttpRequestMessage requestMessage = new HttpRequestMessage(method, url);
                    if (model != null)
                    {
                        requestMessage.Content = new StringContent(JsonConvert.SerializeObject(model), System.Text.Encoding.UTF8, "application/json");
                    }
                    return await httpClient.SendAsync(requestMessage);
                }
            }
            catch
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

        }
        /// <summary>
        /// Returns true only when the server answers 200 and the body is copied; any other status
        /// or any exception returns false. The save file is created or truncated only after a 200
        /// arrives.
        /// </summary>
        public static bool DownloadFile(string url,string save, Action<HttpClient> action = null)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    if (action != null)
                        action(httpClient);
                    HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                    // Blocks until headers and body are received, since SendAsync buffers the
                    // content by default before returning.
                    var response = httpClient.SendAsync(requestMessage).Result;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var fileStream = File.Open(save, FileMode.Create))
                        {
                            using (var stream = response.Content.ReadAsStreamAsync().Result)
                            {
                                // Waits for the copy to finish before the streams are disposed.
                                stream.CopyToAsync(fileStream).Wait();
                            }
                        }
                    }
                    else
                        return false;
                }
                catch
                {
                    // Also reached when the save path cannot be opened or the copy itself fails.
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 平台看到的本机外网地址
        /// </summary>
        public static string GetWanIp()
        {
            // PlatformUrl is joined without a separator, so it must end with a slash. A failed
            // request shows up as the 500 from Get and yields null.
            var response = Get(CyreraOption.PlatformUrl + "shopauth/wanip");
            if (response.StatusCode != HttpStatusCode.OK)
                return null;
            // Trimmed so that whitespace or line breaks around the body do not reach callers.
            return response.Content.ReadAsStringAsync().Result.Trim();
        }
        /// <summary>
        /// Any non-200 status, including the synthesized 500, yields result false with resultCode
        /// 0, default data and a fixed platform error message. A 200 body is deserialized as the
        /// envelope, and malformed JSON throws.
        /// </summary>
        public async static Task<VMResult<T>> CheckMessageAsync<T>(System.Net.Http.HttpResponseMessage httpMessage)
        {
            if (httpMessage.StatusCode != HttpStatusCode.OK)
                return new VMResult<T>() { result = false, message = "请求平台接口异常" };
            var pData = await httpMessage.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<VMResult<T>>(pData);
        }
        /// <summary>
        /// Blocking counterpart of CheckMessageAsync, with the same non-200 and deserialization
        /// rules.
        /// </summary>
        public static VMResult<T> CheckMessage<T>(System.Net.Http.HttpResponseMessage httpMessage)
        {
            if (httpMessage.StatusCode != HttpStatusCode.OK)
                return new VMResult<T>() { result = false, message = "请求平台接口异常" };
            var pData =  httpMessage.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<VMResult<T>>(pData);
        }
    }
}
