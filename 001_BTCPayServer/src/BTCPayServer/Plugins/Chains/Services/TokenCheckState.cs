namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// The three possible outcomes of checking a token.
/// </summary>
public enum TokenCheckState
{
    Verified,

    Mismatch,

    Unknown,
}
