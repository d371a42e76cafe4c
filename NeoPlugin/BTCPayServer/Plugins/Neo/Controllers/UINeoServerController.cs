/*
 * Exposes server settings pages for one Neo chain, with all actions inherited from
 * ChainServerControllerBase.
 */
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Client;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using NBitcoin;
using Newtonsoft.Json;
using NBXplorer;
using NBXplorer.Client;

namespace BTCPayServer.Plugins.Neo.Controllers;

/// <summary>
/// Both Authorize attributes must pass, so a request needs a cookie login and the server-settings
/// permission.
/// </summary>
[Route("server/neo/{chainId}")]
[Authorize(Policy = Policies.CanModifyServerSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
[Authorize(AuthenticationSchemes = AuthenticationSchemes.Cookie)]
public class UINeoServerController : ChainServerControllerBase<NeoPlugin>
{
}
