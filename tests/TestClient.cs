using Newtonsoft.Json;
using RALVAVEX.Infrastructure.Enum;
using RALVAVEX.Interceptor.Client.Model;
using RALVAVEX.Net.Http;
using RALVAVEX.Root.Http.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

// apollo.json, the token cache and Log.Logger are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches BaseClient's protected members.
    /// </summary>
    public class TestClient : BaseClient
    {
        /// <summary>
        /// The default is the test assembly itself, which is what makes the
        /// BaseClient:TimeOut:Tests key apply.
        /// </summary>
        public TestClient(Assembly asm = null) : base(asm ?? typeof(TestClient).Assembly) { }

        /// <summary>
        /// The whole file is overwritten. Any namespace left out of settings is gone, so the URL
        /// test's ApiHost-only write drops the SSO settings.
        /// </summary>
        public static void WriteApollo(object settings)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "apollo.json"), JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// The new modifier hides the protected base members behind public ones of the same
        /// signature. Calls still go to base.
        /// </summary>
        public new bool IsSuccess<T>(ApiResultModel<T> m) => base.IsSuccess(m);

        /// <summary>
        /// The module is fixed to Order, so tests pass only the action and controller.
        /// </summary>
        public string GetFullUrl(string actionName, string controllerName) => base.GetFullUrl(actionName, controllerName, ApiModule.Order);

        public new T HttpPost<D, T>(string url, D body, HttpContentType contentType, Dictionary<string, string> customHeaders = null) where D : class where T : class
            => base.HttpPost<D, T>(url, body, contentType, customHeaders);

        public Task<T> HttpPostAsync<D, T>(string url, D body, int timeout, HttpContentType contentType) where D : class where T : class
            => base.HttpPostAsync<D, T>(url, body, timeout, contentType);

        public new T HttpGet<T>(string url, Dictionary<string, object> reqParam, Dictionary<string, string> customHeaders = null) where T : class
            => base.HttpGet<T>(url, reqParam, customHeaders);

        public Task<T> HttpGetAsync<T>(string url, int timeout, Dictionary<string, object> reqParam) where T : class
            => base.HttpGetAsync<T>(url, timeout, reqParam);

        public Task<RALVAVEXHttpResponse> HttpGetAsync(string url, int timeout, Dictionary<string, object> reqParam) => base.HttpGetAsync(url, timeout, reqParam);

        public RALVAVEXHttpResponse HttpPost(string url, Dictionary<string, object> body) => base.HttpPost(url, body);

        /// <summary>
        /// The timeout is fixed at 60 seconds.
        /// </summary>
        public Task<RALVAVEXHttpResponse> HttpPostAsync(string url, Dictionary<string, object> body, HttpContentType contentType) => base.HttpPostAsync(url, body, 60, contentType);
    }

    /// <summary>
    /// What the stand-in server answers on /api/{controller}/{action}.
    /// </summary>
    public class Echo : ApiResultModel<object>
    {
        public string Method { get; set; }

        public string Query { get; set; }

        /// <summary>
        /// Every header the server received appears here, each value as one string. The tests look
        /// up names exactly as they were sent.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }

        public string Body { get; set; }
    }

    /// <summary>
    /// The tests expect OrderNo before Count in both the JSON and the form body.
    /// </summary>
    public class Order
    {
        public string OrderNo { get; set; }

        public int Count { get; set; }
    }
}
