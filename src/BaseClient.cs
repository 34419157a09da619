/*
 * Gives subclasses protected GET and POST helpers over an IHttpClient chosen in the constructor,
 * plus URL building from a host configured per ApiModule. The constructor reads configuration once
 * to pick the client and the timeout for its assembly. Every helper then builds a HeaderParameter
 * through GetHttpHeader and ExecHeader, which merge caller headers, a RALVAVEXBaseClient marker
 * and the incoming request's Authorization, before calling the client. Typed helpers return the
 * deserialized Body and untyped ones return the whole response. A null result throws, and each
 * failure is logged with the request URL, the current URL and the payload, then rethrown.
 */
using RALVAVEX.Interceptor.Client.Extensions;
using RALVAVEX.Interceptor.Client.Model;
using RALVAVEX.Net.Http;
using RALVAVEX.Net.Http.Extensions;
using RALVAVEX.Infrastructure.Enum;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace RALVAVEX.Root.Http.Base
{
    /// <summary>
    /// The helpers are protected, so only subclasses can reach them; each instance resolves its own
    /// client, timeout and logger when it is constructed.
    /// </summary>
    public class BaseClient
    {
        /// <summary>
        /// 供请求使用
        /// </summary>
        private IHttpClient _httpClient;
        /// <summary>
        /// Each instance has its own logger tagged with the assembly name, and its own HTTP client.
        /// </summary>
        private ILogger _logger;
        /// <summary>
        /// Starts at 60 and is replaced only by a positive configured value in the constructor. The
        /// typed helpers that take no timeout pass this field. The untyped HttpGetAsync, HttpPost
        /// and HttpPostAsync default their own timeout parameter to 60 instead and do not read it.
        /// The field is public and writable, so a change after construction affects later calls.
        /// </summary>
        public int DEFAULT_TIMEOUT = 60;

        /// <summary>
        /// Each construction chooses the HTTP client for its own assembly's name and version.
        /// </summary>
        public BaseClient(Assembly asm)
        {
            try
            {
                SdkVersionModel versionModel = asm.GetNameAndVersion();
                // bool.TryParse leaves the flag false when the value is null, missing or not a
                // boolean word. The default is therefore the client built from this assembly's
                // name and version; only a parsed "true", in any casing, selects
                // RALVAVEXHttp.Default.
                bool.TryParse(RALVAVEXSdkExtensions.GetApolloConfigFromNS("AppSettings", "RALVAVEXHttpEnabledDefault", null), out bool httpEnabledDefault);
                if (httpEnabledDefault)
                    _httpClient = RALVAVEXHttp.Default;
                else
                    _httpClient = RALVAVEXHttp.CreateAliyunLogClient(new SdkVersion { Name = versionModel.Name, Version = versionModel.Version });

                // The key is built from the name that GetNameAndVersion returns, so a name Foo.Api
                // reads BaseClient:TimeOut:Foo.Api. A value of "30" sets DEFAULT_TIMEOUT to 30,
                // while "0", "-5" or "abc" parse to a value that is not positive, or fail to
                // parse, and leave 60.
                string timeout = RALVAVEXSdkExtensions.GetApolloConfigFromNS("application", $"BaseClient:TimeOut:{versionModel.Name}", null);
                if(!string.IsNullOrEmpty(timeout))
                {
                    int.TryParse(timeout, out int to);
                    if(to >0)
                    {
                        this.DEFAULT_TIMEOUT = to;
                    }
                }
                // Tagging the logger with the assembly's full name keeps log entries from
                // different client assemblies apart.
                _logger = Log.Logger.ForContext<BaseClient>().ForContext("AssemblyName", asm.FullName);
            }
            catch (Exception ex)
            {
                // A failure in any step above leaves the constructor, so no instance is produced.
                throw ex;
            }
        }

        /// <summary>
        /// A result code of 0 counts as success and any other code as failure; a null model throws
        /// NullReferenceException instead of returning false.
        /// </summary>
        protected bool IsSuccess<T>(ApiResultModel<T> m)
        {
            return m.Code == 0;
        }

        protected string GetFullUrl(string actionName, string controllerName, ApiModule apiModule)
        {
            // The host is looked up in the ApiHost namespace under the enum member's name followed
            // by ApiHostUrl, so a member named Order reads OrderApiHostUrl.
            string baseUrl = RALVAVEXSdkExtensions.GetApolloConfigFromNS("ApiHost", $"{apiModule.ToString()}ApiHostUrl", string.Empty);
            if (baseUrl.EndsWith("/api/"))
            {
                // LastIndexOf finds the trailing "/api/", so a host containing it earlier keeps
                // that earlier part.
                int position = baseUrl.LastIndexOf("/api/");
                baseUrl = baseUrl.Substring(0, position + 4);
            }

            string controllerAction = $"{controllerName}/{actionName}";
            return baseUrl + "/" + controllerAction;
        }

        /// <summary>
        /// Changes the given header in place. A custom header is added only when its key is not
        /// already present, so an existing key keeps its value and is not replaced; a null
        /// customHeaders adds nothing.
        /// </summary>
        private static void ExecHeader(HeaderParameter header, Dictionary<string, string> customHeaders = null)
        {
            if (customHeaders != null)
            {
                foreach (var item in customHeaders)
                {
                    if (!header.Headers.ContainsKey(item.Key))
                        header.Headers.Add(item.Key, item.Value);
                }
            }
            // Runs after the custom headers, so a caller that supplies its own RALVAVEXBaseClient
            // value keeps it and this default of "1" is skipped.
            if (!header.Headers.ContainsKey("RALVAVEXBaseClient"))
            {
                header.Headers.Add("RALVAVEXBaseClient", "1");
            }

            // The accessor reads the ambient request context, which is null when no ASP.NET Core
            // request is in progress, as in background work; the checks below then skip
            // forwarding.
            var httpContext = new Microsoft.AspNetCore.Http.HttpContextAccessor().HttpContext;
            // The incoming Authorization is copied only when the outgoing header has neither
            // spelling, so a token set by the caller takes precedence over the user's.
            if (!header.Headers.ContainsKey("Authorization") &&
                !header.Headers.ContainsKey("authorization") &&
                httpContext != null &&
               httpContext.Request != null &&
               httpContext.Request.Headers != null &&
               httpContext.Request.Headers.ContainsKey("Authorization"))
            {
                header.Headers.Add("Authorization", httpContext.Request.Headers["Authorization"]);
            }
        }

        /// <summary>
        /// Both GetHttpHeader overloads build a header for the content type and run ExecHeader; the
        /// type of the second argument decides which overload is used.
        /// </summary>
        private static HeaderParameter GetHttpHeader<D>(D body, HttpContentType contentType = HttpContentType.ApplicationJson, Dictionary<string, string> customHeaders = null)
        {
            HeaderParameter headerParameter = new HeaderParameter(contentType);
            ExecHeader(headerParameter, customHeaders);
            return headerParameter;
        }

        private static HeaderParameter GetHttpHeader(Dictionary<string, object> reqParam, HttpContentType contentType = HttpContentType.ApplicationJson, Dictionary<string, string> customHeaders = null)
        {
            HeaderParameter headerParameter = new HeaderParameter(contentType);
            ExecHeader(headerParameter, customHeaders);
            return headerParameter;
        }

        #region post

        /// <summary>
        /// 泛型Post异步调用
        /// </summary>
        /// <typeparam name="D">参数类型</typeparam>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<T> HttpPostAsync<D, T>(string url, D body, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null) where D : class where T : class
        {
            // Posts form content unless told otherwise. The header is built fresh on each call, so
            // any forwarded Authorization comes from the request that is active at call time.
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                // Uses DEFAULT_TIMEOUT as it stands at call time.
                var res = await _httpClient.PostAsync<D, T>(url, body, header, DEFAULT_TIMEOUT)
                    .ConfigureAwait(false);

                // A null response or null Body throws here, and that exception is caught below,
                // logged and rethrown like a transport error, so this method never returns null.
                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                // Logs the target URL, the result of GetCurrentUrl and the payload with
                // destructuring on, so object fields appear as structured properties. The typed
                // async POST helpers log at Error, and every other helper logs at Fatal.
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Error(ex, "BaseClient HttpPostAsync发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Post调用
        /// </summary>
        /// <typeparam name="D">参数类型</typeparam>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected T HttpPost<D, T>(string url, D body, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null) where D : class where T : class
        {
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                // The synchronous form of the same flow; it blocks the calling thread until the
                // client returns.
                var res = _httpClient.Post<D, T>(url, body, header, DEFAULT_TIMEOUT);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Fatal(ex, "BaseClient在HttpPost发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Post异步调用
        /// </summary>
        /// <typeparam name="D">参数类型</typeparam>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<T> HttpPostAsync<D, T>(string url, D body, int timeout, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null) where D : class where T : class
        {
            // Same as the first HttpPostAsync, except that the caller's timeout replaces
            // DEFAULT_TIMEOUT; an int as the third argument selects this overload.
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                var res = await _httpClient.PostAsync<D, T>(url, body, header, timeout)
                    .ConfigureAwait(false);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Error(ex, "BaseClient HttpPostAsync发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Post调用
        /// </summary>
        /// <typeparam name="D">参数类型</typeparam>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected T HttpPost<D, T>(string url, D body, int timeout, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null) where D : class where T : class
        {
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                // Uses the caller's timeout instead of DEFAULT_TIMEOUT.
                var res = _httpClient.Post<D, T>(url, body, header, timeout);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Fatal(ex, "BaseClient在HttpPost发生异常!" + ex.Message);
                throw ex;
            }
        }
        #endregion

        #region get
        /// <summary>
        /// 泛型Get调用
        /// </summary>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="reqParam"></param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected T HttpGet<T>(string url, Dictionary<string, object> reqParam = null, Dictionary<string, string> customHeaders = null) where T : class
        {
            try
            {
                // A GET always sends the ApplicationJson content type; reqParam goes to the client
                // unchanged and may be null.
                var header = GetHttpHeader(reqParam, HttpContentType.ApplicationJson, customHeaders);
                var res = _httpClient.Get<T>(url, reqParam, header, DEFAULT_TIMEOUT);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                // Request parameters are logged under the same Body property the POST helpers use.
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", reqParam, true)
                    .Fatal(ex, "BaseClient在Get发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Getc异步调用
        /// </summary>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="reqParam"></param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<T> HttpGetAsync<T>(string url, Dictionary<string, object> reqParam = null, Dictionary<string, string> customHeaders = null) where T : class
        {
            try
            {
                var header = GetHttpHeader(reqParam, HttpContentType.ApplicationJson, customHeaders);
                // The async form of HttpGet with DEFAULT_TIMEOUT; the same null checks apply.
                var res = await _httpClient.GetAsync<T>(url, reqParam, header, DEFAULT_TIMEOUT)
                    .ConfigureAwait(false);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", reqParam, true)
                    .Fatal(ex, "BaseClient HttpGetAsync发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Get调用
        /// </summary>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <param name="reqParam"></param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected T HttpGet<T>(string url, int timeout, Dictionary<string, object> reqParam = null, Dictionary<string, string> customHeaders = null) where T : class
        {
            try
            {
                var header = GetHttpHeader(reqParam, HttpContentType.ApplicationJson, customHeaders);
                // Uses the caller's timeout instead of DEFAULT_TIMEOUT.
                var res = _httpClient.Get<T>(url, reqParam, header, timeout);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", reqParam, true)
                    .Fatal(ex, "BaseClient在Get发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// 泛型Getc异步调用
        /// </summary>
        /// <typeparam name="T">返回结果类型</typeparam>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <param name="reqParam"></param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<T> HttpGetAsync<T>(string url, int timeout, Dictionary<string, object> reqParam = null, Dictionary<string, string> customHeaders = null) where T : class
        {
            try
            {
                var header = GetHttpHeader(reqParam, HttpContentType.ApplicationJson, customHeaders);
                // The async GET with the caller's timeout.
                var res = await _httpClient.GetAsync<T>(url, reqParam, header, timeout)
                    .ConfigureAwait(false);

                if (res == null || res.Body == null)
                    throw new Exception("请求:" + url + " 返回为null");

                return res.Body;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", reqParam, true)
                    .Fatal(ex, "BaseClient HttpGetAsync发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Get异步调用
        /// </summary>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <param name="reqParam"></param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<RALVAVEXHttpResponse> HttpGetAsync(string url, int timeout = 60, Dictionary<string, object> reqParam = null, Dictionary<string, string> customHeaders = null)
        {
            try
            {
                var header = GetHttpHeader(reqParam, HttpContentType.ApplicationJson, customHeaders);
                // Returns the whole response without deserializing it; its timeout defaults to 60,
                // whatever DEFAULT_TIMEOUT holds.
                var res = await _httpClient.GetAsync(url, reqParam, header, timeout)
                    .ConfigureAwait(false);

                // Success here means Content is not empty: an empty body throws and is logged,
                // whatever the status.
                if (res == null || string.IsNullOrEmpty(res?.Content))
                    throw new Exception("请求:" + url + " 返回为null");

                return res;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", reqParam, true)
                    .Fatal(ex, "BaseClient HttpGetAsync发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Post调用
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected RALVAVEXHttpResponse HttpPost(string url, Dictionary<string, object> body, int timeout = 60, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null)
        {
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                // The response is returned whole instead of being deserialized into a type, and
                // the empty-content check below decides failure.
                var res = _httpClient.Post<Dictionary<string, object>>(url, body, header, timeout);

                if (res == null || string.IsNullOrEmpty(res?.Content))
                    throw new Exception("请求:" + url + " 返回为null");

                return res;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Fatal(ex, "BaseClient在HttpPost发生异常!" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Post异步调用
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <param name="contentType">Header中content-type的值</param>
        /// <param name="customHeaders">需要增加或者替换header参数,没有传null</param>
        /// <returns></returns>
        protected async Task<RALVAVEXHttpResponse> HttpPostAsync(string url, Dictionary<string, object> body, int timeout = 60, HttpContentType contentType = HttpContentType.Form,
            Dictionary<string, string> customHeaders = null)
        {
            try
            {
                var header = GetHttpHeader(body, contentType, customHeaders);
                // The async form of the untyped HttpPost, with the same default of 60 and the same
                // empty-content rule.
                var res = await _httpClient.PostAsync<Dictionary<string, object>>(url, body, header, timeout);

                if (res == null || string.IsNullOrEmpty(res?.Content))
                    throw new Exception("请求:" + url + " 返回为null");

                return res;
            }
            catch (Exception ex)
            {
                this._logger.ForContext("RequestUrl", url)
                    .ForContext("CurrentUrl", RALVAVEXSdkExtensions.GetCurrentUrl())
                    .ForContext("Body", body, true)
                    .Fatal(ex, "BaseClient在HttpPost发生异常!" + ex.Message);
                throw ex;
            }
        }
        #endregion
    }
}
