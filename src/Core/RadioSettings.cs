/*
 * An immutable record of radio settings, where ResumeOnLoad is true unless given.
 */
namespace Radio.Core;

public sealed record RadioSettings(
    int Volume,
    bool PlayWhileExploring,
    string MusicFolder,
    bool GiveMorale,
    double StreamMoraleMinutes,
    bool ResumeOnLoad = true);
