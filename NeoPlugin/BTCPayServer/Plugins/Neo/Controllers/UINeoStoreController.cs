/*
 * Serves Neo settings pages for one store, with all actions inherited from
 * ChainStoreControllerBase.
 */
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Client;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains;
using BTCPayServer.Plugins.Chains.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NBitcoin;
using NBXplorer;

namespace BTCPayServer.Plugins.Neo.Controllers;

/// <summary>
/// Requires a cookie login with the store-settings permission. The antiforgery filter rejects POST
/// and other unsafe requests that lack a valid token.
/// </summary>
[Route("stores/{storeId}/neo")]
[Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
[Authorize(AuthenticationSchemes = AuthenticationSchemes.Cookie)]
[AutoValidateAntiforgeryToken]
public class UINeoStoreController : ChainStoreControllerBase<NeoPlugin>
{
}
