/*
 * Stand-in for Unity: MonoBehaviour over an interop object, and the frame driver that calls each
 * added component's Update once a frame, as the engine does.
 */
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class MonoBehaviour(IntPtr pointer) : Il2CppObjectBase(pointer);

    /// <summary>The engine's loop: the host steps frames, each one calling every Update.</summary>
    public static class Frames
    {
        public const int PerSecond = 60;
        private static readonly List<(MonoBehaviour Component, MethodInfo Update)> Components = new();

        public static void Add(MonoBehaviour component)
        {
            var update = component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (update is not null) Components.Add((component, update));
        }

        public static void Step()
        {
            foreach (var (component, update) in Components.ToArray())
                update.Invoke(component, null);
        }

        /// <summary>Runs frames at 60 a second for that long.</summary>
        public static void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            for (var frame = 1; frame <= seconds * PerSecond; frame++)
            {
                Step();
                var due = TimeSpan.FromSeconds((double)frame / PerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero) Thread.Sleep(due);
            }
        }
    }
}
