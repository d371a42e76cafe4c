/*
 * Groups the chains one plugin settles on with its id, display and navigation names, view prefix
 * and optional pay-page route.
 */
namespace BTCPayServer.Plugins.Chains;

/// <summary>One per loaded chain plugin.</summary>
public sealed record ChainPluginDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string NavKey { get; init; }
    public required string ViewPrefix { get; init; }
    public required IReadOnlyList<ChainDefinition> Chains { get; init; }
    public PayPageRoute? PayPage { get; init; }
}
