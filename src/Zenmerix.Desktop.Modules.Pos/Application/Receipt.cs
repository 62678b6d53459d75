using System;
using System.Collections.Generic;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Printable receipt / invoice view-model. Built from a persisted sale by <see
/// cref="ReceiptBuilder"/> and rendered by the receipt printer.</summary>
public sealed record Receipt(
    // Company header
    string CompanyName,
    string? CompanyAddress,
    string? CompanyPhone,
    string? CompanyEmail,
    string? VatNumber,
    string? LogoUrl,
    string? Footer,
    // Sale
    string ReceiptNo,
    string? InvoiceNo,
    DateTime OccurredAtUtc,
    string CashierName,
    string? CustomerName,
    string? DeviceCode,
    string? CurrencyCode,
    IReadOnlyList<ReceiptLine> Lines,
    decimal SubTotal,
    decimal DiscountTotal,
    decimal VatTotal,
    decimal GrandTotal,
    IReadOnlyList<ReceiptTender> Tenders,
    decimal PaidTotal,
    decimal ChangeDue,
    decimal CreditAmount,
    SaleSyncState SyncState,
    string? Note)
{
    /// <summary>True while the sale is still pending sync — drives the "offline · sync pending" note.</summary>
    public bool ShowOfflineNote => SyncState == SaleSyncState.Pending;
}

/// <summary>One receipt line. <paramref name="PriceOverridden"/> drives the print ★ marker.</summary>
public sealed record ReceiptLine(string ItemName, int Quantity, decimal UnitPrice, decimal LineTotal,
    bool PriceOverridden);

/// <summary>One receipt tender row, optionally carrying the tendered amount &amp; the change given, and an
/// external reference.</summary>
public sealed record ReceiptTender(string Label, decimal Amount, decimal? AmountTendered = null, decimal? ChangeDue = null,
    string? Reference = null);
