/*
 * Lets administrators view and change the JSON-RPC node address of one chain in a plugin. The GET
 * action shows the chain's default nodes beside the stored override. The POST action validates the
 * entry, stores it, rebuilds the chain configuration into the shared ChainPluginContext and
 * publishes ChainSettingsChanged for that plugin.
 */
using BTCPayServer;
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Plugins.Chains.Services;
using BTCPayServer.Client;
using BTCPayServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.Chains.Controllers;

[Authorize(Policy = Policies.CanModifyServerSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
public abstract class ChainServerControllerBase<TPlugin> : Controller where TPlugin : class
{
    /// <summary>
    /// Resolves each service from the request's container at the moment it is needed.
    /// </summary>
    private T Get<T>() where T : notnull => HttpContext.RequestServices.GetRequiredService<T>();

    [HttpGet]
    public async Task<IActionResult> GetServerConfig(string chainId)
    {
        var context = Get<ChainPluginContext<TPlugin>>();
        if (!context.TryGetChain(chainId, out var chain)) return NotFound();
        var defaults = context.Default(chain.Id);
        var settings = await Get<ISettingsRepository>().GetSettingAsync<ChainServerSettings>(ChainDefaults.ServerSettingsKey(chain));
        return View(new ChainServerConfigViewModel
        {
            PluginId = context.PluginId,
            ChainId = chain.Id,
            DisplayName = chain.DisplayName,
            DefaultJsonRpcUris = string.Join(", ", defaults.JsonRpcUris),
            JsonRpcUri = settings?.JsonRpcUri
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> GetServerConfig(ChainServerConfigViewModel model, string chainId)
    {
        var context = Get<ChainPluginContext<TPlugin>>();
        if (!context.TryGetChain(chainId, out var chain)) return NotFound();
        var defaults = context.Default(chain.Id);
        var jsonRpcUri = model.JsonRpcUri?.Trim();
        if (!string.IsNullOrEmpty(jsonRpcUri) &&
            !(Uri.TryCreate(jsonRpcUri, UriKind.Absolute, out var uri) &&
              uri.Scheme is "http" or "https"))
            ModelState.AddModelError(nameof(model.JsonRpcUri), "Enter an absolute http or https URL, or leave the field empty for the default nodes.");
        // On failure the display fields are refilled from the chain and its defaults before the
        // form is shown again.
        if (!ModelState.IsValid)
        {
            model.PluginId = context.PluginId;
            model.ChainId = chain.Id;
            model.DisplayName = chain.DisplayName;
            model.DefaultJsonRpcUris = string.Join(", ", defaults.JsonRpcUris);
            return View(model);
        }
        var settings = Get<ISettingsRepository>();
        // An empty entry is stored as null; the setting is saved before
        // OverrideWithServerSettingsAsync receives the repository, and its result replaces the
        // context's chain configuration.
        await settings.UpdateSetting(new ChainServerSettings
        {
            JsonRpcUri = string.IsNullOrEmpty(jsonRpcUri) ? null : jsonRpcUri
        }, ChainDefaults.ServerSettingsKey(chain));
        context.Replace(await ChainDefaults.OverrideWithServerSettingsAsync(defaults, settings));
        Get<EventAggregator>().Publish(new ChainSettingsChanged { PluginId = context.PluginId });
        // Redirects to the GET action, which reloads the page with the stored value.
        return RedirectToAction(nameof(GetServerConfig), new { chainId });
    }
}
