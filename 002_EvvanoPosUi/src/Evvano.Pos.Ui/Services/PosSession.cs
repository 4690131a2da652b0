/*
 * Holds the whole state of one register: pairing, staff sign-in, the till shift, checkout,
 * returns, loyalty lookups, live pre-orders and bookings, and the kitchen board, and raises
 * Changed so the screens redraw. Start or Pair loads the device, staff and catalog cached in the
 * local store, refreshes them from the server, then starts two background loops: one pushes queued
 * shifts, sales and returns through SyncNow, the other polls the live feed. Sales and returns are
 * numbered and written to the local store first, so selling works with no connection; a later sync
 * marks each one synced or rejected and raises the device's last invoice number. A DeviceUnpaired
 * error during refresh, login, sync or polling runs ForgetDevice and sends the register back to
 * pairing. A semaphore for each loop lets only one sync and one poll run at a time; a second
 * caller returns at once instead of waiting.
 */
using Evvano.Pos.Api;
using Evvano.Pos.Offline;
using Evvano.Pos.Printing;
using Evvano.Pos.Sales;

namespace Evvano.Pos.Ui.Services;

/// <summary>
/// State of the cafe register.
///
/// An unpaired device goes through the pairing screen first. Stage tells the
/// shell which screen to show. Sales, shifts and returns are kept in a local
/// store and pushed to the server in the background.
/// </summary>
public class PosSession : IDisposable
{
    /// <summary>
    /// Raised by Notify on every visible change, including from SyncNow and PollLive inside
    /// Task.Run loops, so handlers can run on a thread-pool thread rather than the UI thread.
    /// </summary>
    public event Action? Changed;
    void Notify() => Changed?.Invoke();

    public PosStage Stage { get; private set; }
    /// <summary>
    /// Set around server calls the user waits on (pairing, online login, approvals, loyalty, order
    /// and booking moves) and always cleared in a finally block.
    /// </summary>
    public bool Busy { get; private set; }
    public string? OfflineReason { get; private set; }
    public Notice? Notice { get; private set; }

    public PosApi? Api { get; private set; }
    public string AppVersion => _host.AppVersion;
    /// <summary>The cafe this register is bound to.</summary>
    public string Slug => _config.Slug;
    public DeviceInfo? Device { get; private set; }
    public StaffUser? User { get; private set; }
    public List<StaffMember> Staff { get; private set; } = new();
    public Catalog? Catalog { get; private set; }
    public Cart Cart { get; } = new();
    public CameraAgent Cameras { get; }
    public Receipt? LastReceipt { get; private set; }

    public bool Online { get; private set; }
    public DateTime? LastSyncAt { get; private set; }
    public int PendingCount { get; private set; }
    public int RejectedCount { get; private set; }

    /// <summary>
    /// Shortest trimmed return reason VoidSale accepts; anything shorter is refused with a warning.
    /// </summary>
    public const int MinReason = 3;

    /// <summary>
    /// Secret-store key for the device token. Start needs both this token and a saved slug; if
    /// either is missing it goes straight to pairing.
    /// </summary>
    const string TokenKey = "device-token";
    /// <summary>
    /// SyncNow also pulls device, staff and catalog once the last successful refresh is older than
    /// this.
    /// </summary>
    static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Longest wait between sync rounds when nothing calls Kick.
    /// </summary>
    static readonly TimeSpan SyncEvery = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long a staff id is locked out after its fifth wrong PIN, shared by Login and Approve.
    /// </summary>
    static readonly TimeSpan PinLock = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Longest wait between live-feed polls when nothing calls KickLive.
    /// </summary>
    static readonly TimeSpan LiveEvery = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Appended to the checkout notice when auto-print is on but no printer is configured, so the
    /// cashier knows no paper receipt came out.
    /// </summary>
    const string NoPrinterSuffix = ". ما طلع إيصال: ما فيه طابعة محددة";

    readonly ISecretStore _secrets;
    readonly ISettingsStore _settings;
    readonly IPrinterCatalog _printers;
    readonly PosHostOptions _host;
    readonly LocalStore _store;
    /// <summary>
    /// Replaced and saved under the "device" settings key on Pair and Unpair; its Slug is what
    /// pending sales are tied to.
    /// </summary>
    DeviceConfig _config;
    /// <summary>
    /// Grows by one on every Say. Checkout and PickupOrder read it before and after printing to
    /// tell whether a printer error was announced in between.
    /// </summary>
    long _noticeId;

    Task? _loop;
    Task? _liveLoop;
    readonly CancellationTokenSource _life = new();
    readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Completed by Kick to wake the sync loop early; the loop swaps in a fresh one after it fires.
    /// RunContinuationsAsynchronously keeps the caller of Kick from running the loop's next round
    /// inline on its own thread.
    /// </summary>
    TaskCompletionSource _kick = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// MinValue makes the first SyncNow after start also refresh device, staff and catalog.
    /// </summary>
    DateTime _lastRefresh = DateTime.MinValue;
    /// <summary>
    /// Per staff id, the count of wrong PINs and the time the lock ends; an Until of MinValue means
    /// not locked. Kept in memory only, so a restart clears every lockout.
    /// </summary>
    readonly Dictionary<int, (int Tries, DateTime Until)> _pinFails = new();

    /// <summary>
    /// Loads device, printer and kitchen settings and opens the local database under the host's
    /// data directory. PrintService gets a lambda that reads Printer rather than a copy, so
    /// SavePrinter takes effect without rebuilding it. Cart and camera changes are forwarded to
    /// Changed.
    /// </summary>
    public PosSession(ISecretStore secrets, ISettingsStore settings, IPrinterCatalog printers, PosHostOptions host,
        CameraHostOptions? cameras = null)
    {
        _secrets = secrets;
        _settings = settings;
        _printers = printers;
        _host = host;
        Cameras = new CameraAgent(secrets, cameras ?? new CameraHostOptions(), host.DataDir);
        Cameras.Changed += Notify;
        _store = new LocalStore(Path.Combine(host.DataDir, "pos.db"));
        _config = settings.Load<DeviceConfig>("device");
        Printer = settings.Load<PrinterSettings>("printer");
        Print = new PrintService(() => Printer, printers.Open);
        Kitchen = settings.Load<KitchenSettings>("kitchen");
        Cart.Changed += Notify;
    }

    /// <summary>
    /// Each notice gets a new id. ClearNotice only clears when the id still matches, so a delayed
    /// clear of an older notice cannot wipe a newer one.
    /// </summary>
    public void Say(string text, NoticeKind kind = NoticeKind.Ok) { Notice = new(text, kind, ++_noticeId); Notify(); }
    public void ClearNotice(long id) { if (Notice?.Id == id) { Notice = null; Notify(); } }

    /// <summary>
    /// Builds a fresh HttpClient with a 15-second timeout for the given cafe. The token is null
    /// while pairing and is filled in once the server returns one.
    /// </summary>
    PosApi NewApi(string slug, string? token) => new(new HttpClient
    {
        BaseAddress = new Uri(PosApi.BaseUrl(_host.ServerTemplate, slug)),
        Timeout = TimeSpan.FromSeconds(15)
    }) { DeviceToken = token, AppVersion = _host.AppVersion };

