namespace Evvano.Pos.Offline;

/// <summary>One item line on a kitchen ticket.</summary>
public record KitchenItem(string Name, string Options, int Qty);

/// <summary>
/// A kitchen ticket: a walk-in sale or a network pre-order.
/// </summary>
public record KitchenTicket(
    string Ref,
    string Code,
    int? OrderId,
    DateTime CreatedAt,
    List<KitchenItem> Items,
    string? Note = null,
    string? Customer = null,
    string? PickupAt = null,
    DateTime? DoneAt = null)
{
    /// <summary>A preorder has an order number; a walk-in does not.</summary>
    public bool IsPreorder => OrderId != null;
}
