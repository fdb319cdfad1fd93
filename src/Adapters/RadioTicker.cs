using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// The Unity component that drives the radio: the game calls Update every frame and OnDestroy
/// when the plug-in goes, both on the game's thread.
/// </summary>
internal sealed class RadioTicker : UnityEngine.MonoBehaviour
{
    /// <summary>Set by the plug-in before the component is added, so the first frame has it.</summary>
    public static RadioLoop? Loop { get; set; }

    private void Update() => Loop?.Update(UnityEngine.Time.time);

    /// <summary>The plug-in is disabled: nothing of the radio may outlive it.</summary>
    private void OnDestroy() => Loop?.Shutdown();
}
