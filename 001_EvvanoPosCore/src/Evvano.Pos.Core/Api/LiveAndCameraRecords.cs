using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Evvano.Pos.Api;

/// live booking record
public record LiveBooking(
    int Id, string Code, string Status, string StatusAr,
    string At, string Day, string Time, int Party,
    string Area, string Note, string Customer, string Phone,
    string Table, List<LiveTable> Tables);

/// the operation toggles
public record LiveAccepting(bool Orders, bool Bookings);

/// the live feed of orders and bookings
public record LiveFeed(
    string Stamp, LiveAccepting Accepting,
    List<LiveOrder> Orders, List<LiveBooking> Bookings);

/// reply to a staff move
public record MoveResult(bool Ok, string Status, string Info);

/// a camera and whether it is online
public record CameraReport(
    string Key, string Name, bool Online,
    bool Playback = false);

/// a camera connection offer
public record CameraOffer(
    long Id, string Key, string Sdp, DateTime? At = null);