    /// <summary>Where the register points: the slug swapped into the {cafe} placeholder.</summary>
    public string CafeUrlHint(string slug) => PosApi.BaseUrl(_host.ServerTemplate, slug).TrimEnd('/');

    /// <summary>
    /// Notifies only when the flag actually flips, so repeated successes or failures do not redraw
    /// the screen.
    /// </summary>
    void SetOnline(bool online) { if (Online != online) { Online = online; Notify(); } }

    /// <summary>
    /// Missing slug or token means an unpaired device and ends in the pairing stage. Otherwise the
    /// cached device, staff, catalog and open shift are loaded before any network call, so the
    /// register can start offline on the last saved copy.
    /// </summary>
    public async Task Start()
    {
        var token = _secrets.Get(TokenKey);
        if (string.IsNullOrEmpty(_config.Slug) || string.IsNullOrEmpty(token))
        {
            Stage = PosStage.Pair;
            Notify();
            return;
        }

        Api = NewApi(_config.Slug, token);
        Device = _store.GetJson<DeviceInfo>("device");
        Staff = _store.GetJson<List<StaffMember>>("staff") ?? new();
        Catalog = _store.GetJson<Catalog>("catalog");
        Shift = _store.OpenShift();
        CountQueue();

        // Starting is shown while the quiet refresh below runs; the final stage is chosen after
        // it.
        Stage = PosStage.Starting;
        OfflineReason = null;
        Notify();

        await Refresh(quiet: true);
        if (Api is null) return; // the device was revoked

        // Device is still null only when neither the cache nor the server supplied it, which is a
        // first run with no connection. The sync loop is still started below so background syncing
        // continues.
        if (Device is null)
        {
            OfflineReason = "أول تشغيل يحتاج إنترنت عشان ينزل المنيو والموظفين";
            Stage = PosStage.Offline;
        }
        else
        {
            Stage = PosStage.Login;
        }
        // Removes kitchen tickets older than two days from the local store on every start.
        _store.PurgeTickets(DateTime.UtcNow.AddDays(-2));
        StartLoop();
        Notify();
    }

    /// <summary>Pull device + staff + catalog. False when the server could not be reached.</summary>
    public async Task<bool> Refresh(bool quiet = false)
    {
        if (Api is null) return false;
        try
        {
            var device = await Api.Device();
            var staff = await Api.Staff();
            var catalog = await Api.Catalog();

            Device = device;
            Staff = staff;
            Catalog = catalog;
            _store.SetJson("device", device);
            _store.SetJson("staff", staff);
            _store.SetJson("catalog", catalog);
            ForgetStalePins(staff);
            _lastRefresh = DateTime.UtcNow;

            SetOnline(true);
            if (!quiet) Say("تم تحديث المنيو والموظفين");
            Notify();
            return true;
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.DeviceUnpaired)
        {
            // The server no longer knows this device: token and cache are wiped and the stage goes
            // back to pairing.
            ForgetDevice();
            Say(ex.Message, NoticeKind.Error);
            return false;
        }
        catch (PosApiException ex)
        {
            // Only Offline or Server errors mark the register offline. Other errors leave Online
            // unchanged, and while online the exception's own message is shown instead of the
            // offline text.
            if (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server) SetOnline(false);
            if (!quiet) Say(Online ? ex.Message : "ما فيه اتصال. نكمل على النسخة المحفوظة", NoticeKind.Warn);
            return false;
        }
    }

    /// <summary>Drop cached PIN proofs for staff that are gone or whose PIN changed on the panel.</summary>
    void ForgetStalePins(List<StaffMember> staff)
    {
        // PINs cached here are checked against the fresh roster. Example: a cached PIN with stamp
        // 3 while the panel now reports 4 is deleted, so that staff member's next login must go
        // through the server.
        var roster = staff.ToDictionary(s => s.Id);
        foreach (var p in _store.Pins())
        {
            if (!roster.TryGetValue(p.UserId, out var s) || s.PinStamp != p.Stamp) _store.DeletePin(p.UserId);
        }
    }

    // ---------- pairing ----------

    /// <summary>Bind this device with the cafe code from the panel.</summary>
    public async Task<string?> Pair(string cafe, string code)
    {
        var slug = PosApi.ParseSlug(cafe);
        if (slug is null) return "اكتب رابط الكافيه، مثل mycafe.shop.example";
        // Keeps only digits, so "123 456" becomes "123456"; a null code is treated as empty and
        // fails the length check.
        code = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (code.Length != 6) return "رمز الربط 6 أرقام";

        // Switching cafes with unsent sales or returns would merge two cafes' receipt
        // numbers. Refuse until those are sent to their own cafe.
        if ((_store.PendingCount > 0 || _store.PendingVoidCount > 0) && slug != _config.Slug)
        {
            return "فيه مبيعات ما ارتفعت لكافيه ثاني على هذا الجهاز. اربطه بنفس الكافيه أول";
        }

        Busy = true; Notify();
        string? err = null;
        try
        {
            // Pairing starts without a device token; the token from the response is stored and
            // attached to this client afterwards.
            var api = NewApi(slug, null);
            var pair = await api.Pair(code);

            // The token and slug are saved before the refresh so a restart finds the device paired
            // even if the refresh fails.
            _secrets.Set(TokenKey, pair.Token);
            _config = new DeviceConfig { Slug = slug };
            _settings.Save("device", _config);
            api.DeviceToken = pair.Token;
            Api = api;

            // If this refresh fails, the device info returned by the pairing call is used instead.
            await Refresh(quiet: true);
            Device ??= pair.Device;
            Shift = _store.OpenShift();
            Stage = PosStage.Login;
            StartLoop();
            Say($"تم ربط الجهاز «{pair.Device.Name}» بـ {pair.Device.Cafe.Name}");
            return null;
        }
        catch (PosApiException ex) { err = ex.Message; }
        finally { Busy = false; Notify(); }
        return err;
    }

    /// <summary>
    /// Clears the token, the local device cache and all in-memory identity, and returns to pairing.
    /// _config is left as is here; Start still goes to pairing because the token is gone. Unpair
    /// also resets the config.
    /// </summary>
    void ForgetDevice()
    {
        _secrets.Delete(TokenKey);
        _store.ForgetDevice();
        Api = null;
        Device = null;
        User = null;
        Catalog = null;
        Staff = new();
        Cart.Clear();
        Stage = PosStage.Pair;
        Notify();
    }

    /// <summary>Unpair only when there is nothing unsent. Sales never leave the device.</summary>
    public bool Unpair()
    {
        // Unsent sales or returns block unpairing so queued items are not left bound to a cafe the
        // device no longer talks to.
        if (_store.PendingCount > 0 || _store.PendingVoidCount > 0)
        {
            Say("فيه مبيعات ما ارتفعت للسيرفر. وصّل الجهاز بالإنترنت وانتظر المزامنة قبل الفصل", NoticeKind.Error);
            return false;
        }
        ForgetDevice();
        _config = new DeviceConfig();
        _settings.Save("device", _config);
        return true;
    }

