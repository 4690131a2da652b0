namespace Evvano.Pos.Api;

/// <summary>One configured checkbox/choice group attached to a menu item.</summary>
public record OptionGroup(
    int Id, string Name, bool Required, bool Multiple, List<ProductOption> Options);

/// <summary>One concrete option, e.g. "دوبل شوت". <c>Delta</c> is the price change
/// (can be negative).</summary>
public record ProductOption(
    int Id, string Name, decimal Delta, bool IsDefault, string? NameEn = null);
