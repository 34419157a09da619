// The library's example: an API client for module Order, run against the stand-in server in stubs/Server.
using RALVAVEX.Infrastructure.Enum;
using RALVAVEX.Interceptor.Client.Model;
using RALVAVEX.Net.Http;
using RALVAVEX.Root.Http.Base;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// Fetches an SSO token, then sends the Order module's Create action a JSON POST and its Get action
// a GET with orderNo as a query, and prints what the server echoes back. The same Authorization
// header goes on both calls.
await new OrderClient().RunAsync();

public class OrderQuery
{
    public string OrderNo { get; set; }
}

/// <summary>
/// The fields are filled from the server's JSON answer, on top of the result code that IsSuccess
/// checks.
/// </summary>
public class OrderResult : ApiResultModel<object>
{
    public string Method { get; set; }

    public string Path { get; set; }

    public string Query { get; set; }

    public string Body { get; set; }
}

public class OrderClient : BaseClient
{
    /// <summary>
    /// The assembly passed here picks the BaseClient:TimeOut:&lt;assembly name&gt; setting that the
    /// tests read the default timeout from.
    /// </summary>
    public OrderClient() : base(typeof(OrderClient).Assembly) { }

    public async Task RunAsync()
    {
        var token = ApiTokenClient.GetToken();
        Console.WriteLine($"token: {token}");
        var headers = new Dictionary<string, string> { { "Authorization", token } };

        var created = HttpPost<OrderQuery, OrderResult>(GetFullUrl("Create", "Order", ApiModule.Order),
            new OrderQuery { OrderNo = "A001" }, HttpContentType.ApplicationJson, headers);
        Console.WriteLine($"POST success={IsSuccess(created)} {created.Method} {created.Path} body={created.Body}");

        // The POST above blocks until it finishes, but this GET is awaited.
        var found = await HttpGetAsync<OrderResult>(GetFullUrl("Get", "Order", ApiModule.Order),
            new Dictionary<string, object> { { "orderNo", "A001" } }, headers);
        Console.WriteLine($"GET success={IsSuccess(found)} {found.Method} {found.Path}{found.Query}");
    }
}
