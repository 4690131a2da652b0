// A stand-in for the cafe's server: the data it keeps in memory (loaded from the seed file) and the work behind each call.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evvano.Pos.Api;
using Evvano.Pos.Offline;
using Evvano.Pos.Sales;

namespace Evvano.Pos.CafeServer;

public class SeedFile { public List<Cafe> Cafes = new(); }

public class Cafe
{
    public string Slug = "", Name = "", NameEn = "", VatNumber = "", CrNumber = "", Phone = "";
    public string? Logo, CallBase;
    public decimal VatRate = 15;
    public bool Pager, Demo, Suspended;
    public LiveAccepting Accepting = new(true, true);
    public BranchInfo Branch = new(1, "", "", "", "");
    public List<Device> Devices = new();
    public List<Staff> Staff = new();
    public List<OptionGroup> Groups = new();
    public List<CategoryIn> Categories = new();
    public List<LiveTable> Tables = new();
    public Loyalty Loyalty = new();
    public List<OrderIn> Orders = new();
    public List<BookingIn> Bookings = new();

    // What the server learns while running.
    public Dictionary<string, (int UserId, DateTime Expires)> Tokens = new();
    public List<Order> Live = new();
    public List<Booking> Booked = new();
    public List<Sale> Sales = new();
    public List<Credit> Voids = new();
    public List<Shift> Shifts = new();
    public List<Camera> Cameras = new();
    public List<Offer> Offers = new();
    public List<SnapAsk> SnapAsks = new();
    public List<Snap> Snaps = new();
    public List<Clip> Clips = new();

    public CafeInfo Info => new(Slug, Name, NameEn, Phone, VatNumber, CrNumber, VatRate, Logo!, Demo, Pager, CallBase!);
    public DeviceInfo InfoOf(Device d) => new(d.Id, d.Name, d.Prefix, Branch, Info, d.LastInvoice);
    public Product? Product(int id) => Categories.SelectMany(c => c.Products).FirstOrDefault(p => p.Id == id) is { } p ? p.ToApi(this) : null;
    public Catalog Catalog() => new(VatRate, Categories.Select(c => new Category(c.Id, c.Name, c.Products.Select(p => p.ToApi(this)).ToList())).ToList());
}

public class Device { public int Id, LastInvoice; public string Name = "", Prefix = "", PairCode = ""; public string? Token, Version; }

public class Staff
{
    public int Id, PinChanges;
    public string Name = "", Role = "", RoleKey = "", Pin = "";
    public List<string> Perms = new();
    public string PinStamp => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Id}:{Pin}:{PinChanges}")))[..12].ToLowerInvariant();
    public StaffMember ToMember() => new(Id, Name, Role, RoleKey, PinStamp, Perms);
    public StaffUser ToUser() => new(Id, Name, Role, RoleKey, Perms);
}

public class CategoryIn { public int Id; public string Name = ""; public List<ProductIn> Products = new(); }

public class ProductIn
{
    public int Id; public string Name = ""; public string? NameEn, Image; public decimal Price; public bool Available = true;
    public List<int> Groups = new();
    public Product ToApi(Cafe c) => new(Id, Name, Price, Image!, Available, Groups.Select(g => c.Groups.First(x => x.Id == g)).ToList(), NameEn);
}

public class Loyalty
{
    public bool Enabled; public string Mode = "Points", Unit = "نقطة";
    public decimal EarnPerRiyal = 1, RedeemValue = 1; public int RedeemPoints = 10, StampsForReward;
    public string? StampReward;
    public List<Tier> Tiers = new();
    public List<Reward> Rewards = new();
    public List<Member> Members = new();
    public bool Stamped => Mode == "Stamps";
}
public class Tier { public string Key = "", Text = ""; public int From; }
public class Reward { public int Id, Cost; public string Name = ""; public string? Desc; public decimal? Amount; }
public class Member { public string Phone = ""; public string? Name; public int Points, Stamps, Earned; }

// Shapes the panel (and the seed) use to place pre-orders and bookings.
public record ItemIn(int P, int Q = 1, List<int>? O = null);
public record OrderIn(string? Customer, string? Phone, List<ItemIn> Items, int PickupIn = 15, bool Paid = false, string? Note = null, bool OnTheWay = false);
public record BookingIn(string? Customer, string? Phone, int Party = 2, string? Day = null, string? Time = null, int? InMinutes = null, string? Area = null, string? Note = null);

