/*
 * Shows and edits one chain payment method of the current store, for the plugin chosen by TPlugin.
 * The GET action resolves the chain and token definition through the plugin context, loads the
 * stored config or a default one, and marks each watched address as used or free. It also asks the
 * node for a note on each address and checks the token, then builds the view model. The POST
 * actions change the config: one removes an address, the other adds a checked batch of addresses
 * or switches enablement and link format. Both save the store, publish ChainSettingsChanged and
 * redirect to GET, while validation failures call GET directly so ModelState errors reach the
 * view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Abstractions.Extensions;
using BTCPayServer.Abstractions.Models;
using BTCPayServer.Abstractions.TagHelpers;
using BTCPayServer.Client;
using BTCPayServer.Data;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains.Payments;
using BTCPayServer.Plugins.Chains.Services;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace BTCPayServer.Plugins.Chains.Controllers
{
    /// <summary>
    /// TPlugin only picks which plugin context and RPC provider are resolved from the container.
    /// </summary>
    [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
    public abstract class ChainStoreControllerBase<TPlugin> : Controller where TPlugin : class
    {
        /// <summary>
        /// Services are resolved per call from the request's container; GetRequiredService throws
        /// if T is not registered.
        /// </summary>
        private T Get<T>() => HttpContext.RequestServices.GetRequiredService<T>();
        private StoreData Store => HttpContext.GetStoreData();

        /// <summary>
        /// Also called directly by the POST action on validation errors, so the errors added to
        /// ModelState there are rendered by this same view.
        /// </summary>
        [HttpGet("{paymentMethodId}")]
        public async Task<IActionResult> GetStorePaymentMethod(PaymentMethodId paymentMethodId)
        {
            var context = Get<ChainPluginContext<TPlugin>>();
            // A payment method id that this plugin does not know gives 404 before any store data
            // is read.
            if (!context.TryGetPaymentMethod(paymentMethodId, out var chain, out var definition))
                return NotFound();

            var handlers = Get<PaymentMethodHandlerDictionary>();
            var store = Store;
            var blob = store.GetStoreBlob();
            var excluded = blob.GetExcludedPaymentMethods();
            var config = store.GetPaymentMethodConfig<ChainPaymentMethodConfig>(paymentMethodId, handlers);
            // A missing config means the method was never set up; the default is only used for
            // display, and Enabled below still tests config itself.
            var current = config ?? new();
            // Used addresses are looked up once for the whole list; Available is simply "not in
            // that set".
            var usedAddresses = await Get<AddressAllocator>().GetUsedAddresses(chain, current.Addresses);
            var rpc = Get<ChainRpcProvider<TPlugin>>();
            // node stays null when the provider has no summary for this chain, so every node field
            // below falls back to false or null.
            rpc.Summaries.TryGetValue(chain.Id, out var node);
            var client = rpc.GetClient(chain.Id);
            var addresses = new List<EditChainPaymentMethodViewModel.AddressViewModel>();
            // Notes are fetched one address at a time, and the list keeps the config's order.
            foreach (var address in current.Addresses)
            {
                addresses.Add(new()
                {
                    Value = address,
                    Available = !usedAddresses.Contains(address),
                    Note = await DestinationChecks.NoteAsync(client, address, definition, HttpContext.RequestAborted)
                });
            }
            // The token is only checked against the node when its RPC is available.
            var token = node?.RpcAvailable == true
                ? await rpc.CheckTokenAsync(chain, definition, HttpContext.RequestAborted)
                : TokenCheck.Fine;
            // Enabled is true only when a config is stored and the store blob does not exclude the
            // method; WholeUnits is true when Divisibility is 0, so amounts carry no fractional
            // part.
            var vm = new EditChainPaymentMethodViewModel
            {
                PluginNavKey = context.Definition.NavKey,
                PluginDisplayName = context.Definition.DisplayName,
                DisplayName = definition.DisplayName,
                ChainDisplayName = chain.DisplayName,
                AddressPlaceholder = chain.AddressPlaceholder,
                Currency = definition.Currency,
                IsEvm = chain.IsEvm,
                IsNear = chain.IsNear,
                SharesAddresses = ChainPaymentMethodHandler<TPlugin>.SharesAddresses(chain, current.PaymentLinkFormat),
                // Always empty: entering an address is how addresses are made known to the plugin.
                Address = "",
                Enabled = config != null && !excluded.Match(paymentMethodId),
                PaymentLinkFormat = current.PaymentLinkFormat,
                NodeAvailable = node?.Available == true,
                NodeError = node?.Error,
                LatestBlockOnNode = node?.LatestBlockOnNode,
                LatestBlockScanned = node?.LatestBlockScanned,
                WholeUnits = definition.Divisibility == 0,
                TokenProblem = token.Problem,
                Addresses = addresses.ToArray()
            };
            return View(vm);
        }

        /// <summary>
        /// Removal matches ordinally, so deleting "0xAB" leaves a stored "0xab" in place.
        /// </summary>
        [HttpPost("{paymentMethodId}/addresses/{address}/delete")]
        public async Task<IActionResult> DeleteAddress(
            string storeId,
            PaymentMethodId paymentMethodId,
            string address)
        {
            var context = Get<ChainPluginContext<TPlugin>>();
            if (!context.TryGetPaymentMethod(paymentMethodId, out var chain, out _))
                return NotFound();
            var handlers = Get<PaymentMethodHandlerDictionary>();
            var store = Store;
            var config = store.GetPaymentMethodConfig<ChainPaymentMethodConfig>(paymentMethodId, handlers);
            // With no stored config there is no address list to remove from, so this is a 404.
            if (config is null)
                return NotFound();
            config.MarkActivated();
            // Every exact match is dropped, so a duplicated address disappears entirely.
            config.Addresses = config.Addresses.Where(a => !string.Equals(a, address, StringComparison.Ordinal)).ToArray();
            store.SetPaymentMethodConfig(handlers[paymentMethodId], config);
            // The store is saved before the event is published, so listeners that reload settings
            // see the new list.
            await Get<StoreRepository>().UpdateStore(store);
            Get<EventAggregator>().Publish(new ChainSettingsChanged { PluginId = context.PluginId });
            TempData.SetStatusMessageModel(new StatusMessageModel { Message = $"The address {address} was removed.", Severity = StatusMessageModel.StatusSeverity.Success });
            return RedirectToAction(nameof(GetStorePaymentMethod), new { storeId, paymentMethodId });
        }

        /// <summary>
        /// Same action name as the GET, told apart by HTTP verb; command carries the name of the
        /// submit button that was pressed.
        /// </summary>
        [HttpPost("{paymentMethodId}")]
        public async Task<IActionResult> GetStorePaymentMethod(
            EditChainPaymentMethodInputModel input,
            PaymentMethodId paymentMethodId,
            string? command = null)
        {
            var context = Get<ChainPluginContext<TPlugin>>();
            if (!context.TryGetPaymentMethod(paymentMethodId, out var chain, out var definition))
                return NotFound();

            var handlers = Get<PaymentMethodHandlerDictionary>();
            var store = Store;
            var blob = store.GetStoreBlob();
            // A default config is used when none is stored, so the first added address creates the
            // config.
            var config = store.GetPaymentMethodConfig<ChainPaymentMethodConfig>(paymentMethodId, handlers) ?? new();
            // Add several addresses at once: each one is checked against the chain first.
            // Nothing is saved if one of them fails.
            //
            // The submit button has a name, and only its own form field gets sent, so
            // this is checked before the other form fields are looked at: an input
            // model that does not pass validation (`Enabled` is a checkbox,
            // `PaymentLinkFormat` must name a dropdown entry) must not stop an address
            // from being added.
            if (command == "add-addresses" || !string.IsNullOrWhiteSpace(input.Address))
            {
                ModelState.Remove(nameof(EditChainPaymentMethodInputModel.Enabled));
                ModelState.Remove(nameof(EditChainPaymentMethodInputModel.PaymentLinkFormat));
                // Example: "0xA, 0xB;0xC" yields three entries; empty pieces from trailing or
                // repeated separators are dropped.
                var addresses = (input.Address ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
                // The error is attached to the Address field and the page is re-rendered rather
                // than redirected, so ModelState survives.
                if (!AddressRules.TryNormalizeAll(chain, addresses, out var normalized, out var error))
                {
                    ModelState.AddModelError(nameof(input.Address), error);
                    return await GetStorePaymentMethod(paymentMethodId);
                }
                // Except is set-based, so it also drops repeats within the input: stored [A] and
                // input [A, B, B] give [B].
                var added = normalized.Except(config.Addresses, StringComparer.Ordinal).ToArray();
                // Everything entered was already watched; this redirects with an error message and
                // writes nothing.
                if (added.Length == 0)
                {
                    TempData.SetStatusMessageModel(new StatusMessageModel { Message = "No new addresses were added. Enter at least one address that is not in the list yet.", Severity = StatusMessageModel.StatusSeverity.Error });
                    return RedirectToAction(nameof(GetStorePaymentMethod), new { storeId = store.Id, paymentMethodId });
                }
                var rpc = Get<ChainRpcProvider<TPlugin>>();
                // Only the new addresses are checked against the chain; the first problem found
                // stops the whole batch before anything is saved.
                var problem = await DestinationChecks.FirstProblemAsync(rpc.GetClient(chain.Id), added, definition, HttpContext.RequestAborted);
                if (problem is not null)
                {
                    ModelState.AddModelError(nameof(input.Address), problem);
                    return await GetStorePaymentMethod(paymentMethodId);
                }
                // A token address is only worth watching if it is this token's contract.
                var token = await rpc.CheckTokenAsync(chain, definition, HttpContext.RequestAborted);
                // Only a Mismatch that carries problem text blocks the addition; any other token
                // state lets the addresses through.
                if (token is { State: TokenCheckState.Mismatch, Problem: { } mismatch })
                {
                    ModelState.AddModelError(nameof(input.Address), mismatch);
                    return await GetStorePaymentMethod(paymentMethodId);
                }
                // New addresses are appended after the existing ones, in the order they were
                // entered.
                config.Addresses = [.. config.Addresses, .. added];
                config.MarkActivated();
                TempData.SetStatusMessageModel(new StatusMessageModel
                {
                    Message = added.Length == 1
                        ? $"{added[0]} is now watched for {definition.DisplayName}."
                        : $"{added.Length} addresses are now watched for {definition.DisplayName}.",
                    Severity = StatusMessageModel.StatusSeverity.Success
                });
            }
            else
            {
                // The form always sends Enabled and PaymentLinkFormat, so a form without
                // an address must still pass validation on its own.
                if (!Enum.IsDefined(input.PaymentLinkFormat))
                    ModelState.AddModelError(nameof(input.PaymentLinkFormat), "Unknown payment link format.");
                // ModelState may also hold binding errors for Enabled or PaymentLinkFormat from
                // the form.
                if (!ModelState.IsValid)
                    return await GetStorePaymentMethod(paymentMethodId);

                var changes = new List<string>();
                // Enabling marks the config activated; disabling leaves that mark as it was.
                if (input.Enabled)
                    config.MarkActivated();
                // Equality here means the stored state differs from the request. Example: Enabled
                // true while excluded leads to SetExcluded(false) and an "enabled" message;
                // Enabled false while not excluded leads to the method being excluded.
                if (input.Enabled == blob.IsExcluded(paymentMethodId))
                {
                    blob.SetExcluded(paymentMethodId, !input.Enabled);
                    changes.Add(definition.DisplayName + " is now " + (input.Enabled ? "enabled" : "disabled"));
                }
                if (config.PaymentLinkFormat != input.PaymentLinkFormat)
                {
                    config.PaymentLinkFormat = input.PaymentLinkFormat;
                    changes.Add("Payment link format updated");
                }
                // With no changes no message is set, but the store is still saved below.
                if (changes.Count > 0)
                    TempData.SetStatusMessageModel(new StatusMessageModel
                    {
                        Message = string.Join(". ", changes) + ".",
                        Severity = StatusMessageModel.StatusSeverity.Success
                    });
            }
            // Both branches reach here; in the add branch the blob is written back unchanged.
            store.SetPaymentMethodConfig(handlers[paymentMethodId], config);
            store.SetStoreBlob(blob);
            await Get<StoreRepository>().UpdateStore(store);
            Get<EventAggregator>().Publish(new ChainSettingsChanged { PluginId = context.PluginId });
            // A redirect after saving means a browser refresh does not resubmit the form.
            return RedirectToAction(nameof(GetStorePaymentMethod), new { storeId = store.Id, paymentMethodId });
        }
    }
}
