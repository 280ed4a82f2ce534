namespace Belnozo.Core;

/// <summary>The tabs of the settings page.</summary>
public enum SettingsTab
{
    Graphics,
    Sound,
}
