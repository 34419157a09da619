// Stand-in for the SSO server and the module API hosts, which can't be had here. A sign-in service is
// not rebuilt: /connect/token refuses a blank Client_Id and checks no secret, else hands out a new random token; /api/{controller}/{action}
// answers code 0 with what it received. Start: dotnet run --project stubs/Server --urls http://127.0.0.1:5080
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Linq;

StandInServer.Build(args).Run();

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapPost("/connect/token", async (HttpRequest request) => string.IsNullOrEmpty((await request.ReadFormAsync())["Client_Id"])
            ? Results.BadRequest(new { error = "invalid_client" })
            : Results.Ok(new { access_token = Guid.NewGuid().ToString("N"), token_type = "Bearer" }));
        app.MapMethods("/api/{controller}/{action}", new[] { "GET", "POST" }, async (HttpRequest request) => new
        {
            code = 0,
            method = request.Method,
            path = request.Path.Value,
            query = request.QueryString.Value,
            headers = request.Headers.ToDictionary(header => header.Key, header => header.Value.ToString()),
            body = await new StreamReader(request.Body).ReadToEndAsync()
        });
        return app;
    }
}
