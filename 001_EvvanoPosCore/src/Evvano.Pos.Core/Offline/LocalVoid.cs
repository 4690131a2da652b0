using Evvano.Pos.Api;

namespace Evvano.Pos.Offline;

/// <summary>An offline void and its sync state.</summary>
public record LocalVoid(
    string ClientRef, string CreditNo, string InvoiceNo, string ShiftRef,
    DateTime VoidedAt, decimal Total, decimal CashAmount, decimal CardAmount,
    SyncVoid Payload, Receipt Receipt,
    SaleSync Status = SaleSync.Pending, string? Error = null, int Attempts = 0);
