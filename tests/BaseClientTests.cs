/*
 * Each test writes apollo.json first and builds its client afterwards, because settings are read
 * from that file. The tests check three rules. The default timeout comes from a per-assembly key,
 * the full URL joins a module host with controller and action, and only result code 0 counts as
 * success.
 */
using Newtonsoft.Json;
using RALVAVEX.Interceptor.Client.Model;
using Serilog;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class BaseClientTests
    {
        [Fact]
        public void TimeoutComesFromTheAssemblysKeyWhenPositive()
        {
            TestClient.WriteApollo(new
            {
                application = new Dictionary<string, string>
                {
                    { "BaseClient:TimeOut:Tests", "30" },
                    { "BaseClient:TimeOut:Serilog", "0" },
                    { "BaseClient:TimeOut:Newtonsoft.Json", "soon" }
                }
            });

            Assert.Equal(30, new TestClient().DEFAULT_TIMEOUT);
            // A value of 0 for Serilog, the unparsable "soon" for Newtonsoft.Json, and no key at
            // all for xUnit's assembly each fall back to 60.
            Assert.Equal(60, new TestClient(typeof(Log).Assembly).DEFAULT_TIMEOUT);
            Assert.Equal(60, new TestClient(typeof(JsonConvert).Assembly).DEFAULT_TIMEOUT);
            Assert.Equal(60, new TestClient(typeof(Assert).Assembly).DEFAULT_TIMEOUT);
        }

        [Theory]
        [InlineData("http://gw/api/", "http://gw/api/Order/Get")]
        [InlineData("http://gw/api/order/api/", "http://gw/api/order/api/Order/Get")]
        [InlineData("http://gw", "http://gw/Order/Get")]
        public void FullUrlJoinsTheModuleHostWithControllerAndAction(string host, string expected)
        {
            TestClient.WriteApollo(new { ApiHost = new Dictionary<string, string> { { "OrderApiHostUrl", host } } });

            Assert.Equal(expected, new TestClient().GetFullUrl("Get", "Order"));
        }

        [Fact]
        public void OnlyCodeZeroIsSuccess()
        {
            var client = new TestClient();

            Assert.True(client.IsSuccess(new ApiResultModel<object> { Code = 0 }));
            // Any other code, such as 500, is a failure.
            Assert.False(client.IsSuccess(new ApiResultModel<object> { Code = 500 }));
        }
    }
}
