// PLACEHOLDER (issue 6, game side): the ticker and the hooks.
using ExiledToolkit.Kit;
using Radio.Core;
namespace Radio.Adapters;

internal sealed class RadioTicker : UnityEngine.MonoBehaviour
{
    public static RadioLoop? Loop { get; set; }
}

internal static class RadioHooks
{
    public static void Install(PatchKit patches, RadioSession session, MusicHold holdMusic) { }
}
