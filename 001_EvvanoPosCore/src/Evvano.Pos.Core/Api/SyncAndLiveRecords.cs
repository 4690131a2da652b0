namespace Evvano.Pos.Api;

/// <summary>Per-item outcome of a bulk /api/sync call. <c>Id</c> is set on success; <c>Error</c> on failure. <c>Code</c> echoes the human invoice number for Sales (and Voids) so the cashier can record it.</summary>
public record SyncItemResult(string? ClientRef, int? Id, string? Code, string? Error);

/// <summary>Per-collection outcome of a bulk /api/sync call, plus the new <c>LastInvoice</c> number the cashier should adopt next. <c>Voids</c> is null on servers / pending entries that don't carry voids (backwards compat).</summary>
public record SyncResult(List<SyncItemResult> Sales, List<SyncItemResult> Shifts, int LastInvoice, List<SyncItemResult>? Voids = null);

/// <summary>Line item in a live-order detail (mirrors the kitchen/waiter JSON shape).</summary>
public record LiveItem(int? ProductId, string Name, string? Options, int Qty, decimal Unit, decimal Total);

/// <summary>One day's orders for the waiter / admin live screen. Status is the raw enum value (kitchen uses it for colour coding); StatusAr is a ready-to-display Arabic label.</summary>
public record LiveOrder(int Id, string Code, string Status, string StatusAr, string PickupAt, string CreatedAt,
    bool Late, bool OnTheWay, bool Paid, decimal Total, string? Note,
    string? Customer, string? Phone, List<LiveItem> Items);

/// <summary>A dine-in table (the waiter's floor view).</summary>
public record LiveTable(int Id, string Number, int Seats, string? Area);
