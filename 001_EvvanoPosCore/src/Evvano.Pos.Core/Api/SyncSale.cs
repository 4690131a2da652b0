using System;
using System.Collections.Generic;

namespace Evvano.Pos.Api;

// Recent-sales row.
public record SaleSummary(int Id, string Code, decimal Total, string Method, string At);

// One line of a queued (offline) sale.
public record SyncLine(int P, int Q, List<int> O, decimal U, decimal D = 0);

// One queued (offline) sale.
public record SyncSale(
    string ClientRef, string InvoiceNo, string ShiftRef,
    int CashierId, DateTime SoldAt,
    List<SyncLine> Lines,
    string Method,
    decimal? CashGiven,
    string Name, string Phone, string Note,
    decimal Total,
    int? OrderId = null,
    decimal Discount = 0,
    string DiscountNote = null,
    int? DiscountById = null,
    decimal? CashPart = null,
    int? RewardId = null,
    bool Redeem = false
);
