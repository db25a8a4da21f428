#nullable enable

namespace LanleRel.TempestRite.Settings;

/// <summary>
/// Configuration entry attributes supported by the BepInEx ConfigurationManager (if it's installed).
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Null leaves a field at ConfigurationManager's default; Order sorts entries within a
    /// category, with higher values shown first.
    /// </summary>
    public int? Order;
    public bool? IsAdvanced;
    public bool? ReadOnly;
    public bool? Browsable;
    public string? DispName;
    public string? Category;
}
