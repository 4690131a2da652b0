using Evvano.Pos.Api;
using Evvano.Pos.Ui.Services;
using Microsoft.AspNetCore.Components;

namespace Evvano.Pos.Ui.Components;

/// <summary>Online orders + table bookings — the pre-sale board.
/// Accepting & handing over, and letting a booking in or declining it.</summary>
public partial class OrdersPanel
{
    [Parameter] public EventCallback OnClose { get; set; }

    // A fresh arrival opens on its tab; otherwise the Orders board.
    private Tab _tab;

    private readonly Dictionary<int, int> _table = [];
    private int? _rejecting;
    private string? _reason;

    /// <summary>Arming a button for a second press — a misclick on a press
    /// that moves money should not be one click away.</summary>
    private string? _armed;

    private LiveOrder? _choosePay;
    private LiveOrder? _paying;
    private string _payMethod = "cash";
    private static readonly (string Status, string Title)[] Columns = [("new", "جديد"), ("accepted", "قيد التحضير"), ("ready", "جاهز")];
    private static readonly string[] OrderReasons = ["الصنف خلص", "زحمة، ما نلحق بالوقت", "المحل بيقفل"];
    private static readonly string[] BookingReasons = ["ما فيه طاولات فاضية", "المحل محجوز لمناسبة", "خارج أوقات الحجز"];

    protected override void OnInitialized()
    {
        base.OnInitialized();

        if (S.NewOrders == 0 && S.PendingBookings > 0) _tab = Tab.Bookings;

        S.KickLive();
    }

    /// <summary>A bookable table on this booking, for the radio.</summary>
    private int? Picked(LiveBooking b)
        => _table.TryGetValue(b.Id, out var t) && b.Tables.Any(x => x.Id == t)
            ? t
            : b.Tables.FirstOrDefault()?.Id;

    private void StartReject(LiveOrder o)
    {
        _rejecting = o.Id;
        _reason = null;
    }

    private bool Armed(string key) => _armed == key;

    /// <summary>The first tap arms the button, the second carries it out.</summary>
    private async Task Twice(string key, Func<Task<bool>> act)
    {
        if (_armed != key)
        {
            _armed = key;
            _ = Task.Delay(3000).ContinueWith(_ => InvokeAsync(() =>
            {
                if (_armed == key) { _armed = null; StateHasChanged(); }
            }));
            return;
        }

        _armed = null;
        await act();
    }

    private async Task Reject(LiveOrder o)
    {
        if (await S.OrderOp(o, "reject", _reason))
            _rejecting = null;
    }

    private async Task Decline(LiveBooking b)
    {
        if (await S.BookingOp(b, "decline", reason: _reason))
            _rejecting = null;
    }

    // Handing an order over may collect what the restaurant is owed — the
    // dialog gathers it in that case. A paid order goes out as it is.
    private async Task Pickup(LiveOrder o)
    {
        if (o.Paid) await S.PickupOrder(o, "online");
        else _choosePay = o;
    }

    private void StartPay(string method)
    {
        _payMethod = method;
        _paying = _choosePay;
        _choosePay = null;
    }

    private async Task<bool> PayPickup(string method, decimal? given, decimal? cashPart)
        => _paying is not null && await S.PickupOrder(_paying, method, given, cashPart) is not null;

    private async Task PrintTicket(LiveOrder o)
    {
        if (!S.Print.Configured)
        {
            S.Say("ما فيه طابعة محددة. اخترها من الإعدادات", NoticeKind.Warn);
            return;
        }

        var t = S.KitchenOpen().FirstOrDefault(x => x.OrderId == o.Id);

        if (t is not null) await S.PrintTicket(t);
    }

    private enum Tab
    {
        Orders,
        Bookings,
    }
}
