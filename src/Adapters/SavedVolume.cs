using BepInEx.Configuration;

namespace Radio.Adapters;

/// <summary>
/// The Radio tab's slider kept in the Volume setting. The session hands the value over in the
/// middle of a page command, and a setting that changes calls the session back with the new
/// settings, so the value waits here and <see cref="RadioLoop"/> puts it in between frames. A
/// slider dragged across many steps in one frame writes the config file once.
/// </summary>
internal sealed class SavedVolume(ConfigEntry<int> volume)
{
    /// <summary>The percent waiting to be put in the setting, or null.</summary>
    private int? _waiting;

    public void Keep(int percent) => _waiting = percent;

    /// <summary>Puts the waiting percent into the setting.</summary>
    public void Save()
    {
        if (_waiting is not { } percent)
        {
            return;
        }
        _waiting = null;
        volume.Value = percent;
    }
}
