namespace BTCPayServer.Plugins.Chains;

/// <summary>Controller/action names of a plugin's pay page.</summary>
public sealed record PayPageRoute(string Controller, string Action, bool ButtonOnly = false);