    public Task RefreshStaff() => Refresh();

    // ---------- login ----------

    /// <summary>
    /// Sign in. A PIN that was checked online before is verified here against
    /// its stored hash; otherwise the server checks it and returns a staff
    /// token. A PIN that was never verified here cannot sign in while the
    /// server is unreachable.
    /// </summary>
    public async Task<string?> Login(int userId, string pin)
    {
        var st = Staff.FirstOrDefault(s => s.Id == userId);
        if (st is null) return "اختر اسمك";
        // The lockout is checked before any PIN check. Example: 2.3 minutes left shows as 3
        // because the minutes are rounded up.
        if (_pinFails.TryGetValue(userId, out var fails) && fails.Until > DateTime.UtcNow)
            return $"محاولات كثيرة. حاول بعد {Math.Ceiling((fails.Until - DateTime.UtcNow).TotalMinutes)} دقيقة";

        // Local check. Only for a PIN that has signed in here while online and has not been reset since.
        var cached = _store.Pin(userId);
        // A matching stamp means the cached hash is for the PIN now set on the panel. Permissions
        // are taken from the roster because the cached proof does not carry them.
        if (cached is not null && cached.Stamp == st.PinStamp)
        {
            if (!PinVault.Verify(cached, pin)) return Failed(userId);
            _pinFails.Remove(userId);
            SignedIn(new StaffUser(userId, cached.Name, cached.Role, cached.RoleKey, st.Perms));
            return null;
        }

        if (Api is null) return "الجهاز غير مربوط";
        string? err = null;
        Busy = true; Notify();
        try
        {
            // On success the staff token is kept for later staff calls and the PIN hash is cached
            // with the roster's stamp, which enables offline login next time.
            var res = await Api.Login(userId, pin);
            Api.StaffToken = res.Token;
            _store.SavePin(PinVault.Create(res.User.Id, res.User.Name, res.User.Role, res.User.RoleKey, pin, st.PinStamp));
            SetOnline(true);
            _pinFails.Remove(userId);
            // Server permissions win; when the server sends none, the roster's are used.
            SignedIn(res.User with { Perms = res.User.Perms ?? st.Perms });
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server)
        {
            SetOnline(false);
            // With no cached PIN this is a first login here; with a cached PIN its stamp did not
            // match, so the PIN was changed on the panel since it was cached.
            err = cached is null
                ? "أول دخول لك على هذا الجهاز يحتاج إنترنت. بعدها تقدر تدخل بدون نت"
                : "رمزك تغيّر من لوحة التحكم، وأول دخول بعده يحتاج إنترنت";
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.DeviceUnpaired)
        {
            ForgetDevice();
            err = ex.Message;
        }
        catch (PosApiException ex) { err = ex.Message == "الرمز غير صحيح" ? Failed(userId) : ex.Message; }
        finally { Busy = false; Notify(); }
        return err;
    }

    /// <summary>
    /// Counts one more failure. Example: after 4 failures, n becomes 5, the id is locked for
    /// PinLock and the lockout text is returned. A success removes the entry; if the entry is not
    /// removed, a failure after the lock expires makes n 6 and locks again at once.
    /// </summary>
    string Failed(int userId)
    {
        var (n, _) = _pinFails.GetValueOrDefault(userId);
        n++;
        _pinFails[userId] = (n, n >= 5 ? DateTime.UtcNow + PinLock : DateTime.MinValue);
        return n < 5 ? "الرمز غير صحيح" : "محاولات كثيرة. حاول بعد 5 دقائق";
    }

    /// <summary>
    /// The open shift is reloaded from the store, so a shift left open by an earlier cashier
    /// carries on for this one.
    /// </summary>
    void SignedIn(StaffUser u)
    {
        User = u;
        if (Api is not null) Api.UserId = u.Id;
        Shift = _store.OpenShift();
        Stage = PosStage.Sell;
        Notify();
    }

    /// <summary>
    /// Clearing the staff token means server calls that need a signed-in staff member fail until
    /// someone logs in online again. The stage drops back only from Sell.
    /// </summary>
    public void Lock()
    {
        if (Api is not null) { Api.StaffToken = null; Api.UserId = null; }
        User = null;
        if (Stage == PosStage.Sell) Stage = PosStage.Login;
        Notify();
    }

    // ---------- shift ----------

    public LocalShift? Shift { get; private set; }
    /// <summary>
    /// Recomputed from the stored sales and returns of the open shift on every read; all zeros when
    /// no shift is open.
    /// </summary>
    public ShiftTotals ShiftTotals => Shift is null
        ? new ShiftTotals(0, 0m, 0m, 0, 0, 0m, 0m, 0, 0, 0m, 0)
        : ShiftTotals.Of(_store.SalesOfShift(Shift.Ref), _store.VoidsOfShift(Shift.Ref));

    public PrinterSettings Printer { get; private set; }
    public KitchenSettings? Kitchen { get; private set; }
    public PrintService Print { get; }

    public IReadOnlyList<string> InstalledPrinters() => _printers.Installed();

    /// <summary>Open the till with the opening cash.</summary>
    public void OpenShift(decimal openingCash)
    {
        if (User is null || Shift is not null) return;
        Shift = new LocalShift(Cart.NewRef(), User.Id, User.Name, DateTime.UtcNow, Math.Max(0, openingCash));
        _store.SaveShift(Shift);
        Say($"فُتحت الوردية بمبلغ {Money(Shift.OpeningCash)}");
        Kick();
    }

    /// <summary>Close the till, print the Z report. Works offline.</summary>
    public async Task<(LocalShift Shift, ShiftTotals Totals, byte[] Preview)?> CloseShift(decimal counted, string? note)
    {
        if (User is null || Shift is null) return null;
        var totals = ShiftTotals;
        var closed = Shift with
        {
            ClosedById = User.Id, ClosedByName = User.Name, ClosedAt = DateTime.UtcNow, CountedCash = counted,
            ExpectedCash = totals.Expected(Shift.OpeningCash),
            CashSales = totals.Cash, CardSales = totals.Card, SalesCount = totals.Count,
            CashRefunds = totals.CashRefunds, CardRefunds = totals.CardRefunds, RefundCount = totals.RefundCount,
            Discounts = totals.Discounts,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()[..Math.Min(300, note.Trim().Length)],
        };
        // The closed shift is saved and Shift cleared before printing, so a printer failure still
        // leaves the shift closed and queued for sync.
        _store.SaveShift(closed);
        Shift = null;
        Kick();
        var preview = await ShiftPrint(closed, totals);
        Notify();
        return (closed, totals, preview);
    }

    /// <summary>A status report of the open shift without closing it.</summary>
    public async Task<byte[]?> PrintX() => Shift is null ? null : await ShiftPrint(Shift, ShiftTotals);

