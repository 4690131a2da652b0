namespace Evvano.Pos.Api;

/// <summary>Paired cafe / brand, vendored from the server at pair time.</summary>
public record CafeInfo(string Slug, string Name, string NameEn, string Phone, string VatNumber, string CrNumber,
	decimal VatRate, string Logo, bool Demo, bool Pager = false, string CallBase = null);

/// <summary>Paired branch / location, vendored from the server at pair time.</summary>
public record BranchInfo(int Id, string Name, string Phone, string Address, string City);

/// <summary>
/// What the pair endpoint sends back: the device, its branch and its cafe.
/// </summary>
public record DeviceInfo(int Id, string Name, string Prefix, BranchInfo Branch, CafeInfo Cafe, int LastInvoice = 0);

/// <summary>Result of a pair call, with the device token.</summary>
public record PairResult(string Token, DeviceInfo Device);
