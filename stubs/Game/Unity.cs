// Stand-in for Unity and Il2CppInterop: components ticked by a frame loop, the game's time, the
// clipboard and Application, and Il2CppObjectBase.TryCast.
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A component. As in Unity, its Update and OnDestroy are found by name and called by the
    /// frame loop.
    /// </summary>
    public class MonoBehaviour : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private static readonly List<MonoBehaviour> Live = new();

        internal static T Add<T>(T component) where T : MonoBehaviour
        {
            lock (Live)
            {
                Live.Add(component);
            }
            return component;
        }

        /// <summary>One frame: Update on every live component.</summary>
        public static void TickAll()
        {
            foreach (var component in Snapshot())
            {
                component.Call("Update");
            }
        }

        /// <summary>Destroys every component, calling OnDestroy, as Unity does on quit.</summary>
        public static void DestroyAll()
        {
            foreach (var component in Snapshot())
            {
                component.Call("OnDestroy");
            }
            lock (Live)
            {
                Live.Clear();
            }
        }

        /// <summary>The first live component of type <typeparamref name="T"/>, or null.</summary>
        public static T? FindObjectOfType<T>() where T : MonoBehaviour => Snapshot().OfType<T>().FirstOrDefault();

        /// <summary>Destroys one component, calling its OnDestroy.</summary>
        public static void Destroy(MonoBehaviour component)
        {
            lock (Live)
            {
                if (!Live.Remove(component))
                {
                    return;
                }
            }
            component.Call("OnDestroy");
        }

        private static MonoBehaviour[] Snapshot()
        {
            lock (Live)
            {
                return Live.ToArray();
            }
        }

        /// <summary>As in Unity, an exception thrown by a component is logged and the game goes on.</summary>
        private void Call(string name)
        {
            try
            {
                GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"[Error  :     Unity] {GetType().Name}.{name}: {ex.InnerException}");
            }
        }
    }

    /// <summary>The game's clock, in seconds since the start, set by the frame loop.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard's text.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Application
    {
        /// <summary>Opens a link or a folder with the desktop; here it is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("game: the desktop opens " + url);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>This object as <typeparamref name="T"/>, or null when it is not one.</summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
