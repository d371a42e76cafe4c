namespace BTCPayServer.Plugins.Chains.Solana;

/// <summary>
/// Four states for a Solana signature; OnItsWay is zero, the default.
/// </summary>
public enum SolanaSignatureState
{
    OnItsWay,

    Landed,

    Failed,

    Expired,
}
