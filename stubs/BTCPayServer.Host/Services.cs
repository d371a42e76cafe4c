// Stand-in for the host's services that the plug-in calls: events, settings, stores, sync
// statuses, explorer links, currency data and rate rules. Not the real host.
using System.Reflection;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Data;
using BTCPayServer.Events;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace BTCPayServer
{
    public interface IEventAggregatorSubscription : IDisposable;

    /// <summary>Hands each published event to the subscribers of its type, on the publisher's thread.</summary>
    public sealed class EventAggregator
    {
        private readonly List<(Type Type, bool Any, Action<object> Handler)> subscribers = [];

        public void Publish<T>(T evt) where T : class
        {
            List<(Type Type, bool Any, Action<object> Handler)> matching;
            lock (subscribers)
                matching = subscribers.Where(s => s.Any ? s.Type.IsInstanceOfType(evt) : s.Type == evt.GetType()).ToList();
            foreach (var subscriber in matching)
                subscriber.Handler(evt);
        }

        public IEventAggregatorSubscription Subscribe<T>(Action<T> handler) => Add(typeof(T), false, e => handler((T)e));

        /// <summary>Also receives every event of a type derived from T.</summary>
        public IEventAggregatorSubscription SubscribeAny<T>(Action<T> handler) => Add(typeof(T), true, e => handler((T)e));

        private IEventAggregatorSubscription Add(Type type, bool any, Action<object> handler)
        {
            var entry = (type, any, handler);
            lock (subscribers)
                subscribers.Add(entry);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(entry); });
        }

        private sealed class Subscription(Action dispose) : IEventAggregatorSubscription
        {
            public void Dispose() => dispose();
        }
    }
}

namespace BTCPayServer.Events
{
    public sealed class InvoiceEvent(Services.Invoices.InvoiceEntity invoice, string name)
    {
        public const string ReceivedPayment = "invoice_receivedPayment";
        public Services.Invoices.InvoiceEntity Invoice { get; } = invoice;
        public string Name { get; } = name;
        public Services.Invoices.PaymentEntity? Payment { get; init; }
    }

    public sealed class InvoiceNeedUpdateEvent(string invoiceId)
    {
        public string InvoiceId { get; } = invoiceId;
    }

    public class StoreEvent(string storeId)
    {
        public string StoreId { get; } = storeId;
    }
}

namespace BTCPayServer.Abstractions.Contracts
{
    public interface ISettingsRepository
    {
        Task<T?> GetSettingAsync<T>(string? name = null) where T : class;
        Task UpdateSetting<T>(T obj, string? name = null) where T : class;
    }

    public interface ISyncStatus
    {
        string PaymentMethodId { get; set; }
        bool Available { get; }
    }

    public interface ISyncSummaryProvider
    {
        bool AllAvailable();
        string Partial { get; }
        IEnumerable<ISyncStatus> GetStatuses();
    }
}

namespace BTCPayServer.Services
{
    /// <summary>Settings as JSON rows of the Settings table, keyed by name (the type's name by default).</summary>
    public sealed class SettingsRepository(ApplicationDbContextFactory factory) : ISettingsRepository
    {
        public async Task<T?> GetSettingAsync<T>(string? name = null) where T : class
        {
            name ??= typeof(T).FullName!;
            await using var context = factory.CreateContext();
            var row = await context.Settings.AsNoTracking().SingleOrDefaultAsync(s => s.Id == name);
            return row is null ? null : JsonConvert.DeserializeObject<T>(row.Value);
        }

        public async Task UpdateSetting<T>(T obj, string? name = null) where T : class
        {
            name ??= typeof(T).FullName!;
            await using var context = factory.CreateContext();
            var value = JsonConvert.SerializeObject(obj);
            // This stub only upserts the JSON row. The real host's settings repository also keeps
            // a cache and publishes a settings-changed event on update, so no subscriber here
            // hears of the change.
            await context.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO \"Settings\" (\"Id\", \"Value\") VALUES ({name}, CAST({value} AS jsonb)) ON CONFLICT (\"Id\") DO UPDATE SET \"Value\" = EXCLUDED.\"Value\"");
        }
    }

    public class DefaultTransactionLinkProvider(string? blockExplorerLink)
    {
        public string? BlockExplorerLink { get; } = blockExplorerLink;

        public virtual string? GetTransactionLink(string paymentId) =>
            string.IsNullOrEmpty(BlockExplorerLink) ? null : string.Format(System.Globalization.CultureInfo.InvariantCulture, BlockExplorerLink, paymentId);
    }

    /// <summary>The explorer link providers and display names, by payment method id.</summary>
    public sealed record TransactionLinkProviders(Payments.PaymentMethodId PaymentMethodId, DefaultTransactionLinkProvider Provider);

    public sealed record PrettyName(Payments.PaymentMethodId PaymentMethodId, string Name);
}

namespace BTCPayServer.Services.Stores
{
    public sealed class StoreRepository(ApplicationDbContextFactory factory, EventAggregator events)
    {
        public async Task<StoreData[]> GetStores()
        {
            await using var context = factory.CreateContext();
            return await context.Stores.AsNoTracking().ToArrayAsync();
        }

        public async Task<StoreData?> FindStore(string storeId)
        {
            await using var context = factory.CreateContext();
            return await context.Stores.AsNoTracking().SingleOrDefaultAsync(s => s.Id == storeId);
        }

        public async Task CreateStore(StoreData store)
        {
            await using var context = factory.CreateContext();
            context.Stores.Add(store);
            await context.SaveChangesAsync();
            events.Publish(new StoreEvent(store.Id));
        }

        public async Task UpdateStore(StoreData store)
        {
            await using var context = factory.CreateContext();
            context.Stores.Update(store);
            await context.SaveChangesAsync();
            events.Publish(new StoreEvent(store.Id));
        }
    }
}

namespace BTCPayServer.Rating
{
    public sealed record BidAsk(decimal Bid, decimal Ask);
}

namespace BTCPayServer.Services.Rates
{
    public sealed class CurrencyData
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Symbol { get; set; } = "";
        public int Divisibility { get; set; }
        public bool Crypto { get; set; }
    }

    /// <summary>Reads a JSON list of currencies embedded in an assembly.</summary>
    public sealed class AssemblyCurrencyDataProvider(Assembly assembly, string resourceName)
    {
        public async Task<CurrencyData[]> LoadCurrencyData(CancellationToken cancellationToken)
        {
            await using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"The embedded resource {resourceName} is missing.");
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<CurrencyData[]>(await reader.ReadToEndAsync(cancellationToken)) ?? [];
        }
    }

    /// <summary>Rate rules a plug-in adds to the server's defaults.</summary>
    public sealed class DefaultRules(string[] rules)
    {
        public string[] Rules { get; } = rules;
    }
}