    /// <summary>
    /// Returns the printed image for display. On a printer error it warns and falls back to the
    /// last preview, or an empty array when there is none.
    /// </summary>
    async Task<byte[]> ShiftPrint(LocalShift s, ShiftTotals t)
    {
        try { return await Print.PrintShift(s, t, Device?.Cafe.Name ?? "", Device?.Branch.Name ?? "", Device?.Name ?? ""); }
        catch (PrinterException ex) { Say(ex.Message, NoticeKind.Warn); return Print.LastPreviewPng ?? Array.Empty<byte>(); }
    }

    public Task RefreshCatalog() => Refresh();

    // ---------- checkout ----------

    public DateTime? LastCheckoutAt { get; private set; }
    /// <summary>
    /// Finish the cart. The sale is numbered and stored on the device, then
    /// pushed to the server with the next sync.
    /// </summary>
    public async Task<Receipt?> Checkout(string method, decimal? cashGiven, decimal? cashPart = null)
    {
        if (Cart.IsEmpty || Device is null || User is null) return null;
        if (Shift is null) { Say("افتح الوردية أول", NoticeKind.Warn); return null; }
        // CheckPayment returns a message for an invalid payment, or null when the method and
        // amounts fit the total.
        var bad = ReceiptBuilder.CheckPayment(Cart.Total, method, cashGiven, cashPart);
        if (bad is not null) { Say(bad, NoticeKind.Warn); return null; }

        if (Cart.HasManualDiscount)
        {
            // A cashier who may void approves their own discount. Anyone else needs a supervisor.
            if (Cart.DiscountById is null && UserCanVoid) { Cart.DiscountById = User.Id; Cart.DiscountByName = User.Name; }
            if (Cart.DiscountById is null) { Say("الخصم يحتاج موافقة مشرف", NoticeKind.Warn); return null; }
        }

        // The next invoice sequence is drawn from the local store, given the device's last server
        // invoice number, which SyncNow raises after each sync.
        var seq = _store.NextInvoiceSeq(Device.LastInvoice);
        var sale = ReceiptBuilder.Build(Cart, Device, User.Id, User.Name, Shift.Ref, seq, method, cashGiven, DateTime.UtcNow, cashPart);
        _store.AddSale(sale);

        var receipt = sale.Receipt;
        LastReceipt = receipt;
        LastCheckoutAt = DateTime.UtcNow;
        // A kitchen ticket is created only when the kitchen board is enabled.
        var ticket = Kitchen?.Enabled == true ? TicketOf(sale) : null;
        if (ticket is not null) _store.AddTicket(ticket);
        Cart.Clear();
        CountQueue();
        Kick();

        var said = _noticeId; // a printer that failed has spoken: its message stays in the sale's
        // Prints when auto-print is on. Otherwise, for cash or split payments with drawer-on-cash
        // set, paperToo is false and only the drawer is opened.
        if (Printer.AutoPrint || ((method == "cash" || method == "split") && Printer.OpenDrawerOnCash))
            await PrintReceipt(receipt, reprint: false, paperToo: Printer.AutoPrint);
        if (ticket is not null && Kitchen!.PrintTickets) await PrintTicket(ticket);

        var noPrinter = Printer.AutoPrint && !Print.Configured;
        // If a Say happened during printing, its text is appended to the sale notice; else, with
        // auto-print on and no printer, the fixed suffix is appended. Either case turns the notice
        // into a warning.
        var printer = _noticeId != said ? ". " + Notice?.Text : noPrinter ? NoPrinterSuffix : "";
        Say((receipt.Change is > 0 ? $"تمت البيعة {receipt.Code}. الباقي {Money(receipt.Change!.Value)}" : $"تمت البيعة {receipt.Code}") + printer,
            printer.Length > 0 ? NoticeKind.Warn : NoticeKind.Ok);
        return receipt;
    }

    /// <summary>
    /// Print the receipt, or only open the drawer. With no printer chosen,
    /// show a preview instead.
    /// </summary>
    public async Task<bool> PrintReceipt(Receipt r, bool reprint = true, bool paperToo = true)
    {
        if (!Print.Configured)
        {
            if (paperToo) Print.Preview(r, reprint);
            return false;
        }
        try
        {
            if (paperToo) await Print.PrintReceipt(r, reprint);
            else await Print.OpenDrawer();
            return true;
        }
        catch (PrinterException ex) { Say(ex.Message, NoticeKind.Warn); return false; }
    }

    /// <summary>Today's sales, newest first, for the reprint and the daily report.</summary>
    public List<LocalSale> TodaySales()
    {
        // Finds the start of today in the receipt time zone as a UTC instant. Example with a
        // two-hour offset: 23:30 UTC is 01:30 local the next day, so the cutoff is 22:00 UTC of
        // the earlier date. At most 200 sales are returned.
        var ksa = DateTime.UtcNow + ReceiptBuilder.SaudiOffset;
        var day = DateTime.SpecifyKind(ksa.Date - ReceiptBuilder.SaudiOffset, DateTimeKind.Utc);
        return _store.SalesSince(day, 200);
    }

    /// <summary>The logged staff holder can void on their own permission. Anyone else needs a void-capable supervisor's PIN first.</summary>
    public bool UserCanVoid => (User?.Perms?.Contains("Void")
        ?? Staff.FirstOrDefault(s => s.Id == User?.Id)?.CanVoid
        ?? User?.IsManager == true);

    /// <summary>Staff who may approve a void, for the panel to list.</summary>
    public List<StaffMember> Supervisors => Staff.Where(s => s.CanVoid && s.Id != User?.Id).ToList();

    /// <summary>
    /// Check a supervisor's PIN before a void goes through. The roster is a
    /// synced copy with hashed PINs, so this works offline, the same way the
    /// cashier's own login does.
    /// </summary>
    public async Task<(StaffMember? Who, string? Error)> Approve(int userId, string pin)
    {
        var sm = Staff.FirstOrDefault(s => s.Id == userId);
        if (sm is null) return (null, "اختر المشرف");
        if (!sm.CanVoid) return (null, $"{sm.Name} ما عنده صلاحية الموافقة");
        if (_pinFails.TryGetValue(userId, out var fails) && fails.Until > DateTime.UtcNow)
            return (null, $"محاولات كثيرة. حاول بعد {Math.Ceiling((fails.Until - DateTime.UtcNow).TotalMinutes)} دقيقة");

        var cached = _store.Pin(userId);
        // A cached hash with a matching stamp is checked locally, so approval works offline for
        // anyone who has signed in here before.
        if (cached is not null && cached.Stamp == sm.PinStamp)
        {
            if (!PinVault.Verify(cached, pin)) return (null, Failed(userId));
            _pinFails.Remove(userId);
            return (sm, null);
        }

        // Never signed in here before. Ask the server once, online only.
        if (Api is null) return (null, "الجهاز غير مربوط");
        Busy = true; Notify();
        try
        {
            var res = await Api.Login(userId, pin);
            // The PIN hash is cached, but the staff token is not kept, so approving does not sign
            // the supervisor in.
            _store.SavePin(PinVault.Create(res.User.Id, res.User.Name, res.User.Role, res.User.RoleKey, pin, sm.PinStamp));
            SetOnline(true);
            _pinFails.Remove(userId);
            // The PIN is cached even when the check below refuses. When the server sends no
            // permission list, the roster's CanVoid, already checked above, decides.
            if (res.User.Perms is not null && !res.User.Perms.Contains("Void"))
                return (null, $"{sm.Name} ما عنده صلاحية الموافقة");
            return (sm, null);
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server)
        {
            SetOnline(false);
            return (null, "موافقة هذا المشرف أول مرة تحتاج إنترنت. أو خله يدخل مرة على الجهاز بالنت");
        }
        catch (PosApiException ex) { return (null, ex.Message == "الرمز غير صحيح" ? Failed(userId) : ex.Message); }
        finally { Busy = false; Notify(); }
    }

