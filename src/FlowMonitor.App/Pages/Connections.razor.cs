/*
 * Renders a page at /connections for authorized users that lists connections from an API and lets
 * the user request a consent link, either for a new connection or for an existing one. The render
 * tree is built by hand: a create button, a Blazorise modal whose read-only text box shows the
 * link, and a table with one row of action buttons per connection. Each handler creates the
 * "FlowMonitor.API" named client. After a refresh, or when the modal's Close button is clicked,
 * the list is fetched again, and the component re-renders once the handler finishes. The modal
 * reference is captured during rendering, so the handlers that show or hide it rely on a render
 * having already happened, which the button clicks guarantee.
 */
using Blazorise;
using FlowMonitor.Shared.Model.ViewModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FlowMonitor.App.Pages
{
    [Authorize]
    [Route("/connections")]
    public class Connections : ComponentBase
    {
        /// <summary>
        /// Every request path here is relative, so it resolves against whatever the
        /// "FlowMonitor.API" named client is configured with in this factory.
        /// </summary>
        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }

        /// <summary>
        /// Stays null until the first load completes, and also if the API answers with a JSON null.
        /// The render treats null as nothing to list.
        /// </summary>
        private IEnumerable<Connection> connections;
        /// <summary>
        /// Holds the link from the most recent GetConsentUrl call. It is kept between dialogs, so
        /// the box shows the old link until a new one replaces it.
        /// </summary>
        private string consentUrl;
        /// <summary>
        /// Filled by the reference capture on every render and null before the first one.
        /// </summary>
        private Modal consentModalRef;

        /// <summary>
        /// Sequence numbers name code positions, not output items, so the one row template reuses
        /// numbers 51 to 81 for every connection. When editing, keep each number a literal that is
        /// unique within its builder and rising in source order, or Blazor's diff will match the
        /// wrong frames.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Connections</h3>\r\n\r\n");

            builder.OpenElement(1, "button");
            builder.AddAttribute(2, "type", "button");
            builder.AddAttribute(3, "class", "btn btn-primary");
            // Sends a body with no connection id, while each row's Re-authorize button sends that
            // row's id to the same endpoint.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetConsentUrl(null)));
            builder.AddContent(5, "Create connection");
            builder.CloseElement();
            builder.AddMarkupContent(6, "\r\n");

            builder.OpenComponent<Modal>(7);
            // Each nested lambda writes into its own builder for that component's ChildContent, so
            // its sequence numbers only need to be unique within that fragment.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(modal =>
            {
                modal.OpenComponent<ModalContent>(9);
                modal.AddAttribute(10, "Centered", true);
                modal.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ModalHeader>(12);
                    content.AddAttribute(13, "ChildContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<ModalTitle>(14);
                        header.AddAttribute(15, "ChildContent", (RenderFragment)(title => title.AddContent(16, "Create new connection")));
                        header.CloseComponent();
                        header.AddMarkupContent(17, "\r\n            ");
                        header.OpenComponent<CloseButton>(18);
                        header.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(19, "\r\n        ");

                    content.OpenComponent<ModalBody>(20);
                    content.AddAttribute(21, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenComponent<Alert>(22);
                        body.AddAttribute(23, "Color", Color.Success);
                        body.AddAttribute(24, "Visible", true);
                        body.AddAttribute(25, "ChildContent", (RenderFragment)(alert =>
                        {
                            alert.OpenComponent<AlertDescription>(26);
                            alert.AddAttribute(27, "ChildContent", (RenderFragment)(description =>
                                description.AddContent(28, "Copy the link below into a new InPrivate window and sign-in with account with which you want to create the connection.")));
                            alert.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(29, "\r\n            ");

                        body.OpenComponent<Field>(30);
                        body.AddAttribute(31, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<TextEdit>(32);
                            // Disabled stops the user from typing, so the box only shows the link
                            // for copying. Text, TextChanged and TextExpression together are the
                            // two-way binding for consentUrl.
                            field.AddAttribute(33, "Disabled", true);
                            field.AddAttribute(34, "Text", consentUrl);
                            field.AddAttribute(35, "TextChanged", EventCallback.Factory.Create<string>(this, value => consentUrl = value));
                            field.AddAttribute(36, "TextExpression", (Expression<Func<string>>)(() => consentUrl));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                    }));
                    content.CloseComponent();
                    content.AddMarkupContent(37, "\r\n        ");

                    content.OpenComponent<ModalFooter>(38);
                    content.AddAttribute(39, "ChildContent", (RenderFragment)(footer =>
                    {
                        footer.OpenComponent<Button>(40);
                        footer.AddAttribute(41, "Color", Color.Secondary);
                        // Closing reloads the list first, so a connection that was created or
                        // re-authorized through the link in another window appears once the dialog
                        // hides.
                        footer.AddAttribute(42, "Clicked", EventCallback.Factory.Create(this, HideConsentUrlModal));
                        footer.AddAttribute(43, "ChildContent", (RenderFragment)(button => button.AddContent(44, "Close")));
                        footer.CloseComponent();
                    }));
                    content.CloseComponent();
                }));
                modal.CloseComponent();
            }));
            // The capture must come after all attributes of the Modal and before CloseComponent,
            // because Blazor requires attribute frames directly after the component frame.
            builder.AddComponentReferenceCapture(45, value => consentModalRef = (Modal)value);
            builder.CloseComponent();

            // Before the first load finishes, only this message shows. An empty but non-null list
            // still renders the table header with no rows.
            if (connections == null)
            {
                builder.AddMarkupContent(46, "<p>No Todo Items found.</p>");
                return;
            }

            builder.OpenElement(47, "table");
            builder.AddAttribute(48, "class", "table");
            builder.AddMarkupContent(49, "<thead><tr><th>Connection ID</th>\r\n                <th>User Principal Name</th>\r\n                <th>Last Refreshed</th>\r\n                <th>Actions</th></tr></thead>\r\n        ");
            builder.OpenElement(50, "tbody");
            // Each iteration gets a fresh item variable, so the lambdas below bind to their own
            // row's ConnectionId rather than the last one.
            foreach (var item in connections)
            {
                builder.OpenElement(51, "tr");

                builder.OpenElement(52, "td");
                builder.AddContent(53, item.ConnectionId);
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n                    ");

                builder.OpenElement(55, "td");
                builder.AddContent(56, item.UserPrincipalName);
                builder.CloseElement();
                builder.AddMarkupContent(57, "\r\n                    ");

                builder.OpenElement(58, "td");
                builder.AddContent(59, item.LastRefreshed);
                builder.CloseElement();
                builder.AddMarkupContent(60, "\r\n                    ");

                builder.OpenElement(61, "td");
                builder.AddAttribute(62, "class", "text-center");
                builder.OpenComponent<Buttons>(63);
                builder.AddAttribute(64, "Margin", Margin.Is2.FromRight);
                builder.AddAttribute(65, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<Button>(66);
                    buttons.AddAttribute(67, "Color", Color.Info);
                    buttons.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RefreshConnection(item.ConnectionId)));
                    buttons.AddAttribute(69, "ChildContent", (RenderFragment)(button => button.AddContent(70, "Refresh")));
                    buttons.CloseComponent();
                    buttons.AddMarkupContent(71, "\r\n                            ");

                    buttons.OpenComponent<Button>(72);
                    buttons.AddAttribute(73, "Color", Color.Secondary);
                    buttons.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GetConsentUrl(item.ConnectionId)));
                    buttons.AddAttribute(75, "ChildContent", (RenderFragment)(button => button.AddContent(76, "Re-authorize")));
                    buttons.CloseComponent();
                    buttons.AddMarkupContent(77, "\r\n                            ");

                    buttons.OpenComponent<Button>(78);
                    buttons.AddAttribute(79, "Color", Color.Danger);
                    buttons.AddAttribute(80, "ChildContent", (RenderFragment)(button => button.AddContent(81, "Delete")));
                    buttons.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Blazor renders once while this await is pending, with connections null, and again after
        /// it completes with the loaded list.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadConnections();
        }

        private async Task LoadConnections()
        {
            HttpClient client = ClientFactory.CreateClient("FlowMonitor.API");
            // GetFromJsonAsync throws on a non-success status or a malformed body, so connections
            // keeps its previous value and the exception leaves the caller.
            connections = await client.GetFromJsonAsync<IEnumerable<Connection>>("api/connections");
        }

        /// <summary>
        /// The link is stored before Show so the dialog opens with the new URL. If the response
        /// has an error status, or its body is empty or not JSON, this throws and the dialog
        /// stays closed.
        /// </summary>
        private async Task GetConsentUrl(string connectionId = null)
        {
            var client = ClientFactory.CreateClient("FlowMonitor.API");
            // EnsureSuccessStatusCode throws before the body is read, so an error response never
            // reaches consentUrl.
            var content = (await client.PostAsJsonAsync("api/connections/getConsentUrl", 
                new GetConsentUrlBody { ConnectionId = connectionId })).EnsureSuccessStatusCode().Content;
            GetConsentUrl getConsentUrl = await content.ReadFromJsonAsync<GetConsentUrl>();
            // A body that is the JSON literal null deserializes to null, and this line then throws
            // before the dialog is shown.
            consentUrl = getConsentUrl.RedirectUrl;
            await consentModalRef.Show();
        }

        private async Task RefreshConnection(string connectionId)
        {
            var client = ClientFactory.CreateClient("FlowMonitor.API");
            // The body is serialized as JSON null. The response status is not examined, so the
            // list below is reloaded whether the refresh succeeded or not.
            await client.PostAsJsonAsync($"api/connections/{connectionId}/refresh", (object)null);
            await LoadConnections();
        }

        private async Task HideConsentUrlModal()
        {
            // The modal stays open until the reload finishes. If the reload throws, Hide is never
            // reached and the dialog remains visible.
            await LoadConnections();
            await consentModalRef.Hide();
        }
    }
}
