/*
 * Starts the browser-hosted app on the #app element, with a named HttpClient based at the
 * configured ApiBaseAddress and SignedInUser as the authentication state.
 */
using System;
using FlowMonitor.App;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");

builder.Services.AddHttpClient("FlowMonitor.API", client => client.BaseAddress = new Uri(builder.Configuration["ApiBaseAddress"]));
builder.Services.AddAuthorizationCore();
builder.Services.AddScoped<AuthenticationStateProvider, SignedInUser>();

await builder.Build().RunAsync();
