using System.Globalization;
using System.Text.Json;
using Evvano.Pos.Api;
using Microsoft.Data.Sqlite;

namespace Evvano.Pos.Offline;

/// <summary>The cashier's machine remembers everything so the shop never stops
/// for a dead connection: the shift, in-flight sales, the kitchen's Net queue,
/// and the staff's PINs (stored as the same salted hash the server keeps — never
/// the PIN itself). Plain SQLite file; dead simple.</summary>
public class LocalStore
{
    private readonly string _cs;
    private const string SaleCols = "client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, server_id, server_code, error, attempts";
    private const string VoidCols = "payload, status, error, attempts";
    private readonly object _lock = new();

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every statement in the schema is IF NOT EXISTS, so opening an existing file keeps its data.
    /// WAL lets readers continue while a write is in progress.
    /// </summary>
    public LocalStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _cs = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared }.ToString();
        // In sales and voids, status 0 is pending, 1 is synced and 2 is rejected, as the queries
        // below use them. Times are stored as UTC round-trip text and money as invariant text.
        // String comparison and ORDER BY on those columns therefore follow time order, and
        // decimals keep their exact digits.
        Exec("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS meta (k TEXT PRIMARY KEY, v TEXT);
            CREATE TABLE IF NOT EXISTS sales (
              client_ref TEXT PRIMARY KEY, invoice_no TEXT NOT NULL, shift_ref TEXT, cashier_id INTEGER, sold_at TEXT NOT NULL,
              total TEXT NOT NULL, method TEXT NOT NULL, payload TEXT NOT NULL, receipt TEXT NOT NULL,
              status INTEGER NOT NULL DEFAULT 0, server_id INTEGER, server_code TEXT, error TEXT, attempts INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_sales_status ON sales(status);
            CREATE INDEX IF NOT EXISTS ix_sales_shift ON sales(shift_ref);
            CREATE INDEX IF NOT EXISTS ix_sales_sold ON sales(sold_at);
            CREATE TABLE IF NOT EXISTS shifts (ref TEXT PRIMARY KEY, opened_at TEXT NOT NULL, closed INTEGER NOT NULL, payload TEXT NOT NULL,
              version INTEGER NOT NULL DEFAULT 1, synced_version INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS pins (user_id INTEGER PRIMARY KEY, payload TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS kitchen (ref TEXT PRIMARY KEY, order_id INTEGER, created_at TEXT NOT NULL, done_at TEXT, payload TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_kitchen_done ON kitchen(done_at);
            CREATE UNIQUE INDEX IF NOT EXISTS ix_kitchen_order ON kitchen(order_id) WHERE order_id IS NOT NULL;
            CREATE TABLE IF NOT EXISTS voids (
              client_ref TEXT PRIMARY KEY, credit_no TEXT NOT NULL, shift_ref TEXT, voided_at TEXT NOT NULL, payload TEXT NOT NULL,
              status INTEGER NOT NULL DEFAULT 0, error TEXT, attempts INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS ix_voids_shift ON voids(shift_ref);
            CREATE INDEX IF NOT EXISTS ix_voids_status ON voids(status);
            """);
    }

    SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    /// <summary>
    /// Each call opens a fresh connection under one lock, so statements from different threads of
    /// this process never interleave.
    /// </summary>
    void Exec(string sql, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = Cmd(c, sql, args);
            cmd.ExecuteNonQuery();
        }
    }

    static SqliteCommand Cmd(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A null has to be bound as DBNull to write SQL NULL.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// All rows are read into the list before the lock and the connection are released.
    /// </summary>
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string, object?)[] args)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = Cmd(c, sql, args);
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(map(r));
            return list;
        }
    }

    /// <summary>
    /// Every stored time goes through here. The output is fixed-width UTC ending in Z, so text
    /// order equals time order. An Unspecified DateTime is treated as local before conversion.
    /// </summary>
    static string D(DateTime d) => d.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    static string M(decimal v) => v.ToString(CultureInfo.InvariantCulture);
    static string J<T>(T v) => JsonSerializer.Serialize(v, Json);
    static T P<T>(string s) => JsonSerializer.Deserialize<T>(s, Json)!;

    // A small device memory: cached catalog, the device's own identity, etc.
    public string? Get(string key) => Query(
            "SELECT v FROM meta WHERE k=$k", r => r.IsDBNull(0) ? null : r.GetString(0), ("$k", key))
        .FirstOrDefault();
    public void Set(string key, string value) => Exec(
        "INSERT INTO meta(k,v) VALUES($k,$v) ON CONFLICT(k) DO UPDATE SET v=$v", ("$k", key), ("$v", value));
    /// <summary>
    /// Stored JSON that does not parse reads as null rather than throwing, so a corrupt entry
    /// behaves like a missing one.
    /// </summary>
    public T? GetJson<T>(string key) where T : class
    { var s = Get(key); try { return s is null ? null : P<T>(s); } catch (JsonException) { return null; } }
    public void SetJson<T>(string key, T value) => Set(key, J(value));

    // The whole box shares one invoice series (meta: invoice-seq) so two cashiers
    // — or a cashier and the manager's office PC — never print the same number on
    // this branch while offline. Reserved atomically.
    /// <summary>Reserve the next invoice number. <paramref name="floor"/> is the
    /// highest seq the server has already seen for this branch — a reinstall or a
    /// wiped device must never go *below* a number that was already printed.</summary>
    public int NextInvoiceSeq(int floor = 0)
    {
        // The read and the write share one transaction under the lock, so two callers in this
        // process never get the same number. A missing or unparsable value counts as 0. For
        // example, stored 41 with floor 50 gives 51, and stored 41 with floor 0 gives 42.
        lock (_lock)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            int cur;
            using (var g = Cmd(c, "SELECT v FROM meta WHERE k='invoice-seq'", []))
            { g.Transaction = tx; cur = int.TryParse(g.ExecuteScalar() as string, out var v) ? v : 0; }
            var next = Math.Max(cur, floor) + 1;
            using (var s = Cmd(c, "INSERT INTO meta(k,v) VALUES('invoice-seq',$v) ON CONFLICT(k) DO UPDATE SET v=$v",
                       ("$v", next.ToString(CultureInfo.InvariantCulture))))
            { s.Transaction = tx; s.ExecuteNonQuery(); }
            tx.Commit();
            return next;
        }
    }

    /// <summary>
    /// This is the last reserved number, or 0 if none. Reading it does not reserve anything.
    /// </summary>
    public int InvoiceSeq => int.TryParse(Get("invoice-seq"), out var v) ? v : 0;

    // --- Kitchen (Net station) -------------------------------------------

    /// <summary>Insert a ticket, unless one for the same order is already there
    /// (a re-print with no new order). Returns whether a new ticket was added —
    /// so the station only alerts for an order it has not seen yet.</summary>
    public bool AddTicket(KitchenTicket t)
    {
        lock (_lock)
        {
            using var c = Open();
            using var cmd = Cmd(c, """
                INSERT OR IGNORE INTO kitchen(ref, order_id, created_at, done_at, payload)
                VALUES($r,$o,$c,NULL,$p)
                """,
                ("$r", t.Ref), ("$o", t.OrderId), ("$c", D(t.CreatedAt)), ("$p", J(t)));
            // The insert is ignored when the ref already exists. It is also ignored when order_id
            // matches an existing row, through the unique partial index. Tickets without an order
            // id are never deduplicated by order.
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// The done_at column, not the payload, decides completion, because SetTicketDone updates only
    /// the column.
    /// </summary>
    static KitchenTicket ReadTicket(SqliteDataReader r) =>
        P<KitchenTicket>(r.GetString(0)) with
        { DoneAt = r.IsDBNull(1) ? null : DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) };

    public List<KitchenTicket> OpenTickets() => Query(
        "SELECT payload, done_at FROM kitchen WHERE done_at IS NULL ORDER BY created_at", ReadTicket);

    public List<KitchenTicket> DoneTickets(int limit = 8) => Query(
        "SELECT payload, done_at FROM kitchen WHERE done_at IS NOT NULL ORDER BY done_at DESC LIMIT $n", ReadTicket, ("$n", limit));

    public KitchenTicket? Ticket(string reference) => Query(
        "SELECT payload, done_at FROM kitchen WHERE ref=$r", ReadTicket, ("$r", reference)).FirstOrDefault();

    public KitchenTicket? TicketOfOrder(int orderId) => Query(
        "SELECT payload, done_at FROM kitchen WHERE order_id=$o", ReadTicket, ("$o", orderId)).FirstOrDefault();

    /// <summary>
    /// Passing null reopens the ticket.
    /// </summary>
    public void SetTicketDone(string reference, DateTime? doneAt) =>
        Exec("UPDATE kitchen SET done_at=$d WHERE ref=$r", ("$d", doneAt is { } d ? D(d) : null), ("$r", reference));

    /// <summary>
    /// This deletes by creation time whatever the done state, so open tickets older than the cutoff
    /// are removed too.
    /// </summary>
    public void PurgeTickets(DateTime beforeUtc) =>
        Exec("DELETE FROM kitchen WHERE created_at < $b", ("$b", D(beforeUtc)));

    // --- Sales -----------------------------------------------------------

    /// <summary>Record a sale locally *before* trying the network — this row is
    /// the receipt of record even if the process dies mid-sync.</summary>
    public void AddSale(LocalSale s) => Exec("""
        INSERT INTO sales(client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, attempts)
        VALUES($r,$i,$sh,$c,$at,$t,$m,$p,$rc,0,0)
        """,
        ("$r", s.ClientRef), ("$i", s.InvoiceNo), ("$sh", s.ShiftRef), ("$c", s.CashierId), ("$at", D(s.SoldAt)),
        ("$t", M(s.Total)), ("$m", s.Method), ("$p", J(s.Payload)), ("$rc", J(s.Receipt)));

    /// <summary>
    /// Every mark counts as an attempt, whatever the status. A null server id, code or error clears
    /// that column.
    /// </summary>
    public void MarkSale(string clientRef, SaleSync status, int? serverId = null, string? serverCode = null, string? error = null) => Exec("""
        UPDATE sales SET status=$s, server_id=$id, server_code=$code, error=$e, attempts=attempts+1 WHERE client_ref=$r
        """, ("$s", (int)status), ("$id", serverId), ("$code", serverCode), ("$e", error), ("$r", clientRef));

    /// <summary>
    /// This counts an attempt without changing status, server id, code or error.
    /// </summary>
    public void TouchSale(string clientRef) => Exec("UPDATE sales SET attempts=attempts+1 WHERE client_ref=$r", ("$r", clientRef));

    /// <summary>A rejected sale gets another chance once the catalog has re-synced:
    /// every rejected sale is put back in the pending queue.</summary>
    public void RetryRejected() => Exec("UPDATE sales SET status=0, error=NULL WHERE status=2");
    /// <summary>
    /// Oldest first, at most limit rows. Rejected rows stay out until RetryRejected resets them;
    /// their attempt count is kept.
    /// </summary>
    public List<LocalSale> PendingSales(int limit = 50) => Query(
        "SELECT client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, server_id, server_code, error, attempts " +
        "FROM sales WHERE status=0 ORDER BY sold_at LIMIT $n", ReadSale, ("$n", limit));

    public int PendingCount => Query("SELECT COUNT(*) FROM sales WHERE status=0", r => r.GetInt32(0))[0];
    public int RejectedCount => Query("SELECT COUNT(*) FROM sales WHERE status=2", r => r.GetInt32(0))[0];

    public List<LocalSale> SalesSince(DateTime fromUtc, int limit = 200) => Query(
        "SELECT client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, server_id, server_code, error, attempts " +
        "FROM sales WHERE sold_at >= $f ORDER BY sold_at DESC LIMIT $n", ReadSale, ("$f", D(fromUtc)), ("$n", limit));

    /// <summary>Every sale billed on a shift, in order — what the cashier's
    /// Receipts screen shows. Local and synced, alike: the shift is often closed
    /// and back online by the time a customer comes barging in for their
    /// printed invoice.</summary>
    public List<LocalSale> SalesOfShift(string shiftRef) => Query(
        "SELECT client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, server_id, server_code, error, attempts " +
        "FROM sales WHERE shift_ref=$s ORDER BY sold_at", ReadSale, ("$s", shiftRef));

    public LocalSale? Sale(string clientRef) => Query(
        "SELECT client_ref, invoice_no, shift_ref, cashier_id, sold_at, total, method, payload, receipt, status, server_id, server_code, error, attempts FROM sales WHERE client_ref=$r",
        ReadSale, ("$r", clientRef)).FirstOrDefault();

    /// <summary>
    /// A NULL cashier_id reads as 0. The column positions must match the SELECT lists above.
    /// </summary>
    static LocalSale ReadSale(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? 0 : r.GetInt32(3),
        DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        decimal.Parse(r.GetString(5), CultureInfo.InvariantCulture), r.GetString(6),
        P<SyncSale>(r.GetString(7)), P<Receipt>(r.GetString(8)),
        (SaleSync)r.GetInt32(9), r.IsDBNull(10) ? null : r.GetInt32(10), r.IsDBNull(11) ? null : r.GetString(11), r.IsDBNull(12) ? null : r.GetString(12), r.GetInt32(13));

    /// <summary>Drop synced sales older than a cutoff — the cache doesn't have to hold them, the server does.</summary>
    public void Purge(DateTime olderThanUtc)
    {
        // A synced sale whose void is still pending or rejected is kept. PendingVoids joins on the
        // sale row, so deleting the sale would leave that void never offered again. Only synced
        // voids are purged.
        Exec("DELETE FROM sales WHERE status=1 AND sold_at < $f AND client_ref NOT IN (SELECT client_ref FROM voids WHERE status<>1)", ("$f", D(olderThanUtc)));
        Exec("DELETE FROM voids WHERE status=1 AND voided_at < $f", ("$f", D(olderThanUtc)));
    }

    // --- Credits (sale returns) ------------------------------------------

    /// <summary>Queue a void / return. Idempotent on the sale's ref — a return is
    /// recorded once, no matter how many times the cashier taps through.</summary>
    public bool AddVoid(LocalVoid v)
    {
        lock (_lock)
        {
            using var c = Open();
            // client_ref is the primary key, so a second void for the same sale is ignored and
            // this returns false. The payload is stored with status, error and attempts reset.
            // ReadVoid takes those three from the columns that MarkVoid updates.
            using var cmd = Cmd(c, """
                INSERT OR IGNORE INTO voids(client_ref, credit_no, shift_ref, voided_at, payload, status, attempts)
                VALUES($r,$n,$s,$at,$p,0,0)
                """,
                ("$r", v.ClientRef), ("$n", v.CreditNo), ("$s", v.ShiftRef), ("$at", D(v.VoidedAt)),
                ("$p", J(v with { Status = SaleSync.Pending, Error = null, Attempts = 0 })));
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    static LocalVoid ReadVoid(SqliteDataReader r) => P<LocalVoid>(r.GetString(0)) with
    {
        Status = (SaleSync)r.GetInt32(1),
        Error = r.IsDBNull(2) ? null : r.GetString(2),
        Attempts = r.GetInt32(3),
    };

    /// <summary>The offline state of <paramref name="saleRef"/>'s credit, or null
    /// if this till has not recorded one — which is not the same as "the server
    /// has none", so a caller that needs the latter must ask again when online.</summary>
    public LocalVoid? Void(string saleRef) => Query(
        "SELECT payload, status, error, attempts FROM voids WHERE client_ref=$r", ReadVoid, ("$r", saleRef)).FirstOrDefault();

    public List<LocalVoid> VoidsOfShift(string shiftRef) => Query(
        "SELECT payload, status, error, attempts FROM voids WHERE shift_ref=$s ORDER BY voided_at", ReadVoid, ("$s", shiftRef));

    public List<LocalVoid> VoidsSince(DateTime fromUtc) => Query(
        "SELECT payload, status, error, attempts FROM voids WHERE voided_at >= $f ORDER BY voided_at DESC", ReadVoid, ("$f", D(fromUtc)));

    /// <summary>
    /// While its sale is pending or rejected, the void is held back too.
    /// </summary>
    public List<LocalVoid> PendingVoids(int limit = 50) => Query(
        // A void waits on its sale: it names the sale by ref and the server will
        // not find a sale it has not been told about, so a credit whose sale is
        // not yet synced is never offered.
        "SELECT v.payload, v.status, v.error, v.attempts FROM voids v JOIN sales s ON s.client_ref = v.client_ref " +
        "WHERE v.status=0 AND s.status=1 ORDER BY v.voided_at LIMIT $n",
        ReadVoid, ("$n", limit));

    public int PendingVoidCount => Query("SELECT COUNT(*) FROM voids WHERE status=0", r => r.GetInt32(0))[0];
    public int RejectedVoidCount => Query("SELECT COUNT(*) FROM voids WHERE status=2", r => r.GetInt32(0))[0];

    /// <summary>
    /// Every call counts an attempt.
    /// </summary>
    public void MarkVoid(string saleRef, SaleSync status, string? error) => Exec(
        "UPDATE voids SET status=$s, error=$e, attempts=attempts+1 WHERE client_ref=$r", ("$s", (int)status), ("$e", error), ("$r", saleRef));

    /// <summary>Re-offer rejected credits once the catalog has caught up.</summary>
    public void RetryRejectedVoids() => Exec("UPDATE voids SET status=0, error=NULL WHERE status=2");

    // --- Shifts ----------------------------------------------------------

    public void SaveShift(LocalShift s) => Exec("""
        INSERT INTO shifts(ref, opened_at, closed, payload, version, synced_version) VALUES($r,$o,$c,$p,1,0)
        ON CONFLICT(ref) DO UPDATE SET closed=$c, payload=$p, version=version+1
        """, ("$r", s.Ref), ("$o", D(s.OpenedAt)), ("$c", s.IsOpen ? 0 : 1), ("$p", J(s)));

    /// <summary>
    /// If several shifts are open, the most recently opened one is returned.
    /// </summary>
    public LocalShift? OpenShift() => Query(
        "SELECT payload FROM shifts WHERE closed=0 ORDER BY opened_at DESC LIMIT 1", r => P<LocalShift>(r.GetString(0))).FirstOrDefault();

    public LocalShift? Shift(string shiftRef) => Query(
        "SELECT payload FROM shifts WHERE ref=$r", r => P<LocalShift>(r.GetString(0)), ("$r", shiftRef)).FirstOrDefault();

    public List<LocalShift> RecentShifts(int n = 20) => Query(
        "SELECT payload FROM shifts ORDER BY opened_at DESC LIMIT $n", r => P<LocalShift>(r.GetString(0)), ("$n", n));

    /// <summary>
    /// Each SaveShift after the first insert bumps version, so a shift edited after its last sync
    /// shows up here again. opened_at is fixed at the first insert.
    /// </summary>
    public List<(LocalShift S, int Version)> PendingShifts() => Query(
        "SELECT payload, version FROM shifts WHERE version > synced_version ORDER BY opened_at",
        r => (P<LocalShift>(r.GetString(0)), r.GetInt32(1)));

    /// <summary>
    /// This only ever raises synced_version. A late acknowledgement for an older version cannot
    /// hide a newer edit.
    /// </summary>
    public void MarkShiftSynced(string shiftRef, int version) =>
        Exec("UPDATE shifts SET synced_version=$v WHERE ref=$r AND synced_version < $v", ("$v", version), ("$r", shiftRef));

    // --- Pin cache (for login when the server is unreachable) ------------

    public void SavePin(LocalPin p) => Exec("""
        INSERT INTO pins(user_id,payload) VALUES($u,$p) ON CONFLICT(user_id) DO UPDATE SET payload=$p
        """, ("$u", p.UserId), ("$p", J(p)));

    public LocalPin? Pin(int userId) => Query(
        "SELECT payload FROM pins WHERE user_id=$u", r => P<LocalPin>(r.GetString(0)), ("$u", userId)).FirstOrDefault();

    /// <summary>Forget one staff member on this device (fired, role changed, PIN reset).</summary>
    public void DeletePin(int userId) => Exec("DELETE FROM pins WHERE user_id=$u", ("$u", userId));


    /// <summary>Staff known to this device — for the next sync's cache key, so it
    /// reports what it remembers rather than hashing the PINs again.</summary>
    public List<LocalPin> Pins() => Query("SELECT payload FROM pins", r => P<LocalPin>(r.GetString(0)));

    /// <summary>Reset the device to first-boot: forget its token *and* the staff
    /// PINs it remembered — decommissioning a machine, or clearing a mistake, must
    /// not leave its former keepers able to log in with nothing but a network cut.</summary>
    public void ForgetDevice()
    {
        // invoice-seq is kept, so numbering continues above every invoice this device has already
        // printed.
        Exec("DELETE FROM pins");
        Exec("DELETE FROM meta WHERE k IN ('device','staff','catalog')");
    }
}