    /// <summary>Approve a discount. Null means the cashier approves it on their own permission.</summary>
    public void ApproveDiscount(StaffMember? approver)
    {
        if (User is null) return;
        if (approver is not null) { Cart.DiscountById = approver.Id; Cart.DiscountByName = approver.Name; return; }
        if (UserCanVoid) { Cart.DiscountById = User.Id; Cart.DiscountByName = User.Name; }
    }

    /// <summary>
    /// Attach the loyalty customer at the counter. Online the server says what
    /// they can redeem right now and gives their point total. Offline the
    /// customer is still attached, the points count once the sale syncs, and
    /// rewards wait for the connection.
    /// </summary>
    public async Task<string?> FindMember(string phone, string? name = null)
    {
        var ph = Cart.NormalizePhone(phone);
        // NormalizePhone returns null for a number it cannot read, which stops here before any
        // server call.
        if (ph is null) return "رقم الجوال غير صحيح (05xxxxxxxx)";
        if (Api is null) return "الجهاز غير مربوط";
        Busy = true; Notify();
        try
        {
            var c = await Api.LoyaltyCustomer(ph);
            SetOnline(true);
            // With loyalty switched off, the phone and typed name are still attached to the sale,
            // but as a disabled member.
            if (!c.Enabled) { Cart.SetMember(new LoyaltyCustomer(false, false, Clean(name), ph, null)); return null; }
            // Server values win; the typed name and the normalized phone fill only what the server
            // left empty.
            Cart.SetMember(c with { Phone = c.Phone ?? ph, Name = c.Name ?? Clean(name) });
            return null;
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server)
        {
            SetOnline(false);
            // Enabled with a null Unit is how an offline-attached member is marked; MemberOffline
            // tests exactly that pattern.
            Cart.SetMember(new LoyaltyCustomer(true, false, Clean(name), ph, null) { Unit = null });
            Say("بدون نت: ربطنا الجوال وتنحسب نقاطه لما ترتفع البيعة. الاستبدال يحتاج نت", NoticeKind.Warn);
            return null;
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.StaffSignedOut)
        {
            // The staff token is missing, as after an offline login or Lock, so the server refuses
            // staff calls until an online login.
            return "الاستعلام يحتاج دخولك بالنت: اقفل وادخل برمزك مرة ثانية";
        }
        catch (PosApiException ex) { return ex.Message; }
        finally { Busy = false; Notify(); }
    }

    public bool MemberOffline => Cart.Member is { Enabled: true, Unit: null };

    /// <summary>
    /// Quote a reward against the cart on the server.
    /// Pass a rule id to claim that reward, or redeem=true without one.
    /// </summary>
    public async Task<string?> ApplyReward(int? rewardId, bool redeem)
    {
        if (Cart.Member?.Phone is null) return "اختر العميل أول";
        if (Cart.IsEmpty) return "السلة فاضية";
        if (Api is null) return "الجهاز غير مربوط";
        Busy = true; Notify();
        try
        {
            // Cart lines are sent as sync lines so the server prices the reward against the same
            // quantities, options and line discounts.
            var lines = Cart.Lines.Select(l => new SyncLine(l.Product.Id, l.Qty, l.Options.Select(o => o.Id).ToList(), l.Unit, l.Discount)).ToList();
            // The redeem flag is sent only when no reward id is given, so naming a reward always
            // takes priority.
            var q = await Api.LoyaltyQuote(new LoyaltyQuoteIn(Cart.Member.Phone, lines, rewardId, rewardId is null && redeem));
            SetOnline(true);
            // The quote's reward id is preferred, with the requested one as fallback; SetReward's
            // result is returned as the screen message.
            return Cart.SetReward(q.RewardId ?? rewardId, rewardId is null && redeem, q.Discount, q.Note);
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server)
        {
            SetOnline(false);
            return "الاستبدال يحتاج نت. البيعة تقدر تكمل بدون المكافأة";
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.StaffSignedOut)
        {
            return "الاستبدال يحتاج دخولك بالنت: اقفل وادخل برمزك مرة ثانية";
        }
        catch (PosApiException ex) { return ex.Message; }
        finally { Busy = false; Notify(); }
    }

