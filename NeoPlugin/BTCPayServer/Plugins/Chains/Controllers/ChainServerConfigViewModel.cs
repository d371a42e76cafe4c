/*
 * Holds one plugin's and chain's identifiers, a display name, and default and current JSON-RPC
 * endpoint strings.
 */
namespace BTCPayServer.Plugins.Chains.Controllers;

public class ChainServerConfigViewModel
{
    public string PluginId { get; set; } = null!;
    public string ChainId { get; set; } = null!;
    public string DisplayName { get; set; }
    public string DefaultJsonRpcUris { get; set; }
    public string JsonRpcUri { get; set; }
}
