// Stands in for the FlowMonitor API, which is another program: it keeps the connections in memory,
// and its sign-in page stands in for the sign-in and consent service that the consent link leads to.
using System;
using System.Collections.Generic;
using System.Linq;
using FlowMonitor.Shared.Model.ViewModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors(options => options.AddDefaultPolicy(policy => policy.AllowAnyOrigin().AllowAnyHeader()));
var app = builder.Build();
app.UseCors();

var connections = new List<Connection>();

app.MapGet("api/connections", () =>
{
    lock (connections) return connections.ToList();
});

app.MapPost("api/connections/getConsentUrl", (GetConsentUrlBody body, HttpRequest request) => new GetConsentUrl
{
    RedirectUrl = $"{request.Scheme}://{request.Host}/signin/{Uri.EscapeDataString(body.ConnectionId ?? Guid.NewGuid().ToString())}"
});

app.MapPost("api/connections/{connectionId}/refresh", (string connectionId) =>
{
    lock (connections)
    {
        var connection = connections.Find(c => c.ConnectionId == connectionId);
        if (connection == null) return Results.NotFound();
        connection.LastRefreshed = DateTime.Now;
        return Results.NoContent();
    }
});

app.MapGet("signin/{connectionId}", () => Results.Content(
    "<form method=\"post\"><label>User principal name <input name=\"userPrincipalName\" required /></label> <button>Sign in</button></form>",
    "text/html"));

app.MapPost("signin/{connectionId}", async (string connectionId, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    lock (connections)
    {
        var connection = connections.Find(c => c.ConnectionId == connectionId);
        if (connection == null) connections.Add(connection = new Connection { ConnectionId = connectionId });
        connection.UserPrincipalName = form["userPrincipalName"];
        connection.LastRefreshed = DateTime.Now;
    }
    return Results.Content("<p>Signed in. This window may be closed.</p>", "text/html");
});

app.Run("http://localhost:5180");
