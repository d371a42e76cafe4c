/*
 * Finds incoming payments to watched Solana wallets, checks payout addresses, builds unsigned
 * payments for a customer's wallet and follows pending ones, all through JSON-RPC calls on one
 * shared client. A scan groups the watched keys by wallet, lists the finalized signatures of each
 * wallet and of its token accounts page by page, and fetches each listed transaction once. The
 * decoded transaction is remembered in `read` and credited to the first open invoice whose
 * reference it names. Preparing a payment reads every account involved in one call, checks
 * balances against the fee and the chain's minimum balance, and signs nothing. The caches of token
 * programs, token account addresses, fetched transactions and failed fetch counts are concurrent
 * dictionaries, and the blockhash and minimum balance are whole records swapped with `Volatile`,
 * so calls may overlap.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BTCPayServer.Plugins.Chains.Services;
using Microsoft.Extensions.Logging;
using NeoPaymentWatcher.Chains;

namespace BTCPayServer.Plugins.Chains.Solana
{
    /// <summary>
    /// Speaks the Solana JSON-RPC protocol over a chain's whole list of node addresses.
    /// <para>
    /// Payments are not found by reading blocks: the finalized signatures listed for each watched
    /// wallet, and for its account of each watched token, are read instead, and every transaction
    /// they name is fetched and decoded once. A payment is matched to an open invoice by the
    /// reference account its transaction carries.
    /// </para>
    /// </summary>
    public sealed class SolanaChainClient(ChainProfile chain, ILogger<SolanaChainClient> logger) :
        IChainClient, IRangeScanner, IDestinationChecker
    {
        /// <summary>
        /// Every node call in this class goes through this one client.
        /// </summary>
        private readonly JsonRpcClient rpc = new(chain.RpcUrls, logger);
        /// <summary>
        /// Maps a token's mint to the program that owns it; filled by TokenProgramAsync, and
        /// nothing here removes an entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> tokenPrograms = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a wallet and mint to the wallet's associated token account address, which depends
        /// only on these two and the token program, so it is derived once per pair.
        /// </summary>
        private readonly ConcurrentDictionary<(string Wallet, string Mint), string> tokenAccounts = new();
        /// <summary>
        /// Maps a signature to its slot and decoded transaction, or to a null transaction once
        /// fetching it was given up on; a null entry keeps that signature from being fetched again.
        /// ScanAsync drops entries below the start of each scan.
        /// </summary>
        private readonly ConcurrentDictionary<string, (uint Slot, JsonElement? Transaction)> read = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts, per signature, the fetches that came back empty; cleared when the transaction
        /// arrives or is given up on.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> missing = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaced as a whole record, never changed in place, so a reader sees either the old pair
        /// or the new one.
        /// </summary>
        private Cached<RecentBlockhash>? blockhash;
        private Cached<ulong>? minimumBalance;

        // The sizes below are fixed by the chain, not by this software.
        internal const string MainnetGenesis = "5eykt4UsFv8P8NJdTREpY1vzqKqZKvdpKuc147dw2N9d";
        /// <summary>
        /// VerifyNetworkAsync compares against this for every network name other than "mainnet".
        /// </summary>
        internal const string DevnetGenesis = "EtWTRABZaYq6iMfeYKouRu166VU2xqa1wcaWoxPkrZBG";
        /// <summary>
        /// Used for the tip, the scan's signature lists and transaction fetches, and single-account
        /// reads in AccountAsync.
        /// </summary>
        internal const string Finalized = "finalized";
        /// <summary>
        /// One SOL is 10^9 lamports, so 1_500_000_000 lamports format as 1.5.
        /// </summary>
        internal const int NativeDecimals = 9;
        /// <summary>
        /// Used where a wallet or a customer is waiting: pending lookups, account reads for a
        /// payment, the blockhash and the block height.
        /// </summary>
        internal const string Confirmed = "confirmed";

        /// <summary>
        /// Fee, in lamports, of a transaction with one signature. Fixed.
        /// </summary>
        internal const ulong SignatureFee = 5000;

        /// <summary>
        /// A remainder below this is checked against the chain's minimum balance for an account;
        /// a larger one is left without asking.
        /// </summary>
        private const ulong SmallRemainder = 10_000_000;

        /// <summary>
        /// How far back from the remembered slot a read is done.
        /// </summary>
        internal const uint Overlap = 150;

        /// <summary>
        /// The first page asked of a history is short, because a scan mostly finds a few new
        /// transactions; the pages after it are <see cref="PageSize"/> long.
        /// </summary>
        private const int FirstPage = 25;

        /// <summary>
        /// How many of a reference's newest transactions are listed while a payment is looked for.
        /// </summary>
        private const int PendingPage = 20;

        /// <summary>
        /// How many of those transactions are decoded before the page is left to the next read.
        /// </summary>
        private const int PendingReads = 5;

        /// <summary>
        /// A page that comes back this full may have older entries after it, so SignaturesAsync
        /// asks again.
        /// </summary>
        private const int PageSize = 1000;

        /// <summary>
        /// The highest transaction version asked for; the node refuses to return a newer one.
        /// </summary>
        private const int MaxTransactionVersion = 1;

        /// <summary>
        /// The node's error code for a transaction newer than MaxTransactionVersion; both fetch
        /// paths catch it instead of failing.
        /// </summary>
        private const int UnsupportedTransactionVersion = -32015;

        public ChainProfile Chain { get; } = chain;

        /// <summary>
        /// A count of slots, not of blocks read: a scan's cost follows the number of signatures
        /// listed for the watched accounts.
        /// </summary>
        public int MaxBlocksPerRange => 500_000;

        public TimeSpan PollInterval => TimeSpan.FromSeconds(2);

        /// <summary>
        /// How many times a transaction still not given back by the node is asked for before
        /// it is given up on. The node may list a transaction a moment before it can return it.
        /// </summary>
        internal int FetchAttempts { get; init; } = 24;

        /// <summary>
        /// Throws instead of returning false, so a node on the wrong cluster stops the caller
        /// before any scan.
        /// </summary>
        public async Task VerifyNetworkAsync(CancellationToken ct)
        {
            var genesis = Chain.Network == "mainnet" ? MainnetGenesis : DevnetGenesis;
            // getGenesisHash takes no parameters, so an empty array is sent.
            var answered = (await rpc.CallAsync("getGenesisHash", Array.Empty<object?>(), ct)).GetString();
            if (answered != genesis)
                throw new InvalidOperationException($"The RPC node is on another Solana cluster (genesis {answered}) than the configured one, {Chain.Network} (genesis {genesis}).");
        }

        /// <summary>
        /// Returns the highest finalized slot, which scans use as the top of their range.
        /// </summary>
        public async Task<uint> GetTipAsync(CancellationToken ct) =>
            // Finalized, so a scan never reads a slot whose outcome may still change.
            (uint)(await rpc.CallAsync("getSlot", [new { commitment = Finalized }], ct)).GetUInt64();

        /// <summary>
        /// Scans one slot without pulling the start back by Overlap; the block's time is the moment
        /// of the scan, as ScanAsync gives it.
        /// </summary>
        public async Task<ScannedBlock> ScanBlockAsync(uint index, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, CancellationToken ct)
        {
            var range = await ScanAsync(index, index, watchedKeys, tokenHashes, ct);
            return new ScannedBlock(index, range.ToTime, range.Transfers);
        }

        /// <summary>
        /// The start is pulled back by Overlap and held at 0: from 1000 reads from 850, from 100
        /// reads from 0. Transactions in the overlap come from `read` instead of being fetched
        /// again, but their transfers are returned again.
        /// </summary>
        public Task<ScannedRange> ScanRangeAsync(uint from, uint to, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, CancellationToken ct) =>
            ScanAsync(from > Overlap ? from - Overlap : 0, to, watchedKeys, tokenHashes, ct);

        /// <summary>
        /// Returns every incoming transfer credited to a watched wallet in slots from through to,
        /// oldest first within each wallet.
        /// </summary>
        private async Task<ScannedRange> ScanAsync(uint from, uint to, IReadOnlySet<string> watchedKeys, IReadOnlySet<string> tokenHashes, CancellationToken ct)
        {
            // Remembered transactions below the start of this scan are no longer needed.
            foreach (var position in read.Where(r => r.Value.Slot < from).Select(r => r.Key).ToArray())
                read.TryRemove(position, out _);

            // Collects the transfers of all wallets; it is returned even when it is empty.
            var transfers = new List<TokenTransfer>();
            // Watches gives one entry per wallet, however many invoice keys share that wallet.
            foreach (var (wallet, watch) in Watches(watchedKeys))
            {
                // The wallet's own history holds its native payments, and its account of each
                // token holds that token's. A transaction listed under both is read once.
                var histories = new List<string>();
                // "native" stands for the chain's own coin, whose payments appear in the wallet's
                // own history.
                if (tokenHashes.Contains("native"))
                    histories.Add(wallet);
                // Every other hash is a mint; TokenAccountAsync throws when it is not a token, and
                // that stops the whole scan.
                foreach (var hash in tokenHashes.Where(t => t != "native"))
                    histories.Add(await TokenAccountAsync(wallet, hash, ct));

                // Keyed by signature, so a transaction listed under the wallet and under a token
                // account is fetched and credited only once.
                var signatures = new Dictionary<string, uint>(StringComparer.Ordinal);
                foreach (var history in histories)
                foreach (var (signature, slot) in await SignaturesAsync(history, from, to, ct))
                    signatures[signature] = slot;

                // Ascending slot order puts older payments ahead of newer ones in the result.
                foreach ((string signature, uint slot) in signatures.OrderBy(s => s.Value))
                {
                    // first is false for a transaction remembered from an earlier scan; the log
                    // lines below are only written when it is true, so an overlap does not repeat
                    // them.
                    var first = !read.TryGetValue(signature, out var remembered);
                    // A remembered null means the fetch was given up on, and the transaction is
                    // skipped.
                    var fetched = first ? await TransactionAsync(signature, slot, ct) : remembered.Transaction;
                    if (fetched is not { } transaction)
                        continue;

                    // Parse is given the wallet and the watched token hashes; only transfers into
                    // that wallet count as incoming.
                    var payment = SolanaTransfers.Parse(transaction, wallet, tokenHashes);
                    if (payment.Incoming.Count == 0)
                        continue;

                    // Keeps the transaction's accounts that are open references for this wallet,
                    // in the transaction's own order with repeats removed, so opened[0] is the
                    // first one named.
                    var opened = payment.Accounts.Where(watch.References.Contains).Distinct(StringComparer.Ordinal).ToList();
                    // With a reference, the payment goes to the shared key of wallet and
                    // reference; without one, it goes to the wallet itself only when the wallet is
                    // watched as a plain key (Reserved); otherwise it goes to no one.
                    var claimed = opened.Count > 0 ? SolanaAddress.SharedKey(wallet, opened[0]) : watch.Reserved ? wallet : null;
                    // A transaction naming several open invoices pays only the first of them.
                    if (first && opened.Count > 1)
                        logger.LogWarning("{Chain}: transaction {Tx} names {Count} open invoices at {Address}; all of it is recorded on the first", Chain.DisplayName, signature, opened.Count, wallet);

                    // The payment reached a watched wallet but neither an open reference nor a
                    // plain watch claims it.
                    if (claimed is null)
                    {
                        if (first)
                            logger.LogInformation("{Chain}: transaction {Tx} paid {Address} without the reference of an open invoice; it is not matched to one", Chain.DisplayName, signature, wallet);
                        continue;
                    }
                    // Block time is in seconds and the transfer wants milliseconds; a transaction
                    // with no block time is stamped with the current time instead.
                    var milliseconds = (payment.BlockTime ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()) * 1000;
                    // One record per incoming transfer, told apart within the transaction by its
                    // account index, all credited to the same claimed key.
                    foreach (var received in payment.Incoming)
                        transfers.Add(new TokenTransfer(TxId: signature, received.AccountIndex, BlockIndex: slot, milliseconds, received.TokenHash, received.From, claimed, received.Amount));
                }
            }
            // ToTime is the moment the scan ends, not the block time of slot to.
            return new ScannedRange(to, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), transfers);
        }

        /// <summary>
        /// Decimals come from the mint account the node parses; the symbol is left empty for a
        /// token, as the chain has no symbol to read.
        /// </summary>
        public async Task<TokenInfo> GetTokenInfoAsync(string tokenHash, CancellationToken ct)
        {
            if (tokenHash == "native")
                return new TokenInfo(tokenHash, Chain.NativeSymbol, NativeDecimals);

            // Read at finalized commitment, so a mint created moments ago may not be found yet.
            var account = await AccountAsync(tokenHash, ct);
            if (account is not { } token
                || !(token.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                   && data.TryGetProperty("parsed", out var parsed)
                   && parsed.TryGetProperty("info", out var info)
                   && info.TryGetProperty("decimals", out var decimals)))
                throw new InvalidOperationException($"{tokenHash} is not a token on Solana {Chain.Network}.");

            // Any mint whose parsed data carries decimals is accepted here, whichever program owns
            // it.
            return new TokenInfo(tokenHash, Symbol: "", decimals.GetInt32());
        }

        /// <summary>
        /// The address in the one form it is compared in; the key is that same form.
        /// </summary>
        public bool TryCanonicalizeAddress(string input, out string canonical, out string key)
        {
            // A failed parse still sets the key to whatever canonical holds.
            var ok = SolanaAddress.TryNormalize(input, out canonical);
            key = canonical;
            return ok;
        }

        /// <summary>
        /// Returns a refusal with a reason, an acceptance with a warning, or DestinationCheck.Fine.
        /// </summary>
        public async Task<DestinationCheck> CheckAsync(string address, PaymentMethodDefinition method, CancellationToken ct)
        {
            // Null when the node reports no account at the address, that is, one that has never
            // held anything.
            var account = await AccountAsync(address, ct);

            // An account that already exists must be a plain wallet: token accounts and
            // programs cannot be paid as one.
            if (account is { } existing)
            {
                // The two token programs.
                var owner = Text(existing, "owner");
                if (owner is SolanaAddress.TokenProgram or SolanaAddress.Token2022Program)
                    return new DestinationCheck(false,
                        $"{address} is a token account, not a wallet. Enter the address of the wallet that owns it; its token accounts are found from there.");

                // Any owner other than the system program, or an executable account, is refused.
                if (owner != SolanaAddress.SystemProgram || existing.TryGetProperty("executable", out var executable) && executable.ValueKind == JsonValueKind.True)
                    return new DestinationCheck(false, $"{address} belongs to a program; it is not a wallet that can be paid.");
            }

            // A native payment goes to the wallet itself, so an existing system account is all
            // that is needed.
            if (method.IsNative)
            {
                if (account is not null)
                    return DestinationCheck.Fine;

                // The minimum for an account with no data; read straight from the node, not
                // through MinimumBalanceAsync's cache, and the address is accepted with a warning.
                var minimum = (await rpc.CallAsync("getMinimumBalanceForRentExemption", [0], ct)).GetUInt64();
                return new DestinationCheck(true,
                    $"This address holds no SOL yet. Its first payment must be at least {TokenAmount.Format(minimum, NativeDecimals)} SOL, the least an account may hold, or the transfer fails.");
            }

            // A token payment lands in the wallet's associated token account, so that account is
            // what must exist; this throws when the mint is not a token.
            var wallet = await TokenAccountAsync(address, method.TokenHash, ct);
            // Passes only if the node reports an account at that derived address.
            if (await AccountAsync(wallet, ct) is not { } holding)
                return new DestinationCheck(false,
                    $"This wallet has no {method.Currency} account yet, and a wallet that pays an invoice does not create one. Receive any amount of {method.Currency} at this address once, then add it here.");

            // The issuer can stop it receiving.
            if (holding.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("parsed", out var parsed) && parsed.TryGetProperty("info", out var info)
                && Text(info, "state") == "frozen")
                return new DestinationCheck(false, $"The {method.Currency} account of this wallet is frozen by the token's issuer; it cannot receive.");

            // The holding exists and is not frozen.
            return DestinationCheck.Fine;
        }

        /// <summary>
        /// The transaction that pays a whole invoice, before a wallet signs it. It is refused
        /// with a reason when the network would reject it: when the payer cannot cover it, would
        /// be left below the least an account may hold, or the store's account cannot receive.
        /// </summary>
        public async Task<SolanaPreparedPayment> PreparePaymentAsync(string payer, string recipient, PaymentMethodDefinition method, BigInteger units, string reference, CancellationToken ct)
        {
            // One text form of the payer's account, for every decision made below and for the
            // transaction that is signed.
            if (!SolanaAddress.TryNormalize(payer, out var from))
                return SolanaPreparedPayment.Refused("The wallet did not name a Solana account.");
            // Compared after the payer's address is normalized, so a payer writing the store's
            // wallet in another text form is still caught.
            if (from == recipient)
                return SolanaPreparedPayment.Refused("This is the store's own wallet. Pay from another one.");

            // An amount of nothing, or more than one transfer can carry, is refused.
            if (units.Sign <= 0 || units > ulong.MaxValue)
                return SolanaPreparedPayment.Refused("Nothing is left to pay on this invoice.");
            // The check above keeps units between 1 and ulong.MaxValue, so this cast keeps its
            // value.
            var amount = (ulong)units;

            // The payer's form from, not the raw payer text, goes into the transaction.
            return method.IsNative
                ? await PrepareNativeAsync(from, recipient, amount, reference, ct)
                : await PrepareTokenAsync(from, recipient, method, amount, reference, ct);
        }

        /// <summary>
        /// The payer's system account sends lamports straight to the store's wallet, with the
        /// reference added to the transaction.
        /// </summary>
        private async Task<SolanaPreparedPayment> PrepareNativeAsync(string from, string recipient, ulong amount, string reference, CancellationToken ct)
        {
            // One read for both accounts, because a wallet waits until this returns.
            var accounts = await AccountsAsync([from, recipient], ct);
            // Null means the payer's account has never held anything.
            if (accounts[0] is not { } sender)
                return SolanaPreparedPayment.Refused($"This wallet holds no {Chain.NativeSymbol} on Solana {Chain.Network}.");
            // A transfer from the system program needs an account it owns.
            if (Text(sender, "owner") != SolanaAddress.SystemProgram)
                return SolanaPreparedPayment.Refused("This account belongs to a program; only a plain wallet can pay from here.");

            // Taken as BigInteger so the sums below cannot wrap.
            var lamports = Lamports(sender);
            // The amount plus the one-signature fee: an invoice of 1_000_000 lamports costs
            // 1_005_000.
            var cost = (BigInteger)amount + SignatureFee;
            // With 1_000_000 lamports held and 1_000_000 owed, the cost of 1_005_000 is more than
            // the balance, and the payment is refused.
            if (lamports < cost)
                return SolanaPreparedPayment.Refused($"This wallet holds {Sol(lamports)} {Chain.NativeSymbol}. The invoice is for {Sol(amount)} {Chain.NativeSymbol}, plus a small network fee.");

            // Never negative, because a cost above the balance was refused above.
            var left = lamports - cost;
            // The minimum is fetched only when the store's wallet does not exist or the payer
            // would keep between 1 and 9_999_999 lamports. An emptied wallet, left 0, passes, and
            // `is var` always matches, so it only names the value.
            if ((accounts[1] is null || IsSmallRemainder(left)) && await MinimumBalanceAsync(ct) is var minimum)
            {
                // Say the minimum is 900_000: a first payment of 800_000 to a store wallet that
                // does not exist yet would be rejected by the network, so it is refused here.
                if (accounts[1] is null && amount < minimum)
                    return SolanaPreparedPayment.Refused($"The store's wallet has never held {Chain.NativeSymbol}, and the network takes no first payment below {Sol(minimum)} {Chain.NativeSymbol}. Tell the store.");

                // With a minimum of 900_000, keeping 400_000 is refused, while keeping 0 or
                // 1_200_000 is not.
                if (left > 0 && left < minimum)
                    return SolanaPreparedPayment.Refused(TooLittleLeft(left, minimum));
            }

            // May be shared with other payments prepared within BlockhashLifetime.
            var fresh = await RecentBlockhashAsync(ct);
            var transaction = SolanaPayTransaction.Transfer(from, recipient, amount, reference, fresh.Blockhash);
            // The transaction lives until the last block height its blockhash is valid for.
            return new SolanaPreparedPayment(transaction, Refusal: null, fresh.LastValidBlockHeight);
        }

        /// <summary>
        /// Moves the token from the payer's associated token account to the store's; the payer's
        /// SOL only covers the fee.
        /// </summary>
        private async Task<SolanaPreparedPayment> PrepareTokenAsync(string from, string recipient, PaymentMethodDefinition method, ulong amount, string reference, CancellationToken ct)
        {
            ulong minimum = default;
            // Throws when the mint is not owned by either token program; the program decides both
            // derived addresses.
            var program = await TokenProgramAsync(method.TokenHash, ct);
            // Derived directly rather than through tokenAccounts; a payer whose tokens sit only in
            // another account has no holding at this address.
            var source = SolanaAddress.AssociatedTokenAddress(from, method.TokenHash, program);
            var destination = await TokenAccountAsync(recipient, method.TokenHash, ct);
            // One read in a fixed order: payer wallet, payer's holding, store's holding, matching
            // the indexes used below.
            var accounts = await AccountsAsync([from, source, destination], ct);

            // The wallet must exist and cover the one signature fee, as the token transfer itself
            // moves no SOL.
            if (accounts[0] is not { } wallet || Lamports(wallet) < SignatureFee)
                return SolanaPreparedPayment.Refused($"This wallet has no {Chain.NativeSymbol} for the network fee, about {Sol(SignatureFee)} {Chain.NativeSymbol}.");
            if (Text(wallet, "owner") != SolanaAddress.SystemProgram)
                return SolanaPreparedPayment.Refused("This account belongs to a program; only a plain wallet can pay from here.");

            // Not negative, because a balance below SignatureFee was refused just above.
            var left = Lamports(wallet) - SignatureFee;
            // As for native payments, only a remainder between 1 and 9_999_999 lamports needs the
            // minimum check; a wallet left at 0 passes.
            if (IsSmallRemainder(left) && await MinimumBalanceAsync(ct) is var floor)
            {
                minimum = floor;
                if (left < minimum)
                    return SolanaPreparedPayment.Refused(TooLittleLeft(left, minimum));
            }

            // Null when the account is missing or its parsed data lacks any field; it must also
            // belong to the payer and hold this mint.
            var holding = TokenHolding.Read(accounts[1]);
            if (holding is null || holding.Owner != from || holding.Mint != method.TokenHash)
                return SolanaPreparedPayment.Refused($"This wallet holds no {method.Currency} on Solana {Chain.Network}.");
            if (holding.Frozen)
                return SolanaPreparedPayment.Refused($"The {method.Currency} of this wallet is frozen by the token's issuer.");
            // The transaction carries the decimals, so a mismatch with the configured ones is
            // refused before signing.
            if (holding.Decimals != method.Decimals)
                return SolanaPreparedPayment.Refused($"The token is set up with {method.Decimals} decimals but has {holding.Decimals} on Solana {Chain.Network}. Tell the store.");
            // Compared in the token's smallest units, as a BigInteger against the ulong amount.
            if (holding.Amount < amount)
                return SolanaPreparedPayment.Refused($"This wallet holds {TokenAmount.Format(holding.Amount, method.Decimals)} {method.Currency}. The invoice is for {TokenAmount.Format(amount, method.Decimals)} {method.Currency}.");

            // The store's holding must already exist, be unfrozen, belong to the store's wallet
            // and hold this mint.
            var receiving = TokenHolding.Read(accounts[2]);
            if (receiving is null || receiving.Frozen || receiving.Owner != recipient || receiving.Mint != method.TokenHash)
                return SolanaPreparedPayment.Refused($"The store's wallet cannot receive {method.Currency} right now. Tell the store.");

            // A blockhash of at most BlockhashLifetime, with the last block height it is valid
            // for.
            var fresh = await RecentBlockhashAsync(ct);
            var transaction = SolanaPayTransaction.TokenTransfer(from, source,
                method.TokenHash, destination, program, amount, (byte)method.Decimals, reference, fresh.Blockhash);
            // The block height is passed on so SignatureStateAsync can tell when this transaction
            // expires.
            return new SolanaPreparedPayment(transaction, Refusal: null, fresh.LastValidBlockHeight);
        }

        /// <summary>
        /// The signature of a transaction, not yet recorded, that carries the reference and pays
        /// the wallet the token; null if none of the reference's newest transactions does.
        /// Transactions in slots the scan has long passed are not looked at.
        /// </summary>
        public async Task<string?> PendingPaymentAsync(string wallet, string reference, string tokenHash, uint scannedThrough, IReadOnlySet<string> recorded, CancellationToken ct)
        {
            // Same pull-back as ScanRangeAsync: with scannedThrough 1000, slots below 850 are
            // ignored.
            var floor = scannedThrough > Overlap ? scannedThrough - Overlap : 0;
            // Lists the newest PendingPage signatures of the reference account at confirmed
            // commitment, which is ahead of the finalized scan.
            var answer = await rpc.CallAsync("getSignaturesForAddress", [reference,
                new { limit = PendingPage, commitment = Confirmed }], ct);
            // Anything other than an array is taken as no payment yet.
            if (answer.ValueKind != JsonValueKind.Array)
                return null;

            // Parse is asked about this one token only.
            var tokens = new HashSet<string>(StringComparer.Ordinal) { tokenHash };
            // Counts the transactions fetched on this call.
            var fetched = 0;
            foreach (var listed in answer.EnumerateArray())
            {
                // Signatures without a text form, or already recorded, are not fetched.
                if (Text(listed, "signature") is not { } signature || recorded.Contains(signature))
                    continue;
                // A transaction that failed paid nothing.
                if (listed.TryGetProperty("err", out var failure) && failure.ValueKind is not JsonValueKind.Null)
                    continue;
                // A listing with no numeric slot is skipped like one below the floor.
                if (!listed.TryGetProperty("slot", out var slotElement) || slotElement.ValueKind is not JsonValueKind.Number || slotElement.GetUInt64() < floor)
                    continue;
                // The count bounds the transactions fetched on each look.
                if (++fetched > PendingReads)
                    break;
                // A transaction with a newer version is skipped without a log; any other node
                // error reaches the caller.
                JsonElement transaction;
                try
                {
                    transaction = await rpc.CallAsync("getTransaction", [signature, new { commitment = Confirmed, maxSupportedTransactionVersion = MaxTransactionVersion, encoding = "json" }], ct);
                }
                catch (Exception error) when (JsonRpcClient.RpcError(error) is { Code: UnsupportedTransactionVersion })
                {
                    continue;
                }
                // The node may list a transaction before returning it; it is looked at again on a
                // later call.
                if (transaction.ValueKind != JsonValueKind.Object)
                    continue;
                // The transaction must pay the wallet and name the reference among its accounts.
                var payment = SolanaTransfers.Parse(transaction, wallet, tokens);
                if (payment.Incoming.Count > 0 && payment.Accounts.Contains(reference, StringComparer.Ordinal))
                    return signature;
            }
            return null;
        }

        /// <summary>
        /// Reports Failed, Landed, Expired or OnItsWay for a transaction the customer's wallet has
        /// sent.
        /// </summary>
        public async Task<SolanaSignatureState> SignatureStateAsync(string signature, ulong lastValidBlockHeight, CancellationToken ct)
        {
            // searchTransactionHistory lets the node look past its recent status cache.
            var status = await rpc.CallAsync("getSignatureStatuses", [new[] { signature }, new { searchTransactionHistory = true }], ct);
            if (status.ValueKind == JsonValueKind.Object
                && status.TryGetProperty("value", out var statuses) && statuses.ValueKind == JsonValueKind.Array
                && statuses.GetArrayLength() == 1 && statuses[0].ValueKind == JsonValueKind.Object)
            {
                // A known status with a non-null error is a failure; any other known status counts
                // as landed, at whatever commitment the node reports.
                return statuses[0].TryGetProperty("err", out var failure) && failure.ValueKind is not JsonValueKind.Null
                    ? SolanaSignatureState.Failed
                    : SolanaSignatureState.Landed;
            }

            // A transaction the node does not know of can still arrive until its blockhash expires.
            if (lastValidBlockHeight == 0)
                return SolanaSignatureState.OnItsWay;
            // With a last valid height of 1000, a chain height of 1000 still waits and 1001 is
            // Expired.
            var height = (await rpc.CallAsync("getBlockHeight", [new { commitment = Confirmed }], ct)).GetUInt64();
            return height > lastValidBlockHeight ? SolanaSignatureState.Expired : SolanaSignatureState.OnItsWay;
        }

        /// <summary>
        /// A missing or non-numeric balance reads as 0 lamports.
        /// </summary>
        private static BigInteger Lamports(JsonElement account) =>
            account.TryGetProperty("lamports", out var lamports) && lamports.ValueKind == JsonValueKind.Number
                ? lamports.GetUInt64()
                : BigInteger.Zero;

        /// <summary>
        /// Formats lamports as SOL with nine decimals.
        /// </summary>
        private static string Sol(BigInteger lamports) => TokenAmount.Format(lamports, NativeDecimals);

        /// <summary>
        /// 0 gives false, 9_999_999 true, 10_000_000 false.
        /// </summary>
        private static bool IsSmallRemainder(BigInteger left) => left.Sign > 0 && left < SmallRemainder;

        private string TooLittleLeft(BigInteger left, ulong minimum) =>
            $"After this payment the wallet would keep {Sol(left)} {Chain.NativeSymbol}, and an account may hold nothing or at least {Sol(minimum)} {Chain.NativeSymbol}. Add a little {Chain.NativeSymbol} to the wallet, or pay from another one.";

        /// <summary>
        /// Kept for MinimumBalanceLifetime; two calls that miss the cache at once both ask the
        /// node, and the later write wins.
        /// </summary>
        private async Task<ulong> MinimumBalanceAsync(CancellationToken ct)
        {
            var cached = Volatile.Read(ref minimumBalance);
            if (cached is not null && cached.IsFresh(MinimumBalanceLifetime))
                return cached.Value;

            // The minimum for an account with no data, which is what a plain wallet is.
            var minimum = (await rpc.CallAsync("getMinimumBalanceForRentExemption", [0], ct)).GetUInt64();
            Volatile.Write(ref minimumBalance, new Cached<ulong>(minimum, DateTimeOffset.UtcNow));
            return minimum;
        }

        /// <summary>
        /// Kept for BlockhashLifetime, so payments prepared close together share one blockhash.
        /// </summary>
        private async Task<RecentBlockhash> RecentBlockhashAsync(CancellationToken ct)
        {
            var cached = Volatile.Read(ref blockhash);
            if (cached is not null && cached.IsFresh(BlockhashLifetime))
                return cached.Value;

            var answer = await rpc.CallAsync("getLatestBlockhash", [new { commitment = Confirmed }], ct);
            // The blockhash and its last valid height come together in value; missing either one
            // throws.
            if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("value", out var value)
                || Text(value, "blockhash") is not { } hash
                || !value.TryGetProperty("lastValidBlockHeight", out var height) || height.ValueKind != JsonValueKind.Number)
                throw new InvalidOperationException("The node did not give a recent blockhash.");

            var fresh = new RecentBlockhash(hash, height.GetUInt64());
            Volatile.Write(ref blockhash, new Cached<RecentBlockhash>(fresh, DateTimeOffset.UtcNow));
            return fresh;
        }

        /// <summary>
        /// Returns one entry per address, in the same order, with null for an address that has no
        /// account.
        /// </summary>
        private async Task<JsonElement?[]> AccountsAsync(string[] addresses, CancellationToken ct)
        {
            var answer = await rpc.CallAsync("getMultipleAccounts", [addresses, new { commitment = Confirmed, encoding = "jsonParsed" }], ct);
            // The length check keeps each index lined up with the address asked for.
            if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty("value", out var value)
                || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != addresses.Length)
                throw new InvalidOperationException("The node did not describe the accounts it was asked for.");

            return value.EnumerateArray()
                .Select(account => account.ValueKind == JsonValueKind.Object ? account : (JsonElement?)null)
                .ToArray();
        }

        /// <summary>
        /// Keys {W, W+R1, W+R2} give W Reserved with references {R1, R2}; the key W+R1 alone gives
        /// W not Reserved, so a payment to W without R1 is not claimed.
        /// </summary>
        private static Dictionary<string, Watch> Watches(IReadOnlySet<string> watchedKeys)
        {
            var watches = new Dictionary<string, Watch>(StringComparer.Ordinal);
            foreach (var key in watchedKeys)
            {
                var shared = SolanaAddress.TrySplitSharedKey(key, out var address, out var reference);
                var wallet = shared ? address : key;
                // `with` copies the record but keeps the same References set, so references added
                // earlier are kept.
                var watch = watches.GetValueOrDefault(wallet) ?? new Watch(false, new HashSet<string>(StringComparer.Ordinal));
                if (shared)
                    watch.References.Add(reference);
                else
                    watch = watch with { Reserved = true };
                watches[wallet] = watch;
            }
            return watches;
        }

        /// <summary>
        /// Pages through the history newest to oldest and keeps the successful transactions in
        /// slots from through to. minContextSlot makes the node refuse an answer until it has
        /// reached slot to.
        /// </summary>
        private async Task<List<(string Signature, uint Slot)>> SignaturesAsync(string address, uint from, uint to, CancellationToken ct)
        {
            var found = new List<(string Signature, uint Slot)>();
            string? before = null;
            int limit;
            int listed;
            bool passed;
            do
            {
                // Only the first page is short; once more is needed, whole pages are asked for.
                limit = before is null ? FirstPage : PageSize;
                var options = new Dictionary<string, object>
                {
                    ["limit"] = limit,
                    ["commitment"] = Finalized,
                    ["minContextSlot"] = to,
                };
                // Each later page starts after the oldest signature of the page before.
                if (before is not null)
                    options["before"] = before;

                var page = await rpc.CallAsync("getSignaturesForAddress", [address, options], ct);
                if (page.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException($"The node did not list the transactions of {address}.");

                listed = 0;
                passed = false;
                foreach (var entry in page.EnumerateArray())
                {
                    listed++;
                    // Updated for every entry, kept or not, so the next page continues after it.
                    before = Text(entry, "signature");
                    var slot = entry.GetProperty("slot").GetUInt64();
                    // The history is newest first, so the first entry below from means none of the
                    // rest are in range.
                    if (slot < from)
                    {
                        passed = true;
                        break;
                    }
                    // Entries newer than to are passed over but paging goes on; failed
                    // transactions paid nothing and are left out.
                    if (slot <= to && before is not null
                        && (!entry.TryGetProperty("err", out var failure) || failure.ValueKind == JsonValueKind.Null))
                        found.Add((before, (uint)slot));
                }
            }
            while (!passed && listed >= limit);
            return found;
        }

        /// <summary>
        /// Fetches at finalized commitment and remembers the outcome in `read`, so every later scan
        /// takes it from there.
        /// </summary>
        private async Task<JsonElement?> TransactionAsync(string signature, uint slot, CancellationToken ct)
        {
            JsonElement transaction;
            try
            {
                transaction = await rpc.CallAsync("getTransaction", [signature, new { commitment = Finalized, maxSupportedTransactionVersion = MaxTransactionVersion, encoding = "json" }], ct);
            }
            catch (Exception error) when (JsonRpcClient.RpcError(error) is { Code: UnsupportedTransactionVersion })
            {
                // The version is remembered as unreadable, so it is logged once and not fetched
                // again.
                logger.LogError("{Chain}: transaction {Tx} has a version this plugin does not read; it is left out. If it paid an invoice, settle that invoice by hand.", Chain.DisplayName, signature);
                read[signature] = (slot, null);
                return null;
            }

            if (transaction.ValueKind == JsonValueKind.Object)
            {
                // A transaction that arrives clears its count of empty fetches.
                missing.TryRemove(signature, out _);
                read[signature] = (slot, transaction);
                return transaction;
            }

            // AddOrUpdate returns the new count; fetches 1 through 23 throw so the scan fails and
            // the transaction can be asked for again, and the 24th gives up.
            if (missing.AddOrUpdate(signature, 1, (_, attempts) => attempts + 1) < FetchAttempts)
                throw new InvalidOperationException($"Transaction {signature} is not available from the node yet.");

            // After giving up, the count is cleared and a null entry in `read` keeps it from being
            // fetched again.
            missing.TryRemove(signature, out _);
            logger.LogError("{Chain}: the node lists transaction {Tx} but did not return it in {Attempts} attempts; it is left out. If it paid an invoice, settle that invoice by hand.", Chain.DisplayName, signature, FetchAttempts);
            read[signature] = (slot, null);
            return null;
        }

        /// <summary>
        /// The check and the store are two steps, so two callers can both derive the address; they
        /// store the same value.
        /// </summary>
        private async Task<string> TokenAccountAsync(string wallet, string mint, CancellationToken ct)
        {
            if (tokenAccounts.TryGetValue((wallet, mint), out var cached))
                return cached;
            return tokenAccounts[(wallet, mint)] = SolanaAddress.AssociatedTokenAddress(wallet, mint, await TokenProgramAsync(mint, ct));
        }

        /// <summary>
        /// Throws when the mint has no account or its owner is neither token program; only a valid
        /// owner is cached.
        /// </summary>
        private async Task<string> TokenProgramAsync(string mint, CancellationToken ct)
        {
            if (tokenPrograms.TryGetValue(mint, out var cached))
                return cached;

            var owner = await AccountAsync(mint, ct) is { } account ? Text(account, "owner") : null;
            if (owner is not (SolanaAddress.TokenProgram or SolanaAddress.Token2022Program))
                throw new InvalidOperationException($"{mint} is not a token on Solana {Chain.Network}.");
            return tokenPrograms[mint] = owner;
        }

        /// <summary>
        /// Null when the node reports no account; jsonParsed lets token data be read as fields.
        /// </summary>
        private async Task<JsonElement?> AccountAsync(string address, CancellationToken ct)
        {
            var answer = await rpc.CallAsync("getAccountInfo", [address, new { commitment = Finalized, encoding = "jsonParsed" }], ct);
            return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Object
                ? value
                : null;
        }

        /// <summary>
        /// Null when the property is missing or not a string.
        /// </summary>
        private static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>
        /// Short enough that the blockhash handed out has most of its validity left.
        /// </summary>
        private static readonly TimeSpan BlockhashLifetime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The minimum balance changes rarely, so a ten-minute copy is reused.
        /// </summary>
        private static readonly TimeSpan MinimumBalanceLifetime = TimeSpan.FromMinutes(10);

        private sealed record Cached<T>(T Value, DateTimeOffset At)
        {
            /// <summary>
            /// Fresh while less than the lifetime has passed since the value was stored.
            /// </summary>
            public bool IsFresh(TimeSpan lifetime) => DateTimeOffset.UtcNow - At < lifetime;
        }

        internal sealed record RecentBlockhash(string Blockhash, ulong LastValidBlockHeight);

        /// <summary>
        /// A token account as the node parses it: balance in smallest units, decimals, frozen
        /// state, owner wallet and mint.
        /// </summary>
        private sealed record TokenHolding(BigInteger Amount, int Decimals, bool Frozen, string Owner, string Mint)
        {
            /// <summary>
            /// Returns null when any field is missing or of the wrong kind; NumberStyles.None takes
            /// digits only, with no sign or spaces.
            /// </summary>
            public static TokenHolding? Read(JsonElement? account)
            {
                if (account is not { } holding
                    || !holding.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
                    || !data.TryGetProperty("parsed", out var parsed) || parsed.ValueKind != JsonValueKind.Object
                    || !parsed.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object
                    || !info.TryGetProperty("tokenAmount", out var tokenAmount) || tokenAmount.ValueKind != JsonValueKind.Object
                    || Text(tokenAmount, "amount") is not { } text
                    || !BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
                    || !tokenAmount.TryGetProperty("decimals", out var decimals) || decimals.ValueKind != JsonValueKind.Number
                    || Text(info, "owner") is not { } owner
                    || Text(info, "mint") is not { } mint)
                    return null;

                // Any state other than "frozen" is read as able to move tokens.
                return new TokenHolding(amount, decimals.GetInt32(), Text(info, "state") == "frozen", owner, mint);
            }
        }

        /// <summary>
        /// Reserved means the wallet is watched as a plain key; References holds the open invoice
        /// references for that wallet.
        /// </summary>
        private sealed record Watch(bool Reserved, HashSet<string> References);
    }
}
