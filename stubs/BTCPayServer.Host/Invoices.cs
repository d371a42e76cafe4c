// Stand-in for the host's invoices: the invoice entity with its prompts and payments, the
// repository over PostgreSQL, the payment service and the statuses. Not the real host.
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Events;
using BTCPayServer.Payments;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BTCPayServer.Client.Models
{
    public enum InvoiceStatus { New, Processing, Settled, Invalid, Expired }

    public enum PaymentStatus { Processing, Settled }
}

namespace BTCPayServer.Services.Invoices
{
    public sealed class PaymentMethodHandlerDictionary : Dictionary<PaymentMethodId, IPaymentMethodHandler>
    {
        public PaymentMethodHandlerDictionary(IEnumerable<IPaymentMethodHandler> handlers)
        {
            foreach (var handler in handlers)
                Add(handler.PaymentMethodId, handler);
        }
    }

    public sealed class PaymentPrompt
    {
        public string PaymentMethodId { get; set; } = "";
        public string? Currency { get; set; }
        public int Divisibility { get; set; }
        public int? RateDivisibility { get; set; }
        public decimal Rate { get; set; } = 1m;
        public string? Destination { get; set; }
        public decimal PaymentMethodFee { get; set; }
        public JToken? Details { get; set; }
        /// <summary>Why the method could not be offered, or null when it is.</summary>
        public string? Error { get; set; }

        [JsonIgnore]
        public InvoiceEntity? ParentEntity { get; set; }

        public Amounts Calculate()
        {
            var price = ParentEntity is null ? 0m : Math.Round(ParentEntity.Price / Rate + PaymentMethodFee, Divisibility, MidpointRounding.ToPositiveInfinity);
            var paid = ParentEntity?.GetPayments(false).Where(p => p.Currency == Currency).Sum(p => p.Value) ?? 0m;
            return new Amounts(price, paid, Math.Max(0m, price - paid));
        }

        public sealed record Amounts(decimal TotalDue, decimal Paid, decimal Due);
    }

    public sealed class PaymentEntity
    {
        public required string Id { get; init; }
        public required string PaymentMethodId { get; init; }
        public required string Currency { get; init; }
        public decimal Value { get; init; }
        public DateTimeOffset ReceivedTime { get; init; }
        public PaymentStatus Status { get; init; }
        public JToken? Details { get; init; }
    }

    public sealed class InvoiceEntity
    {
        public string Id { get; set; } = "";
        public string StoreId { get; set; } = "";
        public decimal Price { get; set; }
        public string Currency { get; set; } = "";
        public InvoiceStatus Status { get; set; }
        public DateTimeOffset InvoiceTime { get; set; }
        public DateTimeOffset ExpirationTime { get; set; }
        public DateTimeOffset MonitoringExpiration { get; set; }
        public List<PaymentPrompt> Prompts { get; set; } = [];

        [JsonIgnore]
        public List<PaymentEntity> Payments { get; set; } = [];

        public PaymentPrompt? GetPaymentPrompt(PaymentMethodId paymentMethodId) =>
            Prompts.FirstOrDefault(p => p.PaymentMethodId == paymentMethodId.ToString());

        /// <summary>
        /// In this stub accountedOnly is ignored and every stored payment is returned. In BTCPay
        /// Server, passing true leaves out payments that are not accounted.
        /// </summary>
        public List<PaymentEntity> GetPayments(bool accountedOnly) => Payments;
    }

    public sealed class InvoiceRepository(ApplicationDbContextFactory factory)
    {
        public async Task<InvoiceEntity?> GetInvoice(string invoiceId)
        {
            await using var context = factory.CreateContext();
            var row = await context.Invoices.AsNoTracking().SingleOrDefaultAsync(i => i.Id == invoiceId);
            if (row is null)
                return null;
            var invoice = row.GetBlob();
            foreach (var prompt in invoice.Prompts)
                prompt.ParentEntity = invoice;
            invoice.Payments = (await context.Payments.AsNoTracking().Where(p => p.InvoiceDataId == invoiceId).ToListAsync())
                .Select(p => p.ToEntity()).ToList();
            return invoice;
        }

        public async Task Save(InvoiceEntity invoice)
        {
            await using var context = factory.CreateContext();
            var row = await context.Invoices.SingleOrDefaultAsync(i => i.Id == invoice.Id);
            if (row is null)
                context.Invoices.Add(row = new InvoiceData { Id = invoice.Id, StoreDataId = invoice.StoreId, Created = invoice.InvoiceTime });
            row.Status = invoice.Status.ToString();
            row.Blob = JsonConvert.SerializeObject(invoice);
            await context.SaveChangesAsync();
        }
    }

    public sealed class PaymentService(ApplicationDbContextFactory factory)
    {
        /// <summary>Stores the payment; null when a payment with its id is already stored.</summary>
        public async Task<PaymentEntity?> AddPayment(PaymentData data, string[] searchTerms)
        {
            // In this stub searchTerms is ignored. BTCPay Server adds these terms to the invoice's
            // text search.
            await using var context = factory.CreateContext();
            if (await context.Payments.AnyAsync(p => p.Id == data.Id))
                return null;
            context.Payments.Add(data);
            await context.SaveChangesAsync();
            return data.ToEntity();
        }
    }

    /// <summary>Settles or expires invoices when the plug-in asks for an update, as the host's watcher does.</summary>
    public sealed class InvoiceWatcher : IDisposable
    {
        private readonly IEventAggregatorSubscription subscription;

        public InvoiceWatcher(EventAggregator events, InvoiceRepository invoices)
        {
            subscription = events.Subscribe<InvoiceNeedUpdateEvent>(e => Update(invoices, e.InvoiceId).GetAwaiter().GetResult());
        }

        public static async Task Update(InvoiceRepository invoices, string invoiceId)
        {
            var invoice = await invoices.GetInvoice(invoiceId);
            if (invoice is null || invoice.Status is not (InvoiceStatus.New or InvoiceStatus.Expired))
                return;
            var paid = invoice.Prompts.Any(p => p.Error is null && p.Calculate() is { TotalDue: > 0, Due: 0 });
            var status = paid ? InvoiceStatus.Settled
                : invoice.Status == InvoiceStatus.New && DateTimeOffset.UtcNow > invoice.ExpirationTime ? InvoiceStatus.Expired
                : invoice.Status;
            if (status == invoice.Status)
                return;
            invoice.Status = status;
            await invoices.Save(invoice);
        }

        public void Dispose() => subscription.Dispose();
    }
}
