/*
 * Holds the data passed between the settings page and its controller: a view model filled by the
 * GET action with method, node and token status plus one entry per watched address, and an input
 * model bound from the posted form. The POST action reads Address for the add path, and reads
 * Enabled and PaymentLinkFormat otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
namespace BTCPayServer.Plugins.Chains.Controllers
{
    /// <summary>
    /// Init-only; the required members must be set in the object initializer that builds it.
    /// </summary>
    public class EditChainPaymentMethodViewModel
    {
        public required string PluginNavKey { get; init; }
        public required string PluginDisplayName { get; init; }
        public required string DisplayName { get; init; }
        public required string ChainDisplayName { get; init; }
        public required string AddressPlaceholder { get; init; }
        public required string Currency { get; init; }
        public required bool IsEvm { get; init; }
        /// <summary>
        /// Not required, so it is false unless set.
        /// </summary>
        public bool IsNear { get; init; }
        /// <summary>
        /// Whether this method receives at the address shown in its settings.
        /// False where the link format derives an address of its own for every invoice.
        /// </summary>
        public bool SharesAddresses { get; init; }
        public string? Address { get; init; }
        public bool Enabled { get; init; }
        public Payments.PaymentLinkFormat PaymentLinkFormat { get; init; }
        /// <summary>
        /// Starts as an empty array so the view can loop over it without a null check.
        /// </summary>
        public AddressViewModel[] Addresses { get; init; } = [];
        public bool NodeAvailable { get; init; }
        public string? NodeError { get; init; }
        /// <summary>
        /// Both block heights are null when the node has no summary for the chain.
        /// </summary>
        public long? LatestBlockOnNode { get; init; }
        public long? LatestBlockScanned { get; init; }
        public bool WholeUnits { get; init; }
        /// <summary>
        /// Null when the token check found no problem.
        /// </summary>
        public string? TokenProblem { get; init; }
        public class AddressViewModel
        {
            public required string Value { get; init; }
            /// <summary>False once the address has been used.</summary>
            public bool Available { get; init; }
            /// <summary>
            /// Note returned by the chain check for this address, or null.
            /// </summary>
            public string? Note { get; init; }
        }
    }
    public class EditChainPaymentMethodInputModel
    {
        /// <summary>
        /// May hold several addresses separated by commas, semicolons or whitespace.
        /// </summary>
        public string? Address { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// A bound enum can hold an undefined numeric value, which is why the controller checks
        /// Enum.IsDefined.
        /// </summary>
        public Payments.PaymentLinkFormat PaymentLinkFormat { get; set; }
    }
}
