/*
 * Immutable records describe a sync batch: SyncIn bundles sales, shifts and voids, and each void
 * names its shift through the ShiftRef string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Evvano.Pos.Api;

public record SyncShift(
    string  ClientRef,
    int?    OpenedById,
    string? OpenedByName,
    DateTime OpenedAt,
    decimal OpeningCash,
    int?    ClosedById,
    string? ClosedByName,
    DateTime? ClosedAt,
    decimal? CountedCash,
    decimal? ExpectedCash,
    decimal CashSales,
    decimal CardSales,
    int     SalesCount,
    string? Note,
    decimal CashRefunds = 0m,
    decimal CardRefunds = 0m,
    int     RefundCount = 0,
    decimal Discounts   = 0m);

public record SyncVoid(
    string  ClientRef,
    string  CreditNo,
    DateTime VoidedAt,
    string? Reason,
    int     ById,
    string? ByName,
    int?    ApprovedById,
    string? ApprovedByName,
    string  ShiftRef);

public record SyncIn(
    List<SyncSale>  Sales,
    List<SyncShift> Shifts,
    List<SyncVoid>? Voids = null);
