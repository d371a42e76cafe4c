// Stand-in for the host's own pages, in their smallest form: the server page (with the plug-ins'
// server navigation and sync summaries), stores, invoices with their payment prompts and payments.
// Prices are taken in the payment currency itself (rate 1): the stand-in has no rate sources.
// Not the real host.
using System.Security.Claims;
using BTCPayServer.Abstractions.Constants;
using BTCPayServer.Abstractions.Contracts;
using BTCPayServer.Client;
using BTCPayServer.Client.Models;
using BTCPayServer.Data;
using BTCPayServer.Payments;
using BTCPayServer.Services;
using BTCPayServer.Services.Invoices;
using BTCPayServer.Services.Stores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace BTCPayServer;

[Authorize(AuthenticationSchemes = AuthenticationSchemes.Cookie)]
public class HostController(StoreRepository stores, InvoiceRepository invoices, PaymentMethodHandlerDictionary handlers,
    IEnumerable<IPaymentLinkExtension> links, IEnumerable<ICheckoutModelExtension> checkouts,
    IEnumerable<TransactionLinkProviders> explorers) : Controller
{
    [HttpGet("server")]
    public IActionResult Server() => View();

    [HttpPost("stores")]
    public async Task<IActionResult> CreateStore(string name)
    {
        var store = new StoreData { Id = Guid.NewGuid().ToString("N"), StoreName = name, OwnerId = User.FindFirstValue(ClaimTypes.NameIdentifier) };
        await stores.CreateStore(store);
        return Json(new { id = store.Id });
    }

    [HttpGet("stores/{storeId}")]
    [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
    public IActionResult Store(string storeId) => View(model: storeId);

    /// <summary>Creates an invoice and asks each payment method the store has set up and not excluded for its prompt.</summary>
    [HttpPost("stores/{storeId}/invoices")]
    [Authorize(Policy = Policies.CanModifyStoreSettings, AuthenticationSchemes = AuthenticationSchemes.Cookie)]
    public async Task<IActionResult> CreateInvoice(string storeId, decimal amount, string currency)
    {
        var store = (StoreData)HttpContext.Items[Abstractions.Extensions.ControllerExtensions.StoreDataKey]!;
        var now = DateTimeOffset.UtcNow;
        var invoice = new InvoiceEntity
        {
            Id = Guid.NewGuid().ToString("N"), StoreId = storeId, Price = amount, Currency = currency.ToUpperInvariant(),
            InvoiceTime = now, ExpirationTime = now.AddMinutes(15), MonitoringExpiration = now.AddHours(1)
        };
        await invoices.Save(invoice);
        var excluded = store.GetStoreBlob();
        foreach (var (id, config) in store.GetPaymentMethodConfigs())
        {
            var methodId = new PaymentMethodId(id);
            if (excluded.IsExcluded(methodId) || !handlers.TryGetValue(methodId, out var handler))
                continue;
            var prompt = new PaymentPrompt { PaymentMethodId = id, ParentEntity = invoice };
            var context = new PaymentMethodContext(store, invoice, prompt, config!);
            try
            {
                await handler.BeforeFetchingRates(context);
                if (prompt.Currency != invoice.Currency)
                    throw new PaymentMethodUnavailableException($"No rate from {invoice.Currency} to {prompt.Currency} in the stand-in host.");
                await handler.ConfigurePrompt(context);
            }
            catch (PaymentMethodUnavailableException e)
            {
                prompt.Error = e.Message;
            }
            invoice.Prompts.Add(prompt);
        }
        await invoices.Save(invoice);
        return Json(new { id = invoice.Id });
    }

    [HttpGet("invoices/{invoiceId}")]
    public async Task<IActionResult> Invoice(string invoiceId)
    {
        if (await invoices.GetInvoice(invoiceId) is not { } invoice)
            return NotFound();
        ViewData["Checkouts"] = invoice.Prompts.ToDictionary(p => p.PaymentMethodId, Checkout);
        return View(invoice);
    }

    /// <summary>The invoice as its checkout shows it: each prompt's amount, link and checkout model, and the payments.</summary>
    [HttpGet("api/invoices/{invoiceId}")]
    public async Task<IActionResult> InvoiceJson(string invoiceId)
    {
        if (await invoices.GetInvoice(invoiceId) is not { } invoice)
            return NotFound();
        return Json(new
        {
            invoice.Id, Status = invoice.Status.ToString(), invoice.Price, invoice.Currency,
            Prompts = invoice.Prompts.Select(prompt => new
            {
                prompt.PaymentMethodId, prompt.Currency, prompt.Destination, prompt.Error,
                prompt.Calculate().Due, Details = prompt.Details?.ToString(), Checkout = Checkout(prompt),
                PaymentLink = prompt.Error is not null ? null : links.FirstOrDefault(l => l.PaymentMethodId.ToString() == prompt.PaymentMethodId)?.GetPaymentLink(prompt, Url)
            }),
            Payments = invoice.GetPayments(false).Select(p => new
            {
                p.Id, p.PaymentMethodId, p.Currency, p.Value, Status = p.Status.ToString(), Details = p.Details?.ToString(),
                Link = explorers.FirstOrDefault(e => e.PaymentMethodId.ToString() == p.PaymentMethodId)?.Provider.GetTransactionLink(p.Id)
            })
        });
    }

    /// <summary>A prompt whose method was unavailable has no checkout, as in the host.</summary>
    private CheckoutModel? Checkout(PaymentPrompt prompt)
    {
        if (prompt.Error is not null)
            return null;
        var model = new CheckoutModel();
        handlers.TryGetValue(new PaymentMethodId(prompt.PaymentMethodId), out var handler);
        foreach (var extension in checkouts.Where(c => c.PaymentMethodId.ToString() == prompt.PaymentMethodId))
            extension.ModifyCheckoutModel(new CheckoutModelContext(model, prompt, handler, Url));
        return model;
    }
}
