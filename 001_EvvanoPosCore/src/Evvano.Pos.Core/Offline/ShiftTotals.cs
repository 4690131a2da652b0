namespace Evvano.Pos.Offline;

/// <summary>مجاميع الوردية من مبيعاتها ومرتجعاتها — لشاشة الوردية وتقريري X وZ والمزامنة.</summary>
public record ShiftTotals(int Count, decimal Cash, decimal Card, int CashCount, int CardCount,
    decimal CashRefunds, decimal CardRefunds, int RefundCount, int SplitCount, decimal Discounts, int DiscountCount)
{
    public decimal Total => Cash + Card;
    public decimal Refunds => CashRefunds + CardRefunds;
    /// <summary>
    /// Net subtracts both refund kinds from all takings: cash 500 plus card 300 minus refunds 80
    /// gives 720. The drawer's expected figure uses cash alone.
    /// </summary>
    public decimal Net => Total - Refunds;

    /// <summary>المتوقع في الدرج: البداية + النقدي − المرتجع نقدًا.</summary>
    public decimal Expected(decimal opening) => opening + Cash - CashRefunds;

    /// <summary>البيعة المقسّمة يدخل نقدها في النقدي وباقيها في الشبكة، وتنعد في SplitCount.</summary>
    public static ShiftTotals Of(List<LocalSale> sales, List<LocalVoid> voids) => new(
        sales.Count, sales.Sum(s => s.CashAmount), sales.Sum(s => s.CardAmount),
        sales.Count(s => s.Method == "cash"), sales.Count(s => s.Method == "card"),
        voids.Sum(v => v.CashAmount), voids.Sum(v => v.CardAmount), voids.Count,
        sales.Count(s => s.Method == "split"),
        sales.Sum(s => s.Payload.Discount), sales.Count(s => s.Payload.Discount > 0));
}
