using System.ComponentModel;

namespace DordeBex;

/// <summary>
/// ReadOnly starts as null, which leaves the setting unspecified until it is assigned.
/// </summary>
public class ConfigurationManagerAttributes
{
    // ReSharper disable once UnusedAutoPropertyAccessor.Global
    public bool? ReadOnly = null!;
}
