// Stand-in for the host's data layer on PostgreSQL: the tables the plug-in reads (Settings,
// Invoices, Payments) and the stores, with their blobs. Not the real host; its schema is made by
// EnsureCreated at start.
using BTCPayServer.Client.Models;
using BTCPayServer.Payments;
using BTCPayServer.Services.Invoices;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Data;

public sealed class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : DbContext(options)
{
    public DbSet<SettingData> Settings => Set<SettingData>();
    public DbSet<StoreData> Stores => Set<StoreData>();
    public DbSet<InvoiceData> Invoices => Set<InvoiceData>();
    public DbSet<PaymentData> Payments => Set<PaymentData>();
}

public sealed class ApplicationDbContextFactory(string connectionString)
{
    public ApplicationDbContext CreateContext() =>
        new(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(connectionString).Options);
}

public sealed class SettingData
{
    public required string Id { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "jsonb")]
    public required string Value { get; set; }
}

public sealed class InvoiceData
{
    public required string Id { get; set; }
    public required string StoreDataId { get; set; }
    public DateTimeOffset Created { get; set; }
    public string Status { get; set; } = nameof(InvoiceStatus.New);
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "jsonb")]
    public string Blob { get; set; } = "{}";

    public InvoiceEntity GetBlob()
    {
        var invoice = JsonConvert.DeserializeObject<InvoiceEntity>(Blob)!;
        invoice.Id = Id;
        invoice.Status = Enum.Parse<InvoiceStatus>(Status, true);
        return invoice;
    }
}

public sealed class PaymentData
{
    public required string Id { get; set; }
    public required string InvoiceDataId { get; set; }
    public string PaymentMethodId { get; set; } = "";
    public decimal Amount { get; set; }
    public required string Currency { get; set; }
    public DateTimeOffset? Created { get; set; }
    public PaymentStatus Status { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "jsonb")]
    public string Blob { get; set; } = "{}";

    /// <summary>Writes the handler's payment details into the payment.</summary>
    public PaymentData Set(InvoiceEntity invoice, IPaymentMethodHandler handler, object details)
    {
        InvoiceDataId = invoice.Id;
        PaymentMethodId = handler.PaymentMethodId.ToString();
        Blob = JToken.FromObject(details, handler.Serializer).ToString(Formatting.None);
        return this;
    }

    public PaymentEntity ToEntity() => new()
    {
        Id = Id, PaymentMethodId = PaymentMethodId, Currency = Currency, Value = Amount,
        ReceivedTime = Created ?? default, Status = Status, Details = JToken.Parse(Blob)
    };
}

public sealed class StoreData
{
    public required string Id { get; set; }
    public string StoreName { get; set; } = "";
    public string? OwnerId { get; set; }
    public bool Archived { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "jsonb")]
    public string StoreBlob { get; set; } = "{}";
    /// <summary>Each payment method's config, by payment method id.</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "jsonb")]
    public string PaymentMethodConfigs { get; set; } = "{}";

    public StoreBlob GetStoreBlob() => JsonConvert.DeserializeObject<StoreBlob>(StoreBlob) ?? new();
    public void SetStoreBlob(StoreBlob blob) => StoreBlob = JsonConvert.SerializeObject(blob);

    public JObject GetPaymentMethodConfigs() => JObject.Parse(PaymentMethodConfigs);

    /// <summary>The stored config of one method as its handler reads it, or null when there is none
    /// (or, with onlyEnabled, when the method is excluded).</summary>
    public T? GetPaymentMethodConfig<T>(PaymentMethodId id, PaymentMethodHandlerDictionary handlers, bool onlyEnabled = false) where T : class
    {
        if (onlyEnabled && GetStoreBlob().IsExcluded(id))
            return null;
        var token = GetPaymentMethodConfigs()[id.ToString()];
        return token is null || token.Type == JTokenType.Null || !handlers.TryGetValue(id, out var handler)
            ? null
            : handler.ParsePaymentMethodConfig(token) as T;
    }

    public void SetPaymentMethodConfig(IPaymentMethodHandler handler, object? config)
    {
        var configs = GetPaymentMethodConfigs();
        if (config is null)
            configs.Remove(handler.PaymentMethodId.ToString());
        else
            configs[handler.PaymentMethodId.ToString()] = JToken.FromObject(config, handler.Serializer);
        PaymentMethodConfigs = configs.ToString(Formatting.None);
    }
}

public sealed class StoreBlob
{
    public List<string> ExcludedPaymentMethods { get; set; } = [];

    public PaymentMethodCriteria GetExcludedPaymentMethods() => new(ExcludedPaymentMethods);
    public bool IsExcluded(PaymentMethodId id) => ExcludedPaymentMethods.Contains(id.ToString());

    public void SetExcluded(PaymentMethodId id, bool excluded)
    {
        ExcludedPaymentMethods.Remove(id.ToString());
        if (excluded)
            ExcludedPaymentMethods.Add(id.ToString());
    }
}

public sealed class PaymentMethodCriteria(IReadOnlyCollection<string> ids)
{
    public bool Match(PaymentMethodId id) => ids.Contains(id.ToString());
}

/// <summary>The JSON settings every handler reads and writes its configs and details with.</summary>
public sealed class BlobSerializer(JsonSerializer serializer)
{
    public JsonSerializer Serializer { get; } = serializer;

    public static BlobSerializer CreateSerializer() => new(JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
        Converters = [new Newtonsoft.Json.Converters.StringEnumConverter()],
        NullValueHandling = NullValueHandling.Ignore
    }));
}
