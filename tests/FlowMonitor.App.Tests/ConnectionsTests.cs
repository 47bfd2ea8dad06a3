/*
 * Tests the Connections page and the router with bUnit, sending the named "FlowMonitor.API"
 * HttpClient through FakeApi instead of the network. FakeApi records each request as "METHOD path
 * body" in Sent and answers from fields that tests may change between steps. Most tests render the
 * page, wait for the list to arrive, replace FakeApi's list and then click, so that a reload can
 * be told apart from the first load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bunit;
using FlowMonitor.App.Pages;
using FlowMonitor.Shared.Model.ViewModel;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FlowMonitor.App.Tests
{
    public class ConnectionsTests : BunitContext
    {
        /// <summary>
        /// The expected cell text comes from calling ToString on this same value, so the test
        /// passes under any culture.
        /// </summary>
        private static readonly Connection First = new Connection { ConnectionId = "first-id", UserPrincipalName = "first@localhost", LastRefreshed = new DateTime(2026, 1, 2, 3, 4, 5) };
        private static readonly Connection Second = new Connection { ConnectionId = "second-id", UserPrincipalName = "second@localhost", LastRefreshed = new DateTime(2026, 2, 3, 4, 5, 6) };

        private readonly FakeApi api = new FakeApi();

        public ConnectionsTests()
        {
            // Joined as Program.cs joins the page to the API, with the test's handler in place of the network.
            Services.AddHttpClient("FlowMonitor.API", client => client.BaseAddress = new Uri("http://localhost:5180/"))
                .ConfigurePrimaryHttpMessageHandler(() => api);
            api.Connections = JsonSerializer.Serialize(new[] { First, Second });
        }

        [Fact]
        public void ListShowsARowForEachConnection()
        {
            var page = Render<Connections>();

            // The list arrives after the first render, so the row count has to be retried until it
            // appears.
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
            var cells = page.FindAll("tbody tr:first-child td").Select(cell => cell.TextContent).ToList();
            // Only the first three cells are compared: id, user principal name and the formatted
            // refresh time.
            Assert.Equal(new[] { First.ConnectionId, First.UserPrincipalName, First.LastRefreshed.ToString() }, cells.Take(3));
        }

        [Fact]
        public void CreateConnectionAsksForANewLinkAndShowsIt()
        {
            var page = Render<Connections>();

            page.Find("button.btn-primary").Click();

            // The dialog's input shows FakeApi's default RedirectUrl.
            page.WaitForAssertion(() => Assert.Equal("http://localhost:5180/signin/new-id", page.Find(".modal input").GetAttribute("value")));
            // Creating a connection must post a null connectionId, and the recorded body has to
            // match exactly.
            Assert.Contains("POST api/connections/getConsentUrl {\"connectionId\":null}", api.Sent);
        }

        [Fact]
        public void ReauthorizeAsksForALinkForThatRow()
        {
            var page = Render<Connections>();
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));

            // Each row's buttons are refresh at index 0 and reauthorize at index 1.
            page.FindAll("tbody tr:nth-child(2) button")[1].Click();

            page.WaitForAssertion(() => Assert.Contains("POST api/connections/getConsentUrl {\"connectionId\":\"second-id\"}", api.Sent));
        }

        [Fact]
        public void RefreshPostsForThatRowAndReloadsTheList()
        {
            var page = Render<Connections>();
            page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
            // The new list has a single row with a new name, so that name shows up only if the
            // page loads the list again after the refresh.
            api.Connections = JsonSerializer.Serialize(new[] { new Connection { ConnectionId = Second.ConnectionId, UserPrincipalName = "refreshed@localhost" } });

            page.FindAll("tbody tr:nth-child(2) button")[0].Click();

            page.WaitForAssertion(() => Assert.Equal("refreshed@localhost", page.Find("tbody tr td:nth-child(2)").TextContent));
            // The body is the text null rather than empty, so the page sends JSON null content; a
            // request with no content would record an empty body.
            Assert.Contains("POST api/connections/second-id/refresh null", api.Sent);
        }

        [Fact]
        public void CloseReloadsTheListThenHidesTheDialog()
        {
            var page = Render<Connections>();
            page.Find("button.btn-primary").Click();
            page.WaitForElement(".modal");
            // Cutting the list to one row before closing lets Assert.Single prove that closing
            // reloads the list.
            api.Connections = JsonSerializer.Serialize(new[] { First });

            page.Find(".modal-footer button").Click();

            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
            // This is not retried, so the reload has to be finished by the time the dialog is
            // gone.
            Assert.Single(page.FindAll("tbody tr"));
        }

        [Fact]
        public void NoListShowsTheParagraphAndNoTable()
        {
            // JSON null gives the page a null list.
            api.Connections = "null";

            var page = Render<Connections>();

            Assert.Contains("No Todo Items found.", page.Find("p").TextContent);
            Assert.Empty(page.FindAll("table"));
        }

        [Theory]
        [InlineData(HttpStatusCode.OK, "", typeof(JsonException))]
        [InlineData(HttpStatusCode.Unauthorized, "{\"title\":\"Unauthorized\"}", typeof(HttpRequestException))]
        public void AnEmptyOrFailedConsentAnswerLeavesTheDialogClosed(HttpStatusCode status, string answer, Type error)
        {
            api.ConsentStatus = status;
            api.ConsentUrl = answer;
            var page = Render<Connections>();

            // Click passes the handler's exception on to the test: an empty 200 body cannot be
            // parsed as JSON, and a 401 fails on its status.
            Assert.Throws(error, () => page.Find("button.btn-primary").Click());

            // The request failed before the dialog opened, so none is shown.
            Assert.Empty(page.FindAll(".modal"));
        }

        [Theory]
        [InlineData(true, "<h3>Connections</h3>", "not authorized")]
        [InlineData(false, "not authorized", "<h3>Connections</h3>")]
        public void RouterShowsThePageOnlyToASignedInUser(bool signedIn, string shown, string hidden)
        {
            var authorization = AddAuthorization();
            // Without SetAuthorized, bUnit's test authorization leaves the user signed out.
            if (signedIn) authorization.SetAuthorized("user@localhost");
            Services.GetRequiredService<NavigationManager>().NavigateTo("connections");

            var app = Render<App>();

            // The router and authorization render asynchronously, so the expected markup is waited
            // for.
            app.WaitForAssertion(() => Assert.Contains(shown, app.Markup));
            Assert.DoesNotContain(hidden, app.Markup);
        }

        private class FakeApi : HttpMessageHandler
        {
            /// <summary>
            /// JSON answer for GET api/connections; the constructor sets it to the two sample rows.
            /// </summary>
            public string Connections;
            public string ConsentUrl = JsonSerializer.Serialize(new GetConsentUrl { RedirectUrl = "http://localhost:5180/signin/new-id" });
            public HttpStatusCode ConsentStatus = HttpStatusCode.OK;
            public List<string> Sent = new List<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var path = request.RequestUri.AbsolutePath.TrimStart('/');
                // Requests without content are recorded with an empty body.
                var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
                // The lock keeps Sent consistent if requests are sent from different threads.
                lock (Sent) Sent.Add($"{request.Method} {path} {body}");
                // An exact api/connections gets the list, any path ending in getConsentUrl gets
                // ConsentUrl, and every other path, such as refresh, gets an empty body.
                var answer = path == "api/connections" ? Connections : path.EndsWith("getConsentUrl") ? ConsentUrl : "";
                // Only consent requests use ConsentStatus; every other request gets 200.
                return new HttpResponseMessage(path.EndsWith("getConsentUrl") ? ConsentStatus : HttpStatusCode.OK) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
            }
        }
    }
}
