using Evvano.Pos.Api;

namespace Evvano.Pos.Offline;

/// <summary>
/// بيعة محفوظة محليًا تنتظر الرفع — حتى لا تضيع مبيعات طُبعت
/// فواتيرها عند انقطاع الإنترنت.
/// </summary>
public record LocalSale(
    string ClientRef,
    string InvoiceNo,
    string ShiftRef,
    int CashierId,
    DateTime SoldAt,
    decimal Total,
    string Method,
    SyncSale Payload,
    Receipt Receipt,
    SaleSync Status = SaleSync.Pending,
    int? ServerId = null,
    string? ServerCode = null,
    string? Error = null,
    int Attempts = 0)
{
    /// <summary>المبلغ النقدي — في البيعة المقسّمة الجزء النقدي فقط.</summary>
    public decimal CashAmount => Method switch
    {
        "cash" => Total,
        "split" => Math.Min(Total, Payload.CashPart ?? 0),
        _ => 0,
    };

    /// <summary>المبلغ بالشبكة — الباقي بعد النقد.</summary>
    public decimal CardAmount => Total - CashAmount;
}