    /// <summary>
    /// Trims, cuts to 60 characters and turns a blank string into null.
    /// </summary>
    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length > 60 ? s.Trim()[..60] : s.Trim());

    public LocalVoid? VoidOf(string saleRef) => _store.Void(saleRef);
    /// <summary>
    /// Uses the same start of today as TodaySales.
    /// </summary>
    public List<LocalVoid> TodayVoids()
    {
        var ksa = DateTime.UtcNow + ReceiptBuilder.SaudiOffset;
        var day = DateTime.SpecifyKind(ksa.Date - ReceiptBuilder.SaudiOffset, DateTimeKind.Utc);
        return _store.VoidsSince(day);
    }

    /// <summary>
    /// Return a sale. The credit note is stored here, counted against the
    /// open shift right away, then printed. A sale can be returned only once.
    /// </summary>
    public async Task<LocalVoid?> VoidSale(LocalSale sale, string reason, StaffMember? approver)
    {
        if (Device is null || User is null) return null;
        if (Shift is null) { Say("افتح الوردية أول عشان ينحسب المرتجع عليها", NoticeKind.Warn); return null; }
        reason = (reason ?? "").Trim();
        if (reason.Length < MinReason) { Say("اكتب سبب الإرجاع", NoticeKind.Warn); return null; }
        // Longer reasons are cut to 200 characters rather than refused.
        if (reason.Length > 200) reason = reason[..200];
        if (!UserCanVoid && approver?.CanVoid != true) { Say("المرتجع يحتاج موافقة مشرف", NoticeKind.Warn); return null; }
        if (_store.Void(sale.ClientRef) is not null) { Say($"الفاتورة {sale.InvoiceNo} مرتجعة من قبل", NoticeKind.Warn); return null; }
        if (sale.Receipt.IsCredit) return null;

        // When the cashier can void, any approver passed in is ignored and the cashier is recorded
        // as approver.
        var approvedById = UserCanVoid ? null : approver?.Id;
        var approvedByName = UserCanVoid ? null : approver?.Name;
        var v = ReceiptBuilder.BuildCredit(sale, Device, User.Id, User.Name, approvedById ?? User.Id,
            approvedByName ?? User.Name, reason, Shift.Ref, DateTime.UtcNow);
        // AddVoid refusing is a second guard for a sale returned after the check above.
        if (!_store.AddVoid(v)) { Say($"الفاتورة {sale.InvoiceNo} مرتجعة من قبل", NoticeKind.Warn); return null; }

        // Take the original ticket off the kitchen board.
        var ticket = _store.Ticket(sale.ClientRef);
        // A return retires the sale's kitchen ticket if it is still on the board.
        if (ticket is not null && ticket.DoneAt is null) _store.SetTicketDone(ticket.Ref, DateTime.UtcNow);

        CountQueue();
        Kick();

        var printed = false;
        if (Print.Configured)
        {
            try { await Print.PrintReceipt(v.Receipt, reprint: false); printed = true; }
            catch (PrinterException ex) { Say(ex.Message, NoticeKind.Warn); }
        }
        // Joins the cash and card parts of the refund; a split sale produces both instructions, a
        // single-method sale produces one.
        var how = string.Join(" و", new[]
        {
            v.CashAmount > 0 ? $"رجّع للعميل نقدًا {Money(v.CashAmount)}" : null,
            v.CardAmount > 0 ? $"رجّع {Money(v.CardAmount)} على جهاز الشبكة" : null,
        }.Where(x => x is not null));
        // The notice is a warning whenever nothing was printed, whether the printer is missing or
        // failed.
        Say($"تم إرجاع الفاتورة {sale.InvoiceNo} بإشعار {v.CreditNo}. {how}" + (Print.Configured ? "" : ". ما طلع إشعار ورقي: ما فيه طابعة محددة"),
            printed ? NoticeKind.Ok : NoticeKind.Warn);
        Notify();
        return v;
    }

    /// <summary>
    /// Both counters combine sales and returns; the screen shows one number for each.
    /// </summary>
    void CountQueue()
    {
        PendingCount = _store.PendingCount + _store.PendingVoidCount;
        RejectedCount = _store.RejectedCount + _store.RejectedVoidCount;
    }

    public void Kick() => _kick.TrySetResult();

    /// <summary>
    /// Cameras and the live loop start on every call; the sync loop starts only once, so pairing
    /// again after Start does not start a second one.
    /// </summary>
    void StartLoop()
    {
        Cameras.Start(() => Api);
        StartLiveLoop();
        if (_loop is not null) return;
        _loop = Task.Run(async () =>
        {
            while (!_life.IsCancellationRequested)
            {
                // Any exception is swallowed so one bad round cannot end background syncing.
                try { await SyncNow(); } catch { /* the loop never dies */ }
                var kick = _kick.Task;
                // The empty ContinueWith absorbs the cancellation of Task.Delay on Dispose, so the
                // loop reaches its token check and exits.
                await Task.WhenAny(kick, Task.Delay(SyncEvery, _life.Token)).ContinueWith(_ => { });
                // Only a completed kick is replaced; an uncompleted one stays so a Kick that comes
                // later still wakes the next wait.
                if (kick.IsCompleted) _kick = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        });
    }

    /// <summary>Push everything waiting.</summary>
    public async Task SyncNow()
    {
        if (Api is null || !await _syncGate.WaitAsync(0)) return;
        try
        {
            var wasOnline = Online;
            var shifts = _store.PendingShifts();
            // At most 50 sales and 50 returns go in one round; the Kick below starts the next
            // round soon after when more are waiting.
            var sales = _store.PendingSales(50);
            var voids = _store.PendingVoids(50);
            if (shifts.Count > 0 || sales.Count > 0 || voids.Count > 0)
            {
                var res = await Api.Sync(new SyncIn(
                    sales.Select(s => s.Payload).ToList(),
                    shifts.Select(s => s.S.ToSync()).ToList(),
                    voids.Count > 0 ? voids.Select(v => v.Payload).ToList() : null));
                foreach (var r in res.Shifts)
                {
                    // A shift is matched by ref. With no match the tuple is default and hit.S is
                    // null, so nothing is marked. The version read when it was queued is passed
                    // along with the ref.
                    var hit = shifts.FirstOrDefault(s => s.S.Ref == r.ClientRef);
                    if (r.Error is null && hit.S is not null) _store.MarkShiftSynced(hit.S.Ref, hit.Version);
                }
                foreach (var r in res.Sales)
                {
                    if (r.ClientRef is null) continue;
                    if (r.Error is null) _store.MarkSale(r.ClientRef, SaleSync.Synced, r.Id, r.Code);
                    else _store.MarkSale(r.ClientRef, SaleSync.Rejected, error: r.Error);
                }
                foreach (var r in res.Voids ?? new())
                {
                    if (r.ClientRef is null) continue;
                    _store.MarkVoid(r.ClientRef, r.Error is null ? SaleSync.Synced : SaleSync.Rejected, r.Error);
                }
                // The invoice number only moves up, so a server reply with a lower number never
                // rewinds local numbering.
                if (Device is not null && res.LastInvoice > Device.LastInvoice)
                {
                    Device = Device with { LastInvoice = res.LastInvoice };
                    _store.SetJson("device", Device);
                }
                LastSyncAt = DateTime.UtcNow;
                SetOnline(true);
                CountQueue();
                // More pending sales or returns after this batch schedule another round at once
                // instead of waiting SyncEvery.
                if (_store.PendingCount > 0 || (res.Voids is not null && _store.PendingVoids(1).Count > 0)) Kick();
            }

            // The first sync after going back online also brings the menu and staff up to date.
            if (!wasOnline || DateTime.UtcNow - _lastRefresh > RefreshEvery)
            {
                if (await Refresh(quiet: true))
                {
                    // Set only if no sync has been recorded yet, so a refresh alone does not move
                    // the time of the last upload.
                    LastSyncAt ??= DateTime.UtcNow;
                }
            }
            Notify();
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.DeviceUnpaired)
        {
            ForgetDevice();
            Say(ex.Message, NoticeKind.Error);
        }
        catch (PosApiException) { SetOnline(false); }
        finally { _syncGate.Release(); }
    }

    /// <summary>Manual push: always toasts, successful or not.</summary>
    public async Task SyncNowLoud()
    {
        await SyncNow();
        if (!Online) Say("ما فيه اتصال. المبيعات محفوظة في الجهاز وترتفع أول ما يرجع النت", NoticeKind.Warn);
        else if (PendingCount > 0) Say($"باقي {PendingCount} عملية (بيع أو مرتجع) ما ارتفعت، نكمل بالخلفية", NoticeKind.Warn);
        else { LastSyncAt = DateTime.UtcNow; Say("كل المبيعات مرفوعة للسيرفر"); }
    }

    /// <summary>
    /// Moves rejected sales and returns back to pending and tries at once; RejectedCount then tells
    /// whether the server refused them again.
    /// </summary>
    public async Task RetryRejected()
    {
        _store.RetryRejected();
        _store.RetryRejectedVoids();
        CountQueue();
        await SyncNow();
        Say(RejectedCount == 0 ? "ارتفعت المبيعات" : $"{RejectedCount} بيعة ما زالت مرفوضة",
            RejectedCount == 0 ? NoticeKind.Ok : NoticeKind.Warn);
    }

    // ---------- printing ----------

    public void SavePrinter(PrinterSettings s)
    {
        // PrintService reads Printer through its lambda, so new settings apply to the next print.
        Printer = s;
        _settings.Save("printer", s);
        Say("تم حفظ إعدادات الطابعة");
    }

    public async Task TestPrint()
    {
        try { await Print.PrintTest(Device?.Cafe.Name ?? "نقطة البيع", Device?.Name ?? ""); Say("أرسلنا صفحة تجربة للطابعة"); }
        catch (PrinterException ex) { Say(ex.Message, NoticeKind.Error); }
    }

    public async Task OpenDrawer()
    {
        try { await Print.OpenDrawer(); Say("تم فتح الدرج"); }
        catch (PrinterException ex) { Say(ex.Message, NoticeKind.Error); }
    }

    /// <summary>
    /// Two decimals in invariant culture, so 12.5 becomes "12.50" followed by the currency suffix,
    /// whatever the system locale.
    /// </summary>
    public static string Money(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " ر.س";

    // ========== live orders and bookings ==========

    public LiveFeed? Live { get; private set; }
    public event Action? Alert;
    /// <summary>Orders still on the panel that were not picked up at this register.</summary>
    public IEnumerable<LiveOrder> OpenOrders => (Live?.Orders ?? new()).Where(o => { lock (_pickedLocal) return !_pickedLocal.Contains(o.Id); });
    public IEnumerable<LiveBooking> Bookings => Live?.Bookings ?? new();
    public int NewOrders => OpenOrders.Count(o => o.Status == "new");
    public int PendingBookings => Bookings.Count(b => b.Status == "pending");
    /// <summary>
    /// Count of new orders plus pending bookings, the number that calls for staff attention.
    /// </summary>
    public int WaitingCount => NewOrders + PendingBookings;

    /// <summary>
    /// Null until the first poll, so orders and bookings already waiting at start do not ring an
    /// alert.
    /// </summary>
    HashSet<int>? _seenOrders;
    HashSet<int>? _seenBookings;
    TaskCompletionSource _liveKick = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly SemaphoreSlim _liveGate = new(1, 1);

    /// <summary>
    /// Polls only on the login and sell stages; during pairing, start-up or offline the loop just
    /// waits.
    /// </summary>
    void StartLiveLoop()
    {
        if (_liveLoop is not null) return;
        _liveLoop = Task.Run(async () =>
        {
            while (!_life.IsCancellationRequested)
            {
                if (Stage is PosStage.Login or PosStage.Sell)
                {
                    try { await PollLive(); } catch { /* the loop never dies */ }
                }
                var kick = _liveKick.Task;
                await Task.WhenAny(kick, Task.Delay(LiveEvery, _life.Token)).ContinueWith(_ => { });
                if (kick.IsCompleted) _liveKick = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        });
    }

    public void KickLive() => _liveKick.TrySetResult();

    /// <summary>
    /// Skips when unpaired or when a poll is already running.
    /// </summary>
    public async Task PollLive()
    {
        if (Api is null || !await _liveGate.WaitAsync(0)) return;
        try
        {
            var feed = await Api.Live();
            SetOnline(true);
            var orders = feed.Orders.Where(o => o.Status == "new").Select(o => o.Id).ToHashSet();
            var bookings = feed.Bookings.Where(b => b.Status == "pending").Select(b => b.Id).ToHashSet();
            // Only RISE gets an alert, so expiry / completion doesn't re-ring.
            var rose = _seenOrders is not null && (orders.Except(_seenOrders).Any() || bookings.Except(_seenBookings!).Any());
            _seenOrders = orders;
            _seenBookings = bookings;
            // Keeps only locally picked ids that are still in the feed, so the set does not grow
            // for good.
            lock (_pickedLocal) _pickedLocal.IntersectWith(feed.Orders.Select(o => o.Id));
            // The screen is redrawn only when the feed stamp changes or something new arrived.
            var changed = Live?.Stamp != feed.Stamp;
            Live = feed;
            SyncKitchen(feed);
            if (rose) Alert?.Invoke();
            if (changed || rose) Notify();
        }
        catch (PosApiException ex) when (ex.Kind == PosApiErrorKind.DeviceUnpaired)
        {
            ForgetDevice();
            Say(ex.Message, NoticeKind.Error);
        }
        catch (PosApiException ex) when (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server)
        {
            SetOnline(false);
        }
        catch (PosApiException) { /* other errors wait for the next poll */ }
        finally { _liveGate.Release(); }
    }

    /// <summary>Accept, decline, ready or no-show an order. The register is the preparer.</summary>
    public async Task<bool> OrderOp(LiveOrder o, string op, string? reason = null)
    {
        if (Api is null || User is null) return false;
        Busy = true; Notify();
        try
        {
            var r = await Api.MoveOrder(o.Id, op, reason);
            SetOnline(true);
            if (op == "accept")
            {
                var t = PreorderTicket(o);
                // The ticket's ref is keyed by order id, so it is printed only when AddTicket
                // reports it was newly added.
                if (_store.AddTicket(t) && Kitchen!.PrintTickets) await PrintTicket(t);
            }
            if (op is "ready" or "reject" or "noshow" or "picked")
            {
                // Retire whatever pre-order ticket is still on the kitchen board.
                var open = _store.TicketOfOrder(o.Id);
                // Any move that ends the order takes its open ticket off the kitchen board.
                if (open is not null && open.DoneAt is null) _store.SetTicketDone(open.Ref, DateTime.UtcNow);
            }
            // Text from the server is preferred; otherwise a fixed message is picked per
            // operation.
            Say(r.Info ?? (op switch
            {
                "accept" => $"قبلت الطلب {o.Code}، وصار عند المطبخ",
                "ready" => $"الطلب {o.Code} جاهز، والعميل يشوفها في صفحة طلبه",
                "reject" => $"تم الاعتذار عن الطلب {o.Code}",
                "noshow" => $"الطلب {o.Code}: لم يحضر",
                _ => $"تم تسليم الطلب {o.Code}",
            }));
            return true;
        }
        catch (PosApiException ex)
        {
            if (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server) SetOnline(false);
            Say(ex.Kind == PosApiErrorKind.Offline ? "قبول الطلبات يحتاج إنترنت" : ex.Message, NoticeKind.Warn);
            return false;
        }
        finally { Busy = false; KickLive(); Notify(); }
    }

    /// <summary>
    /// Take payment for a pickup order that was pay-later. In effect the
    /// pre-order becomes a receipt: a real sale is written to the open shift,
    /// syncs with the rest, and is marked picked up. Everything after this is
    /// the normal checkout path, so offline sales and totals behave the same.
    /// </summary>
    public async Task<Receipt?> PickupOrder(LiveOrder o, string method, decimal? cashGiven = null, decimal? cashPart = null)
    {
        if (Device is null || User is null) return null;
        // An order paid in advance only needs marking as picked; no sale is written here and null
        // is returned.
        if (o.Paid) { await OrderOp(o, "picked"); return null; }
        if (Shift is null) { Say("افتح الوردية أول", NoticeKind.Warn); return null; }
        var bad = ReceiptBuilder.CheckPayment(o.Total, method, cashGiven, cashPart);
        if (bad is not null) { Say(bad, NoticeKind.Warn); return null; }

        var seq = _store.NextInvoiceSeq(Device.LastInvoice);
        var sale = ReceiptBuilder.BuildPickup(o, Device, User.Id, User.Name, Shift.Ref, seq, method, cashGiven, DateTime.UtcNow, cashPart);
        _store.AddSale(sale);
        // Hidden from OpenOrders at once so it does not show again before the server reflects the
        // pickup.
        lock (_pickedLocal) _pickedLocal.Add(o.Id);

        var ticket = _store.TicketOfOrder(o.Id);
        if (ticket is not null && ticket.DoneAt is null) _store.SetTicketDone(ticket.Ref, DateTime.UtcNow);

        LastReceipt = sale.Receipt;
        LastCheckoutAt = DateTime.UtcNow;
        CountQueue();
        Kick();
        var said = _noticeId;
        if (Printer.AutoPrint || ((method == "cash" || method == "split") && Printer.OpenDrawerOnCash))
            await PrintReceipt(sale.Receipt, reprint: false, paperToo: Printer.AutoPrint);

        var noPrinter = Printer.AutoPrint && !Print.Configured;
        // Same rule as at checkout: a printer message or the no-printer suffix is appended and
        // makes the notice a warning.
        var printer = _noticeId != said ? ". " + Notice?.Text : noPrinter ? NoPrinterSuffix : "";
        Say((sale.Receipt.Change is > 0
                ? $"تم تسليم الطلب {o.Code} بفاتورة {sale.InvoiceNo}. الباقي {Money(sale.Receipt.Change!.Value)}"
                : $"تم تسليم الطلب {o.Code} بفاتورة {sale.InvoiceNo}") + printer,
            printer.Length > 0 ? NoticeKind.Warn : NoticeKind.Ok);
        return sale.Receipt;
    }

    /// <summary>
    /// Returns true when the server accepted the move; the table id and reason are passed as given.
    /// </summary>
    public async Task<bool> BookingOp(LiveBooking b, string op, int? tableId = null, string? reason = null)
    {
        if (Api is null || User is null) return false;
        Busy = true; Notify();
        try
        {
            var r = await Api.MoveBooking(b.Id, op, reason, tableId);
            SetOnline(true);
            Say(r.Info ?? (op switch
            {
                "approve" => $"تم تأكيد الحجز {b.Code}",
                "decline" => $"تم الاعتذار عن الحجز {b.Code}",
                "seated" => $"الحجز {b.Code}: حضر",
                "noshow" => $"الحجز {b.Code}: لم يحضر",
                _ => $"تم تحديث الحجز {b.Code}",
            }));
            return true;
        }
        catch (PosApiException ex)
        {
            if (ex.Kind is PosApiErrorKind.Offline or PosApiErrorKind.Server) SetOnline(false);
            Say(ex.Kind == PosApiErrorKind.Offline ? "الحجوزات تحتاج إنترنت" : ex.Message, NoticeKind.Warn);
            return false;
        }
        finally { Busy = false; KickLive(); Notify(); }
    }

    // ========== kitchen display ==========
    //
    // Pre-order tickets are built here from the live order feed: an accepted
    // pre-order that has not been picked up at this register is drawn on the
    // board like a counter sale.

    readonly HashSet<int> _pickedLocal = new();

    public List<KitchenTicket> KitchenOpen() => _store.OpenTickets();
    public List<KitchenTicket> KitchenDone() => _store.DoneTickets(8);

    public void SaveKitchen(KitchenSettings k)
    {
        Kitchen = k;
        _settings.Save("kitchen", k);
        Say("تم حفظ إعدادات المطبخ");
    }

    /// <summary>A kitchen ticket for a sale rung up at the counter.</summary>
    static KitchenTicket TicketOf(LocalSale sale) => new(
        sale.ClientRef, sale.InvoiceNo, null, sale.SoldAt,
        sale.Receipt.Items.Select(i => new KitchenItem(i.Name, i.Options, i.Qty)).ToList(),
        sale.Receipt.Note, sale.Receipt.Customer, null);

    /// <summary>An accepted pre-order on the board, keyed so it appears only once.</summary>
    static KitchenTicket PreorderTicket(LiveOrder o) => new(
        $"order-{o.Id}", o.Code, o.Id, DateTime.UtcNow,
        o.Items.Select(i => new KitchenItem(i.Name, i.Options, i.Qty)).ToList(),
        o.Note, o.Customer, o.PickupAt);

    /// <summary>
    /// Runs on every poll. Accepted orders not picked up here are added to the board, and the fixed
    /// ref of each ticket keeps repeated polls from adding it twice. Counter-sale tickets have no
    /// order id and are never closed here.
    /// </summary>
    void SyncKitchen(LiveFeed feed)
    {
        var byId = feed.Orders.ToDictionary(o => o.Id);
        // Accepted and not picked up here: put it on the board, once.
        foreach (var o in feed.Orders.Where(o => { lock (_pickedLocal) return o.Status == "accepted" && !_pickedLocal.Contains(o.Id); }))
            _store.AddTicket(PreorderTicket(o));
        // Gone from the feed or no longer accepted: it no longer belongs on the board.
        foreach (var t in _store.OpenTickets().Where(t => t.OrderId is not null))
        {
            // An order that left the feed or changed status closes its ticket.
            if (!byId.TryGetValue(t.OrderId!.Value, out var o) || o.Status != "accepted")
                _store.SetTicketDone(t.Ref, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Mark a ticket done. A pre-order that is still new or accepted is also
    /// marked ready on the server. One tap does both jobs.
    /// </summary>
    public async Task Bump(KitchenTicket t)
    {
        _store.SetTicketDone(t.Ref, DateTime.UtcNow);
        Notify();
        if (t.OrderId is int id && Live?.Orders.FirstOrDefault(o => o.Id == id)
                is { Status: "new" or "accepted" } o && User is not null)
        {
            await OrderOp(o, "ready");
        }
    }

    /// <summary>
    /// Puts the ticket back on the board. For a pre-order that is no longer accepted in the feed,
    /// the next poll closes it again.
    /// </summary>
    public void Recall(KitchenTicket t) { _store.SetTicketDone(t.Ref, null); Notify(); }

    /// <summary>
    /// With no printer configured the ticket is only shown on the board; printer errors become
    /// warnings.
    /// </summary>
    public async Task PrintTicket(KitchenTicket t)
    {
        if (!Print.Configured) return;
        try { await Print.PrintKitchen(t); }
        catch (PrinterException ex) { Say(ex.Message, NoticeKind.Warn); }
    }

    /// <summary>
    /// Cancels the shared token, then completes both kicks so each loop wakes from its wait, sees
    /// the cancellation and exits. The loops are not awaited here.
    /// </summary>
    public void Dispose()
    {
        _life.Cancel();
        Kick();
        _liveKick.TrySetResult();
        Cameras.Dispose();
    }
}
