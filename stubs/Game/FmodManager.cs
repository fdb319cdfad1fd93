// Stand-in for the game's FmodManager: the game's music and its music bus.
namespace GameCore.HotUpdate
{
    /// <summary>
    /// Records each requested music path in Playing, or null on stop, and prints it, without
    /// playing sound.
    /// </summary>
    public sealed class FmodManager
    {
        public static FmodManager? Instance { get; set; }

        public FMOD.Studio.Bus _bgBus_k__BackingField;

        public string? Playing { get; private set; }

        public void PlayBgMusic(string path)
        {
            Playing = path;
            Console.WriteLine("game: the game's music plays " + path);
        }

        public void PlayBgMusicFadeInTo(string path, float seconds, float volume)
        {
            Playing = path;
            Console.WriteLine($"game: the game's music fades in to {path} over {seconds} s");
        }

        public void StopBgMusic()
        {
            Playing = null;
            Console.WriteLine("game: the game's music stopped");
        }
    }
}
