// Stand-in for the ExiledToolkit plug-in itself, as BepInEx loads it: it starts the record
// player's screen and, every frame on the game's thread, hands on what the screen's page sent.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit.Web;
using GameCore.HotUpdate;

namespace ExiledToolkit
{
    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "ExiledToolkit", "0.19.0")]
    public sealed class Plugin : BasePlugin
    {
        public override void Load()
        {
            Screen.Start();
            // The screen's page follows the game's screen: it loads again when the screen opens or closes.
            Screen.Follow(MusicPlayerWindow.Instance.OpenId);
            MusicPlayerWindow.Instance.Changed += Screen.Follow;
            AddComponent<PagePump>();
        }
    }

    /// <summary>Delivers the page's messages and calls on the game's thread, once a frame.</summary>
    internal sealed class PagePump : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            Screen.Pump();
            PageInbox.Pump();
        }
    }
}
