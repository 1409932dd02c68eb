namespace Valdarex.Catalog.Enums;

/// <summary>Logical scope for a stored setting value.</summary>
public enum SettingScope
{
    /// <summary>Org-wide setting (applies everywhere).</summary>
    Organization = 0,
    /// <summary>Bound to a specific device; never leaves it.</summary>
    Device = 1,
    /// <summary>Bound to a specific user.</summary>
    User = 2,
}
