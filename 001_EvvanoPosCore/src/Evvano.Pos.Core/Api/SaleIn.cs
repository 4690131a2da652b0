using System.Text.Json;

namespace Evvano.Pos.Api;

/// <summary>One line of an operator-entered sale.</summary>
public record SaleLineIn(int P, int Q, List<int> O);

/// <summary>An operator-entered sale (POST body).</summary>
public record SaleIn(string ClientRef, List<SaleLineIn> Lines, string Method,
    decimal? CashGiven, string? Name, string? Phone, string? Note);

/// <summary>Cafe identity shown on a receipt.</summary>
public record ReceiptCafe(string Name, string NameEn, string VatNumber,
    string CrNumber, string Phone);

/// <summary>Branch identity shown on a receipt.</summary>
public record ReceiptBranch(string Name, string Phone, string Address);
