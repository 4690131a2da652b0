namespace Evvano.Pos.Offline;

/// <summary>
/// A shift row as it lives in the local cache -- the same close-out facts the
/// Shifts page shows: when it opened, by whom, the opening float, the tendered
/// sales that fall inside its window, and -- once closed -- the cashier's count
/// and the variance. Including the counted drawer is deliberate: this cache is
/// the outlet the manager opens when the internet is down, and the one number
/// they came for is whether the drawer balanced.
/// </summary>
/// <remarks>
/// Like <see cref="LocalStock"/> this is the same shape in both directions: a
/// *cached* read is that shape with every total computed locally, a *live* read
/// is the server's own <c>Shift</c>.
/// </remarks>
public record LocalShift(string Ref, int OpenedById, string OpenedByName, DateTime OpenedAt,
    decimal OpeningCash, int? ClosedById = null, string? ClosedByName = null, DateTime? ClosedAt = null,
    decimal? CountedCash = null, decimal? ExpectedCash = null, string? Note = null,
    decimal CashSales = 0, decimal CardSales = 0, int SalesCount = 0,
    decimal CashRefunds = 0, decimal CardRefunds = 0, int RefundCount = 0,
    decimal Discounts = 0)
{
    /// <summary>Still open -- nobody has closed it out yet.</summary>
    public bool IsOpen => ClosedAt == null;

    /// <summary>The server's own row, for callers wanting one shape for a cached or live shift
    /// (same rationale as <see cref="LocalStock.ToStock"/>).</summary>
    public Api.SyncShift ToSync() => new(Ref, OpenedById, OpenedByName, OpenedAt, OpeningCash,
        ClosedById, ClosedByName, ClosedAt, CountedCash, ExpectedCash,
        CashSales, CardSales, SalesCount, Note, CashRefunds, CardRefunds, RefundCount, Discounts);
}
