/*
 * Defines three states, Pending, Synced and Rejected, for tracking a sale's sync.
 */
namespace Evvano.Pos.Offline;

public enum SaleSync { Pending, Synced, Rejected }
