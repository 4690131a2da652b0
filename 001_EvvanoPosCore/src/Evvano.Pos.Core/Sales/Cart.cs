/*
 * Keeps the cashier's cart in memory. It holds lines keyed by product and chosen options,
 * discounts on single lines or on the whole order, and a loyalty reward tied to one member. Most
 * mutating methods check their input, return an error message or null on success, and raise
 * Changed. Totals are computed on read in layers: gross minus line discounts, then an order
 * discount capped by what remains, then a reward capped by what remains after both. Changing lines
 * drops a chosen reward, and shrinking the cart trims the order discount. Clear resets everything
 * and issues a fresh ClientRef, which ToSale sends.
 */
using System.Globalization;

namespace Evvano.Pos.Sales;

public class CartLine
{
    public required Api.Product Product { get; init; }
    public required IReadOnlyList<Api.ProductOption> Options { get; init; }
    public int Qty { get; set; } = 1;

    /// <summary>
    /// The unit price is the product price plus every chosen option's delta. For example, price 10
    /// with one option of +2.5 gives 12.5, and at Qty 3 the Gross is 37.5.
    /// </summary>
    public decimal Unit => Product.Price + Options.Sum(o => o.Delta);
    public decimal Gross => Unit * Qty;

    // خصم على الصنف — النسبة تنحسب من سعر الصنف لا من الفاتورة
    public decimal? DiscountPct { get; internal set; }
    public decimal? DiscountAmount { get; internal set; }
    public bool HasDiscount => Discount > 0;
    /// <summary>
    /// A percentage wins over a fixed amount. It is rounded to 2 places away from zero, so 15% of
    /// 37.5 = 5.625 becomes 5.63. A fixed amount is capped at Gross, so it can never push Total
    /// below zero.
    /// </summary>
    public decimal Discount
    {
        get
        {
            if (DiscountPct is decimal p) return Math.Round(Gross * p / 100, 2, MidpointRounding.AwayFromZero);
            if (DiscountAmount is decimal a) return Math.Min(a, Gross);
            return 0;
        }
    }
    public decimal Total => Gross - Discount;
    /// <summary>
    /// Uses the invariant culture so the decimal separator is a dot whatever the machine culture. A
    /// percentage shows up to two decimals, and a fixed amount shows exactly two.
    /// </summary>
    public string? DiscountText => HasDiscount
        ? (DiscountPct is decimal p ? $"خصم {p.ToString("0.##", CultureInfo.InvariantCulture)}%" : $"خصم {Discount.ToString("0.00", CultureInfo.InvariantCulture)}")
        : null;
    public string? OptionsText => Options.Count == 0 ? null : string.Join("، ", Options.Select(o => o.Name));
    /// <summary>
    /// Returns null when no option has an English name. Otherwise each option without one falls
    /// back to its Arabic Name, so the list keeps every option.
    /// </summary>
    public string? OptionsTextEn => Options.Any(o => !string.IsNullOrWhiteSpace(o.NameEn))
        ? string.Join(", ", Options.Select(o => string.IsNullOrWhiteSpace(o.NameEn) ? o.Name : o.NameEn))
        : null;
    /// <summary>
    /// Option ids are sorted, so the same product with the same options chosen in any order
    /// produces one key, and Add merges those lines.
    /// </summary>
    public string Key => Product.Id + ":" + string.Join(",", Options.Select(o => o.Id).Order());
}

/// <summary>سلة الكاشير — حالة واحدة في الذاكرة، تمسح بعد التحصيل.</summary>
public class Cart
{
    /// <summary>
    /// Add and SetQty enforce these limits. A merge that goes above MaxQty is cut to 99 rather than
    /// refused.
    /// </summary>
    public const int MaxLines = 60, MaxQty = 99;
    public const decimal MaxDiscountAmount = 100_000m; // سقف تدقيقي: فوقه غالبًا إدخال غلط
    private readonly List<CartLine> _lines = [];
    public IReadOnlyList<CartLine> Lines => _lines;
    public event Action? Changed;
    public string? Note { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public bool IsEmpty => _lines.Count == 0;
    /// <summary>
    /// This counts units across all lines, not the number of lines.
    /// </summary>
    public int Count => _lines.Sum(l => l.Qty);
    public decimal Subtotal => _lines.Sum(l => l.Gross);
    public decimal LineDiscounts => _lines.Sum(l => l.Discount);
    public decimal OrderDiscount { get; private set; }   // على الفاتورة ككل
    public string? OrderDiscountNote { get; private set; }
    /// <summary>
    /// The stored OrderDiscount may exceed what is left once a line discount is raised later. The
    /// cap here keeps the applied value within the remainder without losing the stored amount.
    /// </summary>
    public decimal OrderDiscountApplied => Math.Min(OrderDiscount, Subtotal - LineDiscounts);
    public decimal ManualDiscount => LineDiscounts + OrderDiscountApplied;
    public bool HasManualDiscount => ManualDiscount > 0;

    // عميل الولاء — وحده فيه المكافأة، وما حدا ثانٍ
    public Api.LoyaltyCustomer? Member { get; private set; }
    public int? RewardId { get; private set; }      // reward_id من رد قاعدة الولاء
    public bool RewardRedeem { get; private set; }  // redeem بوضع المعلومة
    public decimal RewardAmount { get; private set; }
    public string? RewardNote { get; private set; }
    public bool RewardStale { get; private set; } // تغيّر الإجمالي بعد اختيار المكافأة

    /// <summary>
    /// A positive amount alone is not enough. There must also be either a reward id or the redeem
    /// mode set by SetReward.
    /// </summary>
    public bool HasReward => RewardAmount > 0 && (RewardId != null || RewardRedeem);
    /// <summary>
    /// This is capped by what remains after manual discounts. For example, Subtotal 100,
    /// ManualDiscount 30 and a reward of 80 apply only 70.
    /// </summary>
    public decimal RewardApplied => !HasReward ? 0 : Math.Max(0, Math.Min(RewardAmount, Subtotal - ManualDiscount));
    public decimal Discount => ManualDiscount + RewardApplied;
    public bool HasDiscount => Discount > 0;

    public void SetMember(Api.LoyaltyCustomer? m)
    {
        // Customers are compared by phone, so setting the same member again keeps the reward.
        // ClearReward also raises Changed, so one call can raise it twice.
        if (m is not null && m.Phone != Member?.Phone) ClearReward(); // عميل ثاني: مكافأة الأول ما تنتقل له
        Member = m;
        // The phone is always taken from the member. The name only fills an empty field, so a name
        // the cashier typed is kept.
        if (m?.Phone != null) CustomerPhone = m.Phone;
        if (m?.Name != null && string.IsNullOrWhiteSpace(CustomerName)) CustomerName = m.Name;
        if (m is null)
        {
            CustomerPhone = CustomerName = null;
            ClearReward(); // المكافأة لعميل — ما تروح مع غيره
        }
        Changed?.Invoke();
    }

    public string? SetReward(int? rewardId, bool redeem, decimal amount, string? note)
    {
        if (Member is null || CustomerPhone is null) return "اختر العميل أول";
        if (rewardId is null && !redeem) return "اختر المكافأة";
        if (amount <= 0) return "المكافأة ما لها قيمة على هذا الطلب";
        RewardId = rewardId;
        // Redeem mode is stored only when there is no reward id, so the two modes never coexist.
        RewardRedeem = rewardId is null && redeem;
        // The amount is capped at MaxDiscountAmount and then rounded to 2 places with the default
        // to-even rule.
        RewardAmount = Math.Round(Math.Min(amount, MaxDiscountAmount), 2);
        RewardNote = Clean(note) ?? "مكافأة الولاء";
        RewardStale = false;
        Changed?.Invoke();
        return null;
    }

    public void ClearReward()
    {
        RewardId = null;
        RewardRedeem = false;
        RewardAmount = 0;
        RewardNote = null;
        RewardStale = false;
        Changed?.Invoke();
    }

    // تغيّر الإجمالي = المكافأة تمسح: ما نطبخ قيمة جاهزة والفاتورة واقفة على سعر قديم
    private void LinesChanged()
    {
        // This does not raise Changed itself; every caller raises it afterwards. RewardStale lets
        // the screen tell the cashier that the reward was dropped and must be chosen again.
        if (HasReward) { RewardId = null; RewardRedeem = false; RewardAmount = 0; RewardNote = null; RewardStale = true; }
    }
    public decimal Total => Subtotal - Discount;
    // صاحب الخصم — يبقى مع الفاتورة
    public int? DiscountById { get; set; }
    public string? DiscountByName { get; set; }

    // خصم على صنف واحد. النسبة من الصنف نفسه، والخصم مرن.
    public string? SetLineDiscount(CartLine line, decimal? pct, decimal? amount)
    {
        // Membership is checked by reference, so only a line object taken from Lines is accepted.
        if (!_lines.Contains(line)) return "الصنف مو في السلة";
        if (pct is decimal p && (p < 0 || p > 100)) return "النسبة من 1 إلى 100";
        if (amount is decimal a && (a < 0 || a > line.Gross))
            return "الخصم أكبر من سعر الصنف " + line.Gross.ToString("0.00", CultureInfo.InvariantCulture);
        // Passing zero or null for both values clears the line discount. When a positive
        // percentage is given, the amount is ignored.
        line.DiscountPct = pct is > 0 ? Math.Round(pct.Value, 2) : null;
        line.DiscountAmount = line.DiscountPct is null && amount is > 0 ? Math.Round(amount.Value, 2) : null;
        LinesChanged();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// The order discount does not call LinesChanged, so a chosen reward survives and only its
    /// applied value shrinks through RewardApplied.
    /// </summary>
    public string? SetOrderDiscount(decimal amount, string? note)
    {
        if (amount < 0 || amount > MaxDiscountAmount) return "مبلغ الخصم غير صالح";
        // The check is against what remains after line discounts. The reward is not counted here.
        if (amount > Subtotal - LineDiscounts) return "الخصم أكبر من الإجمالي";
        OrderDiscount = Math.Round(amount, 2);
        OrderDiscountNote = amount > 0 ? Clean(note) : null;
        Changed?.Invoke();
        return null;
    }

    // خصم على الفاتورة بنسبة — ما يلمس أسعار الأصناف.
    // يحسب على ما بقي بعد خصومات الأصناف، ويحترم سقف التدقيق أيضًا.
    public string? SetOrderDiscountPct(decimal pct, string? note)
    {
        if (pct < 0 || pct > 100) return "النسبة من 1 إلى 100";
        // For example, Subtotal 200 with 20 of line discounts at 15% gives 180 × 15 / 100 = 27.00.
        // When no note is given, a default note is built from the percentage.
        var amount = Math.Round((Subtotal - LineDiscounts) * pct / 100, 2, MidpointRounding.AwayFromZero);
        return SetOrderDiscount(amount, pct > 0 ? note ?? "خصم " + pct.ToString("0.##", CultureInfo.InvariantCulture) + "%" : null);
    }

    public string? DiscountNote
    {
        get
        {
            var parts = _lines.Where(l => l.HasDiscount).Select(l => l.Product.Name + " " + l.DiscountText).ToList();
            if (OrderDiscountApplied > 0) parts.Add(OrderDiscountNote ?? "خصم على الفاتورة");
            if (RewardApplied > 0) parts.Add(RewardNote ?? "مكافأة الولاء");
            if (parts.Count == 0) return null;
            var s = string.Join("، ", parts);
            // The combined text is cut to its first 280 characters.
            return s.Length > 280 ? s[..280] : s;
        }
    }

    /// <summary>
    /// Trims the text, maps blank input to null, and keeps at most the first 120 characters.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length > 120 ? s.Trim()[..120] : s.Trim());

    // الفاتورة المبسطة: VAT مستخرج من الإجمالي الشامل
    public static decimal VatOf(decimal total, decimal rate) =>
        rate > 0 ? Math.Round(total * rate / (100 + rate), 2) : 0;

    // الجوال السعودي: 05XXXXXXXX أو صيغ أرقام/دولة شائعة
    public static string? NormalizePhone(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        // Digits from any script, such as Arabic-Indic, are turned into ASCII digits through their
        // numeric value. All other characters are dropped.
        var d = new string(input.Where(char.IsDigit).Select(c => (char)('0' + char.GetNumericValue(c))).ToArray());
        if (d.StartsWith("00966")) d = d[5..];
        else if (d.StartsWith("966")) d = d[3..];
        // A country-code form such as 966 followed by 9 digits starting with 5 loses its prefix,
        // gains a leading 0, and ends as 10 digits starting 05. Anything else returns null.
        if (d.Length == 9 && d[0] == '5') d = "0" + d;
        return d.Length == 10 && d.StartsWith("05") ? d : null;
    }

    /// <summary>
    /// This gives 32 hex characters with no dashes.
    /// </summary>
    public static string NewRef() => Guid.NewGuid().ToString("N");

    // مرجع للفاتورة: حماية ضد تكرارها إذا الشبكة طاحت بين الإرسال والرد
    public string ClientRef { get; private set; } = NewRef();

    // خيارات المنتج صحيحة ومطابقة لتعريفه
    public static string? Validate(Api.Product p, IReadOnlyCollection<int> chosen)
    {
        var valid = p.Groups.SelectMany(g => g.Options).Select(o => o.Id).ToHashSet();
        // Every chosen id must belong to one of this product's groups.
        if (chosen.Any(c => !valid.Contains(c))) return "خيار غير صالح";
        foreach (var g in p.Groups)
        {
            var n = g.Options.Count(o => chosen.Contains(o.Id));
            // A required group with no options does not block the sale. A single-choice group
            // rejects two or more picks.
            if (g.Required && n == 0 && g.Options.Count > 0) return "اختر " + g.Name;
            if (!g.Multiple && n > 1) return "اختر خيارًا واحدًا من " + g.Name;
        }
        return null;
    }

    /// <summary>
    /// Multi-choice groups contribute all their defaults, and single-choice groups only their first
    /// default.
    /// </summary>
    public static List<int> Defaults(Api.Product p) =>
        p.Groups.SelectMany(g => g.Multiple
            ? g.Options.Where(o => o.IsDefault)
            : g.Options.Where(o => o.IsDefault).Take(1)).Select(o => o.Id).ToList();

    /// <summary>
    /// A lone option still needs a choice when its group is required and it is not marked default.
    /// </summary>
    public static bool NeedsChoice(Api.Product p) => p.Groups.Any(g => g.Options.Count > 1 ||
        (g.Required && !g.Options.Any(o => o.IsDefault)));

    public string? Add(Api.Product p, IReadOnlyCollection<int> chosen, int qty = 1)
    {
        if (!p.Available) return p.Name + " غير متوفر اليوم";
        var err = Validate(p, chosen);
        if (err != null) return err;
        // The options keep the product's group order, not the order in which they were picked.
        var opts = p.Groups.SelectMany(g => g.Options).Where(o => chosen.Contains(o.Id)).ToList();
        var line = new CartLine { Product = p, Options = opts, Qty = Math.Clamp(qty, 1, MaxQty) };
        var existing = _lines.FirstOrDefault(l => l.Key == line.Key);
        // A merged line keeps its existing discount. A percentage then scales with the new
        // quantity, while a fixed amount stays the same.
        if (existing != null) existing.Qty = Math.Min(MaxQty, existing.Qty + line.Qty);
        else
        {
            // The line limit applies only to new lines, so merging into a full cart still works.
            if (_lines.Count >= MaxLines) return "السلة ممتلئة";
            _lines.Add(line);
        }
        LinesChanged();
        Changed?.Invoke();
        return null;
    }

    public void SetQty(CartLine line, int qty)
    {
        // A quantity of zero or less removes the line. Both paths trim the order discount because
        // the subtotal may have dropped.
        if (qty <= 0) _lines.Remove(line);
        else line.Qty = Math.Min(MaxQty, qty);
        LinesChanged();
        ClampOrderDiscount();
        Changed?.Invoke();
    }

    public void Remove(CartLine line) { _lines.Remove(line); LinesChanged(); ClampOrderDiscount(); Changed?.Invoke(); }

    // حذف أصناف يقص الخصم على الفاتورة للإجمالي الجديد، ويمسحه إذا فضيت السلة
    private void ClampOrderDiscount()
    {
        // An empty cart drops the order discount, its note and who granted it. Otherwise the
        // discount is cut down to the new remainder.
        if (_lines.Count == 0) { OrderDiscount = 0; OrderDiscountNote = null; DiscountById = null; DiscountByName = null; RewardStale = false; return; }
        if (OrderDiscount > Subtotal - LineDiscounts) OrderDiscount = Subtotal - LineDiscounts;
    }

    public void Clear()
    {
        _lines.Clear();
        CustomerName = CustomerPhone = Note = null;
        OrderDiscount = 0; OrderDiscountNote = null; DiscountById = null; DiscountByName = null;
        Member = null; RewardId = null; RewardRedeem = false; RewardAmount = 0; RewardNote = null; RewardStale = false;
        // A new reference is issued so the next sale is not mistaken for the one just finished.
        ClientRef = NewRef();
        Changed?.Invoke();
    }

    /// <summary>
    /// The cash amount given is sent only for the "cash" method. Blank text fields are sent as
    /// null, and the rest are trimmed.
    /// </summary>
    public Api.SaleIn ToSale(string method, decimal? cashGiven) => new(
        ClientRef,
        _lines.Select(l => new Api.SaleLineIn(l.Product.Id, l.Qty, l.Options.Select(o => o.Id).ToList())).ToList(),
        method, method == "cash" ? cashGiven : null,
        string.IsNullOrWhiteSpace(CustomerName) ? null : CustomerName.Trim(),
        string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone.Trim(),
        string.IsNullOrWhiteSpace(Note) ? null : Note.Trim());

    // مبالغ سريعة فوق الإجمالي — السعودي ما يبي باقي غالبًا
    public static List<decimal> QuickCash(decimal total)
    {
        // The exact total comes first, followed by distinct round-ups that are strictly above it,
        // up to 4 entries. For example, 37 gives 37, 40, 50, 100, and 0 gives only 0.
        var l = new List<decimal> { total };
        foreach (var n in new decimal[] { 5, 10, 20, 50, 100, 200, 500 })
        {
            var v = Math.Ceiling(total / n) * n;
            if (v > total && !l.Contains(v)) l.Add(v);
            if (l.Count >= 4) break;
        }
        return l;
    }
}
