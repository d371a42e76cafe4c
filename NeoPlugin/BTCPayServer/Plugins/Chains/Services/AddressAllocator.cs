/*
 * Each claim is a JSON row in the Settings table, keyed by payment method and by address, invoice
 * or reference, and both allocation methods write their rows inside one PostgreSQL transaction
 * that takes an advisory lock first. Allocate and AllocateShared return the claim an invoice
 * already has, then sweep old rows, then write new claim rows. A claim counts as held when
 * IsReserved finds its invoice still payable or Rests finds a recent payment. GetUsedAddresses,
 * OpenClaims and CurrentClaim read the same rows without locking. The only state kept in memory is
 * the per-instance record of when each payment method was last swept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BTCPayServer.Client;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Logging;
using BTCPayServer.Payments;
using BTCPayServer.Plugins.Chains.Solana;
using BTCPayServer.Services;
using BTCPayServer.Services.Wallets;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace BTCPayServer.Plugins.Chains.Services;

/// <summary>
/// Keeps an allocated address to a single invoice, across every payment method of a chain, and for as
/// long as the invoice can still be paid.
///
/// <para>Claims are settings rows keyed by the address, by the invoice and, for a shared address, by the
/// reference. Each claim records the store that owns the invoice, and an invoice's claim is only ever
/// returned to that store.</para>
/// </summary>
public sealed class AddressAllocator
{
    /// <summary>How long past its monitoring expiration an invoice still holds its address. Also the
    /// default for <see cref="RestAfterPayment"/>.</summary>
    internal static readonly TimeSpan ReuseGrace = TimeSpan.FromMinutes(15);

    /// <summary>How long past <see cref="ReuseGrace"/> an expired invoice or reference claim row is kept
    /// before <see cref="Sweep"/> deletes it.</summary>
    internal static readonly TimeSpan SweepAfter = TimeSpan.FromHours(1);

    /// <summary>How often sweeping runs, per payment method.</summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Each method creates its own contexts from this factory, so no context or tracked entity
    /// lives between calls.
    /// </summary>
    private readonly ApplicationDbContextFactory _contextFactory;

    /// <summary>
    /// Sweep reads and writes this map, keyed by payment method id with ordinal comparison; it
    /// lives in this instance only.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastSweep;

    public AddressAllocator(ApplicationDbContextFactory factory)
    {
        _contextFactory = factory;
        // The rest after a payment starts equal to the reuse grace, 15 minutes, and can be changed
        // through the internal setter.
        RestAfterPayment = ReuseGrace;
        _lastSweep = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>
    /// How long an invoice's address stays with it after a payment reached it. Zero or less disables this.
    /// </summary>
    internal TimeSpan RestAfterPayment { get; set; }

    /// <param name="addresses">The addresses BTCPay computed for the invoice, for this chain.</param>
    /// <param name="createdAt">The invoice creation time.</param>
    /// <param name="monitoringExpiration">When the invoice stops being monitored.</param>
    /// <returns>
    /// The address the invoice already holds, when it has one. Otherwise the first candidate no other
    /// invoice holds, now claimed for the invoice, or <c>null</c> when every candidate is held.
    /// </returns>
    public async Task<string?> Allocate(ChainDefinition chain, PaymentMethodId pmi, string storeId, string invoiceId, IEnumerable<string> addresses, DateTimeOffset? createdAt, DateTimeOffset? monitoringExpiration, long? newestBlockSeen)
    {
        // Both ids go into settings keys, so a null or empty id throws before any database work.
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        ArgumentException.ThrowIfNullOrEmpty(invoiceId);

        // Pairs of display form and normalised key, in input order; addresses that fail
        // normalisation are skipped and a later address with an already-seen key is dropped, so
        // the first spelling wins.
        var candidates = new List<(string Address, string Key)>();
        foreach (var address in addresses)
        {
            if (!AddressRules.TryNormalize(chain, address, out var displayed, out var key))
                continue;
            if (candidates.All(c => c.Key != key))
                candidates.Add((displayed, key));
        }

        // The chain's other payment method ids, used to find claims that other methods hold on the
        // same address key.
        var others = chain.PaymentMethods
            .Select(chain.PaymentMethodId)
            .Where(other => other != pmi)
            .ToArray();
        // This context only supplies the execution strategy; the delegate may be run more than
        // once, so it opens a fresh context and transaction on each attempt.
        await using var strategyContext = _contextFactory.CreateContext();
        // Every allocation on a chain is serialised by an advisory lock held for the transaction.
        return await strategyContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var context = _contextFactory.CreateContext();
            await using var transaction = await context.Database.BeginTransactionAsync();
            // The lock is keyed by the chain id, so allocations for every payment method of the
            // chain wait on each other; hashtextextended with seed 0 turns the text into the
            // 64-bit lock key, and the lock is released when the transaction ends.
            var lockKey = $"Chains.Reservations.{chain.Id}";
            await context.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({lockKey}, 0))");
            // The lookup runs under the lock, so no other allocation on this chain can add this
            // invoice's row between this read and the insert below.
            var invoiceKey = InvoiceKey(pmi, invoiceId);
            var exists = await context.Settings
                .AsNoTracking()
                .SingleOrDefaultAsync(s => s.Id == invoiceKey);
            if (exists is not null)
            {
                var earlier = JsonConvert.DeserializeObject<Claim>(exists.Value)!;
                // Throwing here disposes the transaction without committing, which rolls it back
                // and releases the lock.
                if (earlier.StoreId != storeId)
                    throw new InvalidOperationException("The invoice address belongs to a different store.");
                // A reference on the stored claim means the invoice was given a shared address by
                // AllocateShared.
                if (earlier.Reference is not null)
                    throw new InvalidOperationException("The invoice reserved an address of its own before; it cannot share one now.");
                await transaction.CommitAsync();
                return earlier.Address;
            }

            // One timestamp is used for every held check in this call, so all candidates are
            // judged at the same instant.
            var now = DateTimeOffset.UtcNow;
            // Sweep runs inside this transaction, so its deletions commit or roll back with the
            // new claim.
            await Sweep(context, pmi, now);
            var checkpoint = await Checkpoint(context, chain);
            var newestBefore = NewestBlockBefore(chain, checkpoint, newestBlockSeen);
            // Indexing this lookup with a key that has no claims gives an empty sequence, not an
            // exception.
            var elsewhere = await ClaimsInOtherCurrencies(context, others, candidates.Select(c => c.Key));
            // Descending on a boolean puts true first, and the ordering is stable: with candidates
            // A and B where this invoice already holds B in another payment method, B is tried
            // first and A keeps its place otherwise.
            foreach (var (address, key) in candidates.OrderByDescending(c => elsewhere[c.Key].Any(held => held.InvoiceId == invoiceId)))
            {
                var addressKey = AddressKey(pmi, key);
                var exact = await context.Settings
                    .AsNoTracking()
                    .SingleOrDefaultAsync(s => s.Id == addressKey);
                // A held claim on this payment method's address row blocks the candidate,
                // whichever invoice it belongs to.
                if (exact is not null && await IsHeld(context, JsonConvert.DeserializeObject<Claim>(exact.Value)!, now))
                    continue;
                // Claims by other invoices in the chain's other payment methods also block it;
                // this invoice's own claims there do not.
                if (await AnyHeld(context, elsewhere[key].Where(held => held.InvoiceId != invoiceId), now))
                    continue;
                // The mark is the earliest of the newest block before the invoice and the marks this
                // invoice already holds on the address in its other payment methods.
                long? after = newestBefore;
                // Example: newestBefore 1000 and marks 950 and 1020 give 950; any null mark makes
                // the result null, counting from the start.
                foreach (var held in elsewhere[key].Where(held => held.InvoiceId == invoiceId))
                    after = EarlierMark(after, held.AfterBlock);

                // The same JSON goes into the address row and the invoice row, so both lookups
                // return identical claims.
                var claim = JsonConvert.SerializeObject(new Claim(storeId, invoiceId, address, key, createdAt, monitoringExpiration, AfterBlock: after));
                // The address row replaces any claim a released invoice left on it.
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $"INSERT INTO \"Settings\" (\"Id\", \"Value\") VALUES ({addressKey}, {claim}::jsonb)\nON CONFLICT (\"Id\") DO UPDATE SET \"Value\" = EXCLUDED.\"Value\"");
                // A plain insert with no conflict handling: the lookup above found no invoice row
                // while the lock was held.
                await context.Database.ExecuteSqlInterpolatedAsync(
                    $"INSERT INTO \"Settings\" (\"Id\", \"Value\") VALUES ({invoiceKey}, {claim}::jsonb)");
                // Committing writes both rows together and releases the advisory lock.
                await transaction.CommitAsync();
                return address;
            }

            // No candidate address is free.
            await transaction.CommitAsync();
            // Nothing but a possible sweep was written; the commit keeps those deletions and ends
            // the lock.
            return null;
        });
    }

    /// <summary>The block an invoice's payments are counted after, taken from the listener checkpoint and
    /// the newest block seen, put back by the finality window.</summary>
    internal static long? NewestBlockBefore(ChainDefinition chain, long? checkpoint, long? newestBlockSeen)
    {
        // With no newest block seen, the checkpoint is returned as it is, which may be null.
        if (newestBlockSeen is not long seen)
            return checkpoint;
        // Example: newest block 1000 with 32 finality blocks gives 968.
        var inRange = seen - chain.FinalityBlocks;
        // A checkpoint in step with the newest block seen means the listener is caught up, so the later of
        // the two stands; otherwise the earlier one does.
        if (checkpoint is not long cp)
            return inRange;
        // With checkpoint 990, seen 1000 and finality 32: when InStep holds the result is max(990,
        // 968) = 990; with checkpoint 500 and InStep false it is min(500, 968) = 500.
        return ChainPosition.InStep(cp, seen, chain.SyncTolerance)
            ? Math.Max(cp, inRange)
            : Math.Min(cp, inRange);
    }

    /// <summary>The earlier of two claim marks, where either may be unknown and unknown wins.</summary>
    internal static long? EarlierMark(long? mark, long? held)
        => mark is long a && held is long b ? Math.Min(a, b) : null;

    /// <summary>
    /// Reads the chain's listener state row and returns its last block index, or null when the row
    /// is missing or deserialises to null.
    /// </summary>
    private static async Task<long?> Checkpoint(ApplicationDbContext context, ChainDefinition chain)
    {
        var id = ChainStateStore.ListenerStateKey(chain);
        var row = await context.Settings.AsNoTracking().SingleOrDefaultAsync(s => s.Id == id);
        return row is null ? null : JsonConvert.DeserializeObject<ListenerState>(row.Value)?.LastBlockIndex;
    }

    /// <summary>
    /// Claims this chain's shared address for an invoice under a new reference. Returns the address and
    /// its reference, the ones the invoice already holds when it has a claim, or <c>null</c> when none of
    /// <paramref name="addresses"/> is a valid address.
    /// </summary>
    public async Task<(string Address, string Reference)?> AllocateShared(ChainDefinition chain, PaymentMethodId pmi, string storeId, string invoiceId, IEnumerable<string> addresses, Func<string> newReference, DateTimeOffset? createdAt, DateTimeOffset? monitoringExpiration)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeId);
        ArgumentException.ThrowIfNullOrEmpty(invoiceId);

        // The first address that normalises becomes the shared one; its key is not kept, because
        // the claim key is built from the address and the reference.
        string? shared = null;
        foreach (var address in addresses)
        {
            if (AddressRules.TryNormalize(chain, address, out var displayed, out _))
            {
                shared = displayed;
                break;
            }
        }
        // Returns before any database access when no address is valid.
        if (shared is null)
            return null;

        await using var strategyContext = _contextFactory.CreateContext();
        // The delegate returns either the stored claim or the new one, and the tuple is built
        // after the strategy finishes.
        var claim = await strategyContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var context = _contextFactory.CreateContext();
            await using var transaction = await context.Database.BeginTransactionAsync();
            // This lock is keyed by the payment method id, so it makes shared allocations of one
            // payment method wait on each other.
            var lockKey = $"Chains.Reservations.{pmi}";
            await context.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({lockKey}, 0))");

            var invoiceKey = InvoiceKey(pmi, invoiceId);
            var exists = await context.Settings
                .AsNoTracking()
                .SingleOrDefaultAsync(s => s.Id == invoiceKey);
            if (exists is not null)
            {
                var earlier = JsonConvert.DeserializeObject<Claim>(exists.Value)!;
                if (earlier.StoreId != storeId)
                    throw new InvalidOperationException("The invoice address belongs to a different store.");
                // A null reference on the stored claim means the invoice holds an address of its
                // own from Allocate.
                if (earlier.Reference is null)
                    throw new InvalidOperationException("The invoice reserved an address of its own before; it cannot share one now.");
                await transaction.CommitAsync();
                // The stored claim is returned as it is: the passed addresses, times and reference
                // factory are not used, and no sweep runs.
                return earlier;
            }

            var now = DateTimeOffset.UtcNow;
            await Sweep(context, pmi, now);

            // The factory is called once per attempt, so a rerun of the delegate asks for a new
            // reference.
            var reference = newReference();
            // With no expiration given, the claim expires a day from now; Sweep can then delete
            // its rows once they are more than 1 hour 15 minutes past that.
            var claimed = new Claim(storeId, invoiceId, shared, SolanaAddress.SharedKey(shared, reference), createdAt, monitoringExpiration ?? now.AddDays(1), reference);
            var json = JsonConvert.SerializeObject(claimed);
            var referenceKey = ReferenceKey(pmi, reference);
            // A plain insert: a reference already stored for this payment method collides on the
            // Id and fails, rolling the transaction back.
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO \"Settings\" (\"Id\", \"Value\") VALUES ({referenceKey}, {json}::jsonb)");
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO \"Settings\" (\"Id\", \"Value\") VALUES ({invoiceKey}, {json}::jsonb)");
            await transaction.CommitAsync();
            return claimed;
        });
        // Reference is non-null here, since both the stored-claim path and the new claim carry
        // one.
        return (claim.Address, claim.Reference!);
    }

    /// <summary>
    /// The claims the chain's other payment methods hold on the given address keys, looked up by key.
    /// </summary>
    private static async Task<ILookup<string, Claim>> ClaimsInOtherCurrencies(ApplicationDbContext context, PaymentMethodId[] others, IEnumerable<string> keys)
    {
        // Every key crossed with every other payment method: 3 keys and 2 other methods give 6
        // ids; with no ids the query is skipped.
        var ids = keys.SelectMany(key => others.Select(other => AddressKey(other, key))).ToArray();
        var rows = new List<Claim>();
        if (ids.Length != 0)
        {
            foreach (var row in await context.Settings
                .AsNoTracking()
                .Where(s => ids.Contains(s.Id))
                .ToArrayAsync())
            {
                rows.Add(JsonConvert.DeserializeObject<Claim>(row.Value)!);
            }
        }
        // Groups by the key stored inside each claim, so claims from different payment methods on
        // one address fall under the same key.
        return rows.ToLookup(claim => claim.Key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Stops at the first held claim; each check may run two queries, for the invoice and for its
    /// payments.
    /// </summary>
    private async Task<bool> AnyHeld(ApplicationDbContext context, IEnumerable<Claim> claims, DateTimeOffset now)
    {
        foreach (var claim in claims)
        {
            if (await IsHeld(context, claim, now))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The addresses in <paramref name="addresses"/>, in their normalised form, that an invoice still
    /// holds in any of the chain's payment methods.
    /// </summary>
    public async Task<HashSet<string>> GetUsedAddresses(ChainDefinition chain, IEnumerable<string> addresses)
    {
        // Maps each settings id to the display form, one entry per payment method of the chain;
        // when two addresses share a key the later display form replaces the earlier.
        var keys = new Dictionary<string, string>();
        foreach (var address in addresses)
        {
            if (!AddressRules.TryNormalize(chain, address, out var displayed, out var key))
                continue;
            foreach (var pmd in chain.PaymentMethods)
                keys[AddressKey(chain.PaymentMethodId(pmd), key)] = displayed;
        }
        var used = new HashSet<string>(StringComparer.Ordinal);
        // With no valid address the empty set is returned without opening a context.
        if (keys.Count == 0)
            return used;

        await using var context = _contextFactory.CreateContext();
        var ids = keys.Keys.ToArray();
        var rows = await context.Settings
            .AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToArrayAsync();
        var now = DateTimeOffset.UtcNow;
        // A held claim in any payment method marks its address used; the set removes repeats
        // across methods.
        foreach (var row in rows)
        {
            var claim = JsonConvert.DeserializeObject<Claim>(row.Value)!;
            if (await IsHeld(context, claim, now))
                used.Add(keys[row.Id]);
        }
        return used;
    }

    /// <summary>
    /// The open claims of one payment method: those stored under an address and those stored under a
    /// reference.
    /// </summary>
    internal async Task<Claim[]> OpenClaims(PaymentMethodId pmi)
    {
        await using var context = _contextFactory.CreateContext();
        var prefix = AddressPrefix(pmi);
        var references = ReferencePrefix(pmi);
        // Only address and reference rows are read; invoice rows duplicate these claims and are
        // left out.
        var rows = await context.Settings
            .AsNoTracking()
            .Where(s => s.Id.StartsWith(prefix) || s.Id.StartsWith(references))
            .ToArrayAsync();
        if (rows.Length == 0)
            return [];

        var claims = rows
            .Select(row => JsonConvert.DeserializeObject<Claim>(row.Value)!)
            .ToArray();
        // Statuses for all claims are loaded in one query; invoices that no longer exist are
        // simply absent from the dictionary.
        var ids = claims.Select(c => c.InvoiceId).Distinct().ToArray();
        var invoices = await context.Invoices
            .AsNoTracking()
            .Where(invoice => ids.Contains(invoice.Id))
            .Select(invoice => new { invoice.Id, invoice.Status })
            .ToDictionaryAsync(invoice => invoice.Id, invoice => invoice.Status);
        var now = DateTimeOffset.UtcNow;
        var open = new List<Claim>(rows.Length);
        foreach (var claim in claims)
        {
            var known = invoices.TryGetValue(claim.InvoiceId, out var status);
            // When IsOpen cannot decide, IsReserved loads the invoice and judges it by its own
            // status and expiration.
            if (IsOpen(claim.MonitoringExpiration, known, status, now) is bool decided ? decided :
                await IsReserved(context, claim, now))
                open.Add(claim);
        }
        return open.ToArray();
    }

    /// <summary>Whether a claim is open, when that can be decided from its expiration and its invoice's
    /// status. A claim whose invoice is gone is open until its expiration; <c>null</c> means a saved
    /// invoice has no expiration on the claim or an unknown status, and must be loaded.</summary>
    internal static bool? IsOpen(DateTimeOffset? monitoringExpiration, bool saved, string? status, DateTimeOffset now)
    {
        // The invoice is gone: the claim is open until its stored expiration, and open for good
        // when it has none.
        if (!saved)
            return monitoringExpiration is not DateTimeOffset expires || expires > now;
        // The status string is parsed ignoring case, and IsDefined rejects numbers outside the
        // enum; the expiration used is the one stored on the claim.
        if (monitoringExpiration is DateTimeOffset expiration &&
            Enum.TryParse(status, true, out InvoiceStatus invoiceStatus) && Enum.IsDefined(invoiceStatus))
            return ShouldReserve(invoiceStatus, expiration + ReuseGrace, now);
        return null;
    }

    /// <summary>The claim stored under this key, or <c>null</c> when nothing is.</summary>
    internal async Task<Claim?> CurrentClaim(PaymentMethodId pmi, string key)
    {
        await using var context = _contextFactory.CreateContext();
        // A shared key splits into address and reference and is found under the reference row; any
        // other key is read from the address row.
        var id = SolanaAddress.TrySplitSharedKey(key, out _, out var reference)
            ? ReferenceKey(pmi, reference)
            : AddressKey(pmi, key);
        var row = await context.Settings
            .AsNoTracking()
            .SingleOrDefaultAsync(s => s.Id == id);
        // Null when no row exists for the key.
        return row is null ? null : JsonConvert.DeserializeObject<Claim>(row.Value);
    }

    /// <summary>
    /// Deletes invoice and reference claim rows whose monitoring expiration is older than
    /// <see cref="ReuseGrace"/> plus <see cref="SweepAfter"/>, at most once per <see cref="SweepInterval"/>
    /// for each payment method.
    /// </summary>
    private async Task Sweep(ApplicationDbContext context, PaymentMethodId pmi, DateTimeOffset now)
    {
        var sweepKey = pmi.ToString();
        // The timestamp is stored before deleting, so a failed delete still waits a full interval
        // before the next try.
        if (_lastSweep.TryGetValue(sweepKey, out var last) && now - last < SweepInterval)
            return;
        _lastSweep[sweepKey] = now;

        var invoices = InvoicePrefix(pmi);
        var references = ReferencePrefix(pmi);
        // Example: now 12:00 gives 10:45, so invoice and reference rows that expired before 10:45
        // are deleted; address rows are not swept and are overwritten by a later claim instead.
        var oldestExpiration = now - ReuseGrace - SweepAfter;
        // A timestamp absent from the row's format cannot be compared in the database, and a row nothing
        // can age is kept rather than guessed at.
        await context.Database.ExecuteSqlInterpolatedAsync(
            $"""
            DELETE FROM "Settings"
            WHERE CASE
                WHEN (starts_with("Id", {invoices}) OR starts_with("Id", {references})) AND ("Value"->>'MonitoringExpiration') IS NOT NULL
                THEN ("Value"->>'MonitoringExpiration')::timestamptz < {oldestExpiration}
                ELSE FALSE
            END
            """);
    }

    /// <summary>
    /// An address stays held while its invoice can still be paid, and also while a recent payment
    /// is resting on it.
    /// </summary>
    private async Task<bool> IsHeld(ApplicationDbContext context, Claim claim, DateTimeOffset now)
    {
        if (await IsReserved(context, claim, now))
            return true;
        return await Rests(context, claim.InvoiceId, now);
    }

    /// <summary>
    /// Whether a payment reached this invoice recently enough to keep the address with it.
    /// </summary>
    private async Task<bool> Rests(ApplicationDbContext context, string invoiceId, DateTimeOffset now)
    {
        // Zero or a negative rest turns the payment check off, with no query.
        if (RestAfterPayment <= TimeSpan.Zero)
            return false;
        // All payment creation times of the invoice are loaded and the latest is taken in memory.
        var lastPayment = (await context.Payments
            .AsNoTracking()
            .Where(p => p.InvoiceDataId == invoiceId)
            .Select(p => p.Created)
            .ToListAsync())
            .Max();
        return StillRests(lastPayment, RestAfterPayment, now);
    }

    /// <summary>
    /// Example: last payment 12:00 with a 15 minute rest holds at 12:10 and not at 12:15, since the
    /// comparison is strict.
    /// </summary>
    internal static bool StillRests(DateTimeOffset? lastPayment, TimeSpan rest, DateTimeOffset now)
        => lastPayment is DateTimeOffset payment && payment + rest > now;

    private static async Task<bool> IsReserved(ApplicationDbContext context, Claim claim, DateTimeOffset now)
    {
        // Loads the invoice itself, since its blob carries the current status and expiration.
        var invoice = await context.Invoices
            .AsNoTracking()
            .SingleOrDefaultAsync(i => i.Id == claim.InvoiceId);
        // A claim whose invoice is gone is held until its expiration, and for good when it has none.
        if (invoice is null)
            return claim.MonitoringExpiration is not DateTimeOffset expiration || expiration > now;
        // When the invoice exists, its blob's status and expiration are used rather than the
        // values stored on the claim.
        var blob = invoice.GetBlob();
        // Example: an expired invoice whose monitoring ended at 12:00 stays reserved until 12:15,
        // the end of the reuse grace.
        return ShouldReserve(blob.Status, blob.MonitoringExpiration + ReuseGrace, now);
    }

    /// <summary>
    /// Whether an invoice in <paramref name="status"/> with <paramref name="monitoringExpiration"/> may
    /// still be paid: a new or processing one, and an expired one that is still monitored.
    /// </summary>
    internal static bool ShouldReserve(InvoiceStatus status, DateTimeOffset monitoringExpiration, DateTimeOffset now)
        => status is InvoiceStatus.New or InvoiceStatus.Processing ||
           (status == InvoiceStatus.Expired && monitoringExpiration > now);

    /// <param name="AfterBlock">
    /// The block a payment must be found past for this invoice to count it. <c>null</c> counts from the
    /// start.
    /// </param>
    internal sealed record Claim(string StoreId, string InvoiceId, string Address, string Key, DateTimeOffset? CreatedAt = null, DateTimeOffset? MonitoringExpiration = null, string? Reference = null, long? AfterBlock = null);

    /// <summary>
    /// Address rows are keyed by the normalised key, so two spellings of one address share a row
    /// per payment method.
    /// </summary>
    private static string AddressKey(PaymentMethodId pmi, string key) => $"Chains.{pmi}.Address.{key}";

    private static string InvoiceKey(PaymentMethodId pmi, string invoiceId) => $"Chains.{pmi}.Invoice.{invoiceId}";

    private static string ReferenceKey(PaymentMethodId pmi, string reference) => $"Chains.{pmi}.Reference.{reference}";

    /// <summary>
    /// The three prefixes must stay equal to the starts of the keys built above, or OpenClaims and
    /// Sweep will not match the rows.
    /// </summary>
    private static string AddressPrefix(PaymentMethodId pmi) => $"Chains.{pmi}.Address.";

    private static string InvoicePrefix(PaymentMethodId pmi) => $"Chains.{pmi}.Invoice.";

    private static string ReferencePrefix(PaymentMethodId pmi) => $"Chains.{pmi}.Reference.";
}
