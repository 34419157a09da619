using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RALVAVEX.Net.Http;
using RALVAVEX.Root.Http.Base;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that call the SSO server and the module hosts, through the stand-in server started in-process.
    /// </summary>
    public class HttpTests : IAsyncLifetime
    {
        private WebApplication _server;
        private string _host;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system choose a free port. The test logs only warnings and above.
            _server = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" });
            await _server.StartAsync();
            // This is read after StartAsync, so it holds the address actually bound.
            _host = _server.Urls.First();
            WriteSettings(_host);
        }

        public async Task DisposeAsync() => await _server.DisposeAsync();

        /// <summary>
        /// The Order host is the auth URL plus /api/. GetFullUrl("Get") therefore gives
        /// {host}/api/Order/Get, the route the server echoes on. A blank clientId makes
        /// /connect/token answer 400.
        /// </summary>
        private static void WriteSettings(string authUrl, string clientId = "tests") => TestClient.WriteApollo(new
        {
            SSOApiClient = new Dictionary<string, string> { { "SSOApi:AuthUrl", authUrl }, { "SSOApi:Client_Id", clientId } },
            ApiHost = new Dictionary<string, string> { { "OrderApiHostUrl", authUrl + "/api/" } }
        });

        private string Url(string action) => new TestClient().GetFullUrl(action, "Order");

        /// <summary>
        /// Raw calls give only the response text, so the echo is deserialized here.
        /// </summary>
        private static Echo Parse(RALVAVEXHttpResponse response) => JsonConvert.DeserializeObject<Echo>(response.Content);

        [Fact]
        public void SsoTokenIsSharedFromTheCacheAndAFailureCachesNothing()
        {
            // Nothing listens on port 1. The connection error comes back as HttpRequestException
            // inside an Exception carrying the fixed message.
            WriteSettings("http://127.0.0.1:1");
            var failure = Assert.Throws<Exception>(() => ApiTokenClient.GetToken());
            Assert.Equal("获取sso api token 异常", failure.Message);
            Assert.IsType<HttpRequestException>(failure.InnerException);

            // Here the server is reached but refuses the blank Client_Id. That too surfaces as a
            // wrapped HttpRequestException.
            WriteSettings(_host, "");
            failure = Assert.Throws<Exception>(() => ApiTokenClient.GetToken());
            Assert.Equal("获取sso api token 异常", failure.Message);
            Assert.IsType<HttpRequestException>(failure.InnerException);

            WriteSettings(_host);
            // The token is the token_type and the 32-hex access_token joined by a space. This call
            // reaches the server, which shows that neither failure above left anything in the
            // cache.
            var token = ApiTokenClient.GetToken();
            Assert.Matches("^Bearer [0-9a-f]{32}$", token);
            // The server hands out a new random token on every request, so an equal token here
            // must come from the cache.
            Assert.Equal(token, ApiTokenClient.GetToken());
        }

        [Fact]
        public async Task TypedPostSendsJsonAndFormBodies()
        {
            var client = new TestClient();

            // JSON keeps "A/001" as written and Count as a number.
            var json = client.HttpPost<Order, Echo>(Url("Create"), new Order { OrderNo = "A/001", Count = 2 }, HttpContentType.ApplicationJson);
            Assert.True(client.IsSuccess(json));
            Assert.Equal("POST", json.Method);
            Assert.Equal("{\"OrderNo\":\"A/001\",\"Count\":2}", json.Body);

            // A form body percent-encodes the slash, giving A%2F001. The 5 is the timeout in
            // seconds.
            var form = await client.HttpPostAsync<Order, Echo>(Url("Create"), new Order { OrderNo = "A/001", Count = 2 }, 5, HttpContentType.Form);
            Assert.Equal("OrderNo=A%2F001&Count=2", form.Body);
        }

        [Fact]
        public async Task TypedGetSendsTheQuery()
        {
            var client = new TestClient();

            // The space becomes %20 and the int 2 is sent as "2", in the order of the dictionary.
            var got = client.HttpGet<Echo>(Url("Get"), new Dictionary<string, object> { { "orderNo", "A 001" }, { "page", 2 } });
            Assert.Equal("GET", got.Method);
            Assert.Equal("?orderNo=A%20001&page=2", got.Query);

            var gotAsync = await client.HttpGetAsync<Echo>(Url("Get"), 5, new Dictionary<string, object> { { "orderNo", "A001" } });
            Assert.Equal("?orderNo=A001", gotAsync.Query);
        }

        [Fact]
        public async Task RawCallsGiveTheResponseContent()
        {
            var client = new TestClient();
            var body = new Dictionary<string, object> { { "orderNo", "A001" } };

            // The dictionary is sent as query pairs on GET.
            Assert.Equal("?orderNo=A001", Parse(await client.HttpGetAsync(Url("Get"), 5, body)).Query);
            // With no content type given, the raw POST sends a form body.
            Assert.Equal("orderNo=A001", Parse(client.HttpPost(Url("Create"), body)).Body);
            Assert.Equal("{\"orderNo\":\"A001\"}", Parse(await client.HttpPostAsync(Url("Create"), body, HttpContentType.ApplicationJson)).Body);
        }

        [Fact]
        public void HeadersCarryTheMarkerTheCustomOnesAndTheIncomingAuthorization()
        {
            var client = new TestClient();
            // HttpContextAccessor keeps its context in a static AsyncLocal. Setting it through
            // this instance is therefore seen by any accessor the client creates on the same flow.
            var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
            accessor.HttpContext.Request.Headers["Authorization"] = "Bearer incoming";
            try
            {
                var forwarded = client.HttpGet<Echo>(Url("Get"), null, new Dictionary<string, string> { { "X-Trace", "t1" } });
                // The RALVAVEXBaseClient marker is set to "1". The caller's custom header is
                // added, and the incoming request's Authorization is forwarded because the caller
                // gave none.
                Assert.Equal("1", forwarded.Headers["RALVAVEXBaseClient"]);
                Assert.Equal("t1", forwarded.Headers["X-Trace"]);
                Assert.Equal("Bearer incoming", forwarded.Headers["Authorization"]);

                // An Authorization header the caller passes wins over the incoming one.
                var own = client.HttpGet<Echo>(Url("Get"), null, new Dictionary<string, string> { { "Authorization", "Bearer own" } });
                Assert.Equal("Bearer own", own.Headers["Authorization"]);
            }
            finally
            {
                // The context is cleared even on failure, so later calls and tests see no incoming
                // request.
                accessor.HttpContext = null;
            }
            // With no current request, no Authorization header is sent at all.
            Assert.False(client.HttpGet<Echo>(Url("Get"), null).Headers.ContainsKey("Authorization"));
        }

        [Fact]
        public async Task FailedCallThrowsAndIsLoggedWithItsRequest()
        {
            var sink = new Sink();
            // The global logger is replaced so that events land in the in-memory sink.
            // CloseAndFlush below disposes it.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
            try
            {
                var client = new TestClient();
                // No route matches /missing. The server gives 404 with an empty body, so the typed
                // result is null and the client throws with the URL in the message.
                var url = _host + "/missing";

                var failure = await Assert.ThrowsAsync<Exception>(() => client.HttpPostAsync<Order, Echo>(url, new Order { OrderNo = "A001" }, 5, HttpContentType.Form));
                Assert.Equal($"请求:{url} 返回为null", failure.Message);
                // Exactly one event is logged for the async POST. It is at Error level and carries
                // the very exception that was thrown.
                var logged = Assert.Single(sink.Events);
                Assert.Equal(LogEventLevel.Error, logged.Level);
                Assert.Same(failure, logged.Exception);
                // Serilog renders a string property in quotes. The Body property holds the request
                // body, which includes the order number.
                Assert.Equal($"\"{url}\"", logged.Properties["RequestUrl"].ToString());
                Assert.Contains("A001", logged.Properties["Body"].ToString());

                Assert.Throws<Exception>(() => client.HttpGet<Echo>(url, null));
                // The synchronous GET's failure is logged as a second event, at Fatal level.
                Assert.Equal(LogEventLevel.Fatal, sink.Events[1].Level);
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Keeps every emitted event in order, so tests can index them.
        /// </summary>
        private class Sink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }
    }
}
