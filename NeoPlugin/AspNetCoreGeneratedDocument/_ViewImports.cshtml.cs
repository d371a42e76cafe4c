/*
 * Declares a Razor page for the view-imports file that writes nothing itself. Its namespace
 * imports and injected helper properties are what Razor views under this folder share by
 * convention. The view engine fills each injected property after the page is constructed, so none
 * of them can be set from outside the class.
 */
namespace AspNetCoreGeneratedDocument
{
    using BTCPayServer.Plugins.Neo;
    using BTCPayServer;
    using BTCPayServer.Abstractions.Services;
    using BTCPayServer.Data;
    using BTCPayServer.Models;
    using BTCPayServer.Models.AccountViewModels;
    using BTCPayServer.Models.ManageViewModels;
    using BTCPayServer.Models.StoreViewModels;
    using BTCPayServer.Views;
    using BTCPayServer.Views.Account;
    using BTCPayServer.Views.Manage;
    using BTCPayServer.Views.Server;
    using BTCPayServer.Views.Stores;
    using BTCPayServer.Views.Wallets;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Identity;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.Routing;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Microsoft.Extensions.Primitives;
    using Newtonsoft.Json;
    using BTCPayServer.Abstractions.Contracts;
    
    #line default
    #line hidden
    
    // The identifier attribute ties this class to the /_ViewImports.cshtml path, which is how the
    // view engine matches it to that file.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/_ViewImports.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class _ViewImports : Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Object>
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Produces no markup, because the page exists only for its imports and injected
        /// properties.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Injected properties are resolved from the service container when the page is activated,
        /// so each type must be registered there or activation fails.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public BTCPayServer.Abstractions.Services.Safe Safe { get; private set; }
        /// <summary>
        /// Tag helpers use this provider to turn model lambdas into ModelExpression values, as
        /// asp-for attributes do.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// The helper is typed to object because this page declares no model type of its own.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Object> Html { get; private set; }
    }
}
#pragma warning restore 1591
