// PLACEHOLDER (issue 5): to be replaced by the FMOD wrapper and FmodOutput's other half.
namespace Radio.Adapters;
internal static class Fmod
{
    public static string? Find() => "FMOD isn't written yet";
    public static int Stop(nint channel) => throw new NotImplementedException();
    public static int PlaySound(nint system, nint sound, nint group, bool paused, out nint channel) => throw new NotImplementedException();
    public static int SetPriority(nint channel, int priority) => throw new NotImplementedException();
    public static int SetVolume(nint channel, float volume) => throw new NotImplementedException();
    public static int SetPaused(nint channel, bool paused) => throw new NotImplementedException();
}
internal sealed partial class FmodOutput
{
    public void SetVolume(float volume) => _volume = volume;
    private bool TryGetGroup() => throw new NotImplementedException();
    private bool TryMakeSound(nint system) => throw new NotImplementedException();
}