public class Order
{
    public int Id; public string Code = "", Status = "new"; public DateTime CreatedAt, PickupAt;
    public bool Paid, OnTheWay; public string? Customer, Phone, Note, Reason; public int? SaleId;
    public List<LiveItem> Items = new();
}
public class Booking
{
    public int Id, Party; public string Code = "", Status = "pending"; public DateTime At;
    public string? Customer, Phone, Area, Note, Reason; public int? TableId;
}
public record Sale(int Id, string ClientRef, string Code, int DeviceId, DateTime At, decimal Total, string Method, Receipt Receipt, SyncSale? Payload)
{
    public string? VoidCode { get; set; }
}
public record Credit(int Id, int DeviceId, SyncVoid Payload);
public record Shift(int Id, int DeviceId, SyncShift Payload);
public record Camera(int DeviceId, CameraReport Report, DateTime At);
public class Offer { public long Id; public int DeviceId; public string Key = "", Sdp = ""; public DateTime? At; public bool Handed; public bool Answered; public string? Answer, Error; }
public class SnapAsk { public int DeviceId; public string Key = ""; public bool Handed; }
public record Snap(int DeviceId, string Key, int Size, string? Type, DateTime At) { [JsonIgnore] public byte[] Data { get; init; } = []; }
public class Clip
{
    public long Id; public int DeviceId, Seconds, Pre; public string Key = ""; public DateTime? At; public bool Recording, Handed;
    public int Uploads, VideoSize, SnapSize; public string? VideoType, SnapType, Error; public bool FromRecording;
    [JsonIgnore] public byte[]? Video, Snap;
}

