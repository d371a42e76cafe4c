namespace BTCPayServer.Plugins.Chains;

/// <summary>Administrator configuration for one plugin.</summary>
public sealed class ChainServerSettings
{
    /// <summary>The chains' shared JSON-RPC URL.</summary>
    public string? JsonRpcUri { get; set; }
}