public class CafeState
{
    public static readonly TimeSpan Ksa = TimeSpan.FromHours(3);
    static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web) { IncludeFields = true };
    public static readonly Dictionary<string, string> OrderAr = new()
    {
        ["new"] = "جديد", ["accepted"] = "قيد التحضير", ["ready"] = "جاهز", ["picked"] = "تم التسليم",
        ["rejected"] = "معتذر عنه", ["noshow"] = "لم يحضر",
    };
    public static readonly Dictionary<string, string> BookingAr = new()
    {
        ["pending"] = "بانتظار التأكيد", ["approved"] = "مؤكد", ["declined"] = "معتذر عنه",
        ["seated"] = "حضر", ["noshow"] = "لم يحضر",
    };

    public List<Cafe> Cafes { get; }
    int _ids = 100;
    public int NextId() => ++_ids;

    public CafeState(string seedPath)
    {
        Cafes = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(seedPath), SeedJson)!.Cafes;
        foreach (var c in Cafes)
        {
            foreach (var d in c.Devices) d.Token = TokenOf(c, d);
            foreach (var o in c.Orders) PlaceOrder(c, o);
            foreach (var b in c.Bookings) PlaceBooking(c, b);
        }
    }

    public Cafe? Cafe(string slug) => Cafes.FirstOrDefault(c => c.Slug == slug);

    /// <summary>A device's token follows from its pair code, so a restarted server still knows the paired registers.</summary>
    public static string TokenOf(Cafe c, Device d) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{c.Slug}:{d.Id}:{d.PairCode}"))).ToLowerInvariant();

    static DateTime Local(DateTime utc) => utc + Ksa;
    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Ksa);
    static string Iso(DateTime utc) => Local(utc).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
    static string Hm(DateTime utc) => Local(utc).ToString("HH:mm", CultureInfo.InvariantCulture);
    public static int Seq(string invoiceNo) =>
        int.TryParse(invoiceNo[(invoiceNo.LastIndexOf('-') + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    // ---------- pre-orders and bookings ----------

    public string? PlaceOrder(Cafe c, OrderIn o)
    {
        if (o.Items is not { Count: > 0 }) return "الطلب بدون أصناف";
        var items = new List<LiveItem>();
        foreach (var i in o.Items)
        {
            if (c.Product(i.P) is not { } p) return $"صنف غير معروف (رقم {i.P})";
            var opts = p.Groups.SelectMany(g => g.Options).Where(x => i.O?.Contains(x.Id) == true).ToList();
            var unit = p.Price + opts.Sum(x => x.Delta);
            var q = Math.Max(1, i.Q);
            items.Add(new(p.Id, p.Name, opts.Count == 0 ? null : string.Join("، ", opts.Select(x => x.Name)), q, unit, unit * q));
        }
        var id = NextId();
        c.Live.Add(new Order
        {
            Id = id, Code = $"P-{id}", CreatedAt = DateTime.UtcNow, PickupAt = DateTime.UtcNow.AddMinutes(o.PickupIn),
            Paid = o.Paid, OnTheWay = o.OnTheWay, Customer = o.Customer, Phone = o.Phone, Note = o.Note, Items = items,
        });
        return null;
    }

    public string? PlaceBooking(Cafe c, BookingIn b)
    {
        DateTime at;
        if (b.Time is not null)
        {
            if (!DateOnly.TryParse(b.Day ?? Today.ToString("yyyy-MM-dd"), CultureInfo.InvariantCulture, out var day)
                || !TimeOnly.TryParse(b.Time, CultureInfo.InvariantCulture, out var time)) return "اكتب اليوم والوقت مثل 2025-01-31 و 19:30";
            at = DateTime.SpecifyKind(day.ToDateTime(time) - Ksa, DateTimeKind.Utc);
        }
        else
        {
            var t = DateTime.UtcNow.AddMinutes(b.InMinutes ?? 60);
            at = new DateTime(t.Ticks - t.Ticks % TimeSpan.FromMinutes(15).Ticks, DateTimeKind.Utc);
        }
        if (b.Party < 1) return "عدد الأشخاص غير صحيح";
        var id = NextId();
        c.Booked.Add(new Booking
        {
            Id = id, Code = $"B-{id}", At = at, Party = b.Party, Customer = b.Customer, Phone = b.Phone, Area = b.Area, Note = b.Note,
        });
        return null;
    }

    /// <summary>Tables with enough seats that no other confirmed booking holds within two hours of this one.</summary>
    public List<LiveTable> FreeTables(Cafe c, Booking b) => c.Tables.Where(t => t.Seats >= b.Party && !c.Booked.Any(x =>
        x != b && x.TableId == t.Id && x.Status is "approved" or "seated" && Math.Abs((x.At - b.At).TotalHours) < 2)).ToList();

    public LiveOrder ToLive(Order o) => new(o.Id, o.Code, o.Status, OrderAr[o.Status], Hm(o.PickupAt), Hm(o.CreatedAt),
        o.Status is "new" or "accepted" or "ready" && DateTime.UtcNow > o.PickupAt, o.OnTheWay, o.Paid,
        o.Items.Sum(i => i.Total), o.Note, o.Customer, o.Phone, o.Items);

    public LiveBooking ToLive(Cafe c, Booking b) => new(b.Id, b.Code, b.Status, BookingAr[b.Status], Iso(b.At),
        Local(b.At).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Hm(b.At), b.Party, b.Area!, b.Note!, b.Customer!, b.Phone!,
        c.Tables.FirstOrDefault(t => t.Id == b.TableId)?.Number!, FreeTables(c, b));

    public LiveFeed Feed(Cafe c)
    {
        var orders = c.Live.Where(o => DateOnly.FromDateTime(Local(o.CreatedAt)) == Today || DateOnly.FromDateTime(Local(o.PickupAt)) == Today)
            .Select(ToLive).ToList();
        var bookings = c.Booked.Where(b => DateOnly.FromDateTime(Local(b.At)) is var d && (d == Today || (b.Status == "pending" && d > Today)))
            .OrderBy(b => b.At).Select(b => ToLive(c, b)).ToList();
        var body = JsonSerializer.SerializeToUtf8Bytes(new { c.Accepting, orders, bookings }, PosApi.Json);
        return new(Convert.ToHexString(SHA1.HashData(body))[..16].ToLowerInvariant(), c.Accepting, orders, bookings);
    }

    // ---------- receipts ----------

    Receipt NewReceipt(Cafe c, int id, string code, string clientRef, DateTime atUtc, string cashier, string? customer, string? note,
        List<ReceiptItem> items, decimal total, string method, decimal? given, decimal? cashPart, decimal discount = 0, string? discountNote = null)
    {
        var vat = Cart.VatOf(total, c.VatRate);
        decimal? change = method == "cash" ? (given ?? total) - total : method == "split" && cashPart is { } cp ? (given ?? cp) - cp : null;
        var (callNo, callUrl) = ReceiptBuilder.Call(c.Info, Seq(code), clientRef);
        return new Receipt(id, code, ReceiptBuilder.LocalTime(atUtc),
            new ReceiptCafe(c.Name, c.NameEn, c.VatNumber, c.CrNumber, c.Phone),
            new ReceiptBranch(c.Branch.Name, c.Branch.Phone, c.Branch.Address), cashier, customer, note, items,
            total, vat, total - vat, c.VatRate, method, method is "cash" or "split" ? given ?? cashPart ?? total : null, change,
            string.IsNullOrWhiteSpace(c.VatNumber) ? null : ZatcaTlv.Build(c.Name, c.VatNumber, atUtc, total, vat),
            callNo, callUrl, discount, discountNote, method == "split" ? cashPart : null, method == "split" && cashPart is { } p ? total - p : null);
    }

    static ReceiptItem ItemOf(Product p, List<int> chosen, int qty, decimal unit, decimal discount)
    {
        var opts = p.Groups.SelectMany(g => g.Options).Where(o => chosen.Contains(o.Id)).ToList();
        return new(p.Name, opts.Count == 0 ? null! : string.Join("، ", opts.Select(o => o.Name)), qty, unit, unit * qty,
            p.NameEn, opts.Any(o => o.NameEn is not null) ? string.Join(", ", opts.Select(o => o.NameEn ?? o.Name)) : null,
            discount, discount > 0 ? "خصم " + discount.ToString("0.00", CultureInfo.InvariantCulture) : null);
    }

    string StaffName(Cafe c, int id) => c.Staff.FirstOrDefault(s => s.Id == id)?.Name ?? "";

    /// <summary>An online sale: priced from the catalog, numbered on the device's series.</summary>
    public (Receipt? Receipt, string? Error) Sell(Cafe c, Device d, Staff who, SaleIn s)
    {
        if (c.Sales.FirstOrDefault(x => x.ClientRef == s.ClientRef) is { } old) return (old.Receipt, null);
        if (s.Lines is not { Count: > 0 }) return (null, "السلة فاضية");
        if (s.Method is not ("cash" or "card")) return (null, "اختر طريقة الدفع");
        var items = new List<ReceiptItem>();
        foreach (var l in s.Lines)
        {
            if (c.Product(l.P) is not { } p) return (null, $"صنف غير معروف (رقم {l.P})");
            if (!p.Available) return (null, p.Name + " غير متوفر اليوم");
            if (l.Q < 1) return (null, "الكمية غير صحيحة");
            if (Cart.Validate(p, l.O ?? new()) is { } bad) return (null, bad);
            var unit = p.Price + p.Groups.SelectMany(g => g.Options).Where(o => l.O?.Contains(o.Id) == true).Sum(o => o.Delta);
            items.Add(ItemOf(p, l.O ?? new(), l.Q, unit, 0));
        }
        var total = items.Sum(i => i.Total);
        if (s.Method == "cash" && s.CashGiven is { } g && g < total) return (null, "المبلغ المستلم أقل من الإجمالي");
        var seq = d.LastInvoice + 1;
        d.LastInvoice = seq;
        var code = ReceiptBuilder.InvoiceNo(d.Prefix, seq);
        var id = NextId();
        var receipt = NewReceipt(c, id, code, s.ClientRef, DateTime.UtcNow, who.Name, s.Name, s.Note, items, total, s.Method, s.CashGiven, null);
        c.Sales.Add(new Sale(id, s.ClientRef, code, d.Id, DateTime.UtcNow, total, s.Method, receipt, null));
        Earn(c, s.Phone, s.Name, total);
        return (receipt, null);
    }

    public List<SaleSummary> TodaySales(Cafe c) => c.Sales.Where(s => DateOnly.FromDateTime(Local(s.At)) == Today)
        .OrderByDescending(s => s.At).Select(s => new SaleSummary(s.Id, s.Code, s.Total, s.Method, ReceiptBuilder.LocalTime(s.At))).ToList();

    // ---------- sync ----------

    public SyncResult Sync(Cafe c, Device d, SyncIn batch) => new(
        (batch.Sales ?? new()).Select(s => SyncSale(c, d, s)).ToList(),
        (batch.Shifts ?? new()).Select(s => SyncShift(c, d, s)).ToList(),
        d.LastInvoice,
        batch.Voids?.Select(v => SyncVoid(c, d, v)).ToList());

    SyncItemResult SyncSale(Cafe c, Device d, SyncSale s)
    {
        if (c.Sales.FirstOrDefault(x => x.ClientRef == s.ClientRef) is { } old) return new(s.ClientRef, old.Id, old.Code, null);
        if (s.Lines is not { Count: > 0 }) return new(s.ClientRef, null, null, "البيعة بدون أصناف");
        if (s.Lines.FirstOrDefault(l => c.Product(l.P) is null) is { } unknown)
            return new(s.ClientRef, null, null, $"صنف غير معروف في المنيو (رقم {unknown.P})");
        if (c.Sales.Any(x => x.Code == s.InvoiceNo)) return new(s.ClientRef, null, null, $"رقم الفاتورة {s.InvoiceNo} مستخدم لبيعة ثانية");

        var id = NextId();
        var items = s.Lines.Select(l => ItemOf(c.Product(l.P)!, l.O ?? new(), l.Q, l.U, l.D)).ToList();
        var at = s.SoldAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(s.SoldAt, DateTimeKind.Utc) : s.SoldAt.ToUniversalTime();
        var receipt = NewReceipt(c, id, s.InvoiceNo, s.ClientRef, at, StaffName(c, s.CashierId), s.Name, s.Note, items,
            s.Total, s.Method, s.CashGiven, s.CashPart, s.Discount, s.DiscountNote);
        c.Sales.Add(new Sale(id, s.ClientRef, s.InvoiceNo, d.Id, at, s.Total, s.Method, receipt, s));
        d.LastInvoice = Math.Max(d.LastInvoice, Seq(s.InvoiceNo));

        if (s.OrderId is { } oid && c.Live.FirstOrDefault(o => o.Id == oid) is { } order)
        {
            order.Status = "picked";
            order.Paid = true;
            order.SaleId = id;
        }
        if ((s.RewardId is not null || s.Redeem) && Member(c, s.Phone) is { } m
            && Quote(c, m.Phone, s.Lines, s.RewardId, s.Redeem).Quote is { } q)
        {
            m.Points = Math.Max(0, m.Points - q.Points);
            m.Stamps = Math.Max(0, m.Stamps - q.Stamps);
        }
        Earn(c, s.Phone, s.Name, s.Total);
        return new(s.ClientRef, id, s.InvoiceNo, null);
    }

    SyncItemResult SyncShift(Cafe c, Device d, SyncShift s)
    {
        var i = c.Shifts.FindIndex(x => x.Payload.ClientRef == s.ClientRef);
        var id = i >= 0 ? c.Shifts[i].Id : NextId();
        if (i >= 0) c.Shifts[i] = new Shift(id, d.Id, s);
        else c.Shifts.Add(new Shift(id, d.Id, s));
        return new(s.ClientRef, id, null, null);
    }

    SyncItemResult SyncVoid(Cafe c, Device d, SyncVoid v)
    {
        if (c.Voids.FirstOrDefault(x => x.Payload.ClientRef == v.ClientRef) is { } old) return new(v.ClientRef, old.Id, old.Payload.CreditNo, null);
        if (c.Sales.FirstOrDefault(s => s.ClientRef == v.ClientRef) is not { } sale)
            return new(v.ClientRef, null, null, "الفاتورة الأصلية ما وصلت السيرفر");
        var id = NextId();
        c.Voids.Add(new Credit(id, d.Id, v));
        sale.VoidCode = v.CreditNo;
        return new(v.ClientRef, id, v.CreditNo, null);
    }

    // ---------- loyalty ----------

    public static Member? Member(Cafe c, string? phone) =>
        Cart.NormalizePhone(phone) is { } ph ? c.Loyalty.Members.FirstOrDefault(m => m.Phone == ph) : null;

    void Earn(Cafe c, string? phone, string? name, decimal total)
    {
        var l = c.Loyalty;
        if (!l.Enabled || Cart.NormalizePhone(phone) is not { } ph) return;
        var m = Member(c, ph);
        if (m is null) l.Members.Add(m = new Member { Phone = ph, Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim() });
        var n = l.Stamped ? 1 : (int)Math.Floor(total * l.EarnPerRiyal);
        if (l.Stamped) m.Stamps += n; else m.Points += n;
        m.Earned += n;
    }

    public LoyaltyCustomer Customer(Cafe c, string phone)
    {
        var l = c.Loyalty;
        if (!l.Enabled) return new(false, Phone: phone);
        var m = Member(c, phone);
        var balance = m is null ? 0 : l.Stamped ? m.Stamps : m.Points;
        var tier = l.Tiers.Where(t => t.From <= (m?.Earned ?? 0)).MaxBy(t => t.From);
        string? def = l.Stamped
            ? (l.StampsForReward > 0 && balance >= l.StampsForReward ? l.StampReward ?? "مكافأة الأختام" : null)
            : (balance >= l.RedeemPoints ? $"كل {l.RedeemPoints} {l.Unit} = {l.RedeemValue.ToString("0.##", CultureInfo.InvariantCulture)} ر.س" : null);
        return new(true, m is not null, m?.Name, phone, l.Mode, l.Unit, tier?.Key, tier?.Text,
            m?.Points ?? 0, m?.Stamps ?? 0, l.StampsForReward, def,
            l.Rewards.Select(r => new LoyaltyRewardInfo(r.Id, r.Name, r.Desc, r.Cost, balance >= r.Cost)).ToList());
    }

    /// <summary>What a reward is worth on these lines: points at the redeem rate (capped by the cart), a stamp card, or a named reward.</summary>
    public (LoyaltyQuote? Quote, string? Error) Quote(Cafe c, string phone, List<SyncLine> lines, int? rewardId, bool redeem)
    {
        var l = c.Loyalty;
        if (!l.Enabled) return (null, "برنامج الولاء موقف في الكافيه");
        if (lines is not { Count: > 0 }) return (null, "السلة فاضية");
        var units = new List<decimal>();
        decimal total = 0;
        foreach (var x in lines)
        {
            if (c.Product(x.P) is not { } p) return (null, $"صنف غير معروف (رقم {x.P})");
            var unit = p.Price + p.Groups.SelectMany(g => g.Options).Where(o => x.O?.Contains(o.Id) == true).Sum(o => o.Delta);
            units.Add(unit);
            total += unit * x.Q - x.D;
        }
        if (total <= 0) return (null, "المكافأة ما لها قيمة على هذا الطلب");
        var m = Member(c, phone);
        var balance = m is null ? 0 : l.Stamped ? m.Stamps : m.Points;
        if (rewardId is not null)
        {
            if (l.Rewards.FirstOrDefault(r => r.Id == rewardId) is not { } r) return (null, "المكافأة غير موجودة");
            if (balance < r.Cost) return (null, $"الرصيد ما يكفي لـ«{r.Name}»");
            var worth = Math.Min(r.Amount ?? units.Min(), total);
            return (new(worth, r.Name, l.Stamped ? 0 : r.Cost, l.Stamped ? r.Cost : 0, r.Id), null);
        }
        if (!redeem) return (null, "اختر المكافأة");
        if (l.Stamped)
        {
            if (l.StampsForReward <= 0 || balance < l.StampsForReward) return (null, "الأختام ما تكفي للمكافأة");
            return (new(Math.Min(units.Min(), total), l.StampReward ?? "مكافأة الأختام", 0, l.StampsForReward, null), null);
        }
        var steps = Math.Min(balance / l.RedeemPoints, (int)Math.Floor(total / l.RedeemValue));
        if (steps <= 0) return (null, "الرصيد ما يكفي للاستبدال");
        var points = steps * l.RedeemPoints;
        return (new(steps * l.RedeemValue, $"استبدال {points} {l.Unit}", points, 0, null), null);
    }
}
