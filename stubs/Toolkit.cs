/*
 * Stand-in for the mod toolkit the plug-in depends on (ExiledToolkit): the mod log, settings
 * watchers, the claims registry, Harmony patching by name, game singletons and language, sliced
 * jobs, and the web UI bridge (scripts run in the game's web view, messages the pages post).
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameCore.HotUpdate;
using HarmonyLib;

namespace ExiledToolkit
{
    /// <summary>A mod's log: to its log source and to its own file under BepInEx, kept under MaxFileBytes.</summary>
    public sealed class ModLog(ManualLogSource source, string fileName)
    {
        public long MaxFileBytes { get; init; } = 1 << 20;
        public string FilePath { get; } = Path.Combine(Paths.GameRootPath, "BepInEx", fileName);

        public void Write(string text)
        {
            source.LogInfo(text);
            WriteFileOnly(text);
        }

        public void WriteError(string text)
        {
            source.LogError(text);
            WriteFileOnly("error: " + text);
        }

        public void WriteFileOnly(string text)
        {
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n";
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length + line.Length > MaxFileBytes)
                {
                    var kept = File.ReadAllText(FilePath);
                    File.WriteAllText(FilePath, kept[(kept.Length / 2)..]);
                }
                File.AppendAllText(FilePath, line);
            }
        }
    }

    /// <summary>The size of a mod's panels in the mod manager, in percent.</summary>
    public static class ModUiSize
    {
        public static ConfigEntry<int> Bind(ConfigFile config, string section, string english, string chinese)
            => config.Bind(section, "UiSize", 100, new ConfigDescription(
                (english ?? "The size of this mod's panels, in percent.") + "\n" + (chinese ?? "本模组面板的大小（百分比）。"),
                new AcceptableValueRange<int>(50, 200)));
    }

    public static class LiveSettings
    {
        /// <summary>Runs the action at once, then on every change of the entries.</summary>
        public static void Watch(Action action, ConfigEntryBase[] entries)
        {
            action();
            foreach (var entry in entries) entry.SettingChanged += (_, _) => action();
        }

        public static void Watch(ConfigEntry<bool> entry, Action<bool> action) => Watch(() => action(entry.Value), [entry]);
    }

    /// <summary>Who changed what in the game: each owner's claims, by table, row and field.</summary>
    public static class Claims
    {
        public static ConcurrentDictionary<(string Owner, string Table, string Row, string Field), object> Held { get; } = new();

        public static void Wrote(string owner, string table, int id, string field, object value) => Held[(owner, table, id.ToString(), field)] = value;

        public static void PutBack(string owner, string table, int id, string field) => Held.TryRemove((owner, table, id.ToString(), field), out _);

        public static void AddedRows(string owner, string table, IEnumerable<int> ids)
        {
            foreach (var id in ids) Held[(owner, table, id.ToString(), "")] = "added";
        }

        public static void RemovedRows(string owner, string table, IEnumerable<int> ids)
        {
            foreach (var id in ids) Held.TryRemove((owner, table, id.ToString(), ""), out _);
        }

        public static void AddedTo(string owner, string table, int id, string field, IEnumerable<int> values) =>
            Held[(owner, table, id.ToString(), field)] = string.Join(",", values);

        public static void TookOut(string owner, string table, int id, string field) => PutBack(owner, table, id, field);

        public static void ChangedBytes(string owner, Type type, string method, int offset, int count) =>
            Held[(owner, type.Name, method, "bytes")] = $"{count} bytes at {offset}";

        public static void RestoredBytes(string owner, Type type, string method, int offset) =>
            Held.TryRemove((owner, type.Name, method, "bytes"), out _);
    }
}

namespace ExiledToolkit.Game
{
    public static class GameSingleton
    {
        /// <summary>The game's instance of T, or null while there is none.</summary>
        public static T Existing<T>() where T : class => Singletons.Get<T>();
    }

    public static class GameLanguage
    {
        public static bool IsChinese()
        {
            var cache = Singletons.Get<ConfigManager>()?._customCache_k__BackingField;
            return cache?._LanguageMap_k__BackingField is { } map && map == cache._ChineseLanguageMap_k__BackingField;
        }
    }

    /// <summary>Harmony patches by method name and parameter types, each logged.</summary>
    public sealed class PatchKit(Harmony harmony, Action<string> log, int detail)
    {
        public bool Patch(Type patches, Type target, string method, Type[] parameters, string prefix = null, string postfix = null,
            string finalizer = null, string successDetail = "", string failureEffect = "")
        {
            try
            {
                var original = AccessTools.Method(target, method, parameters)
                    ?? throw new MissingMethodException(target.Name, method);
                harmony.Patch(original, Hook(patches, prefix), Hook(patches, postfix), null, Hook(patches, finalizer));
                if (detail > 0 && successDetail.Length > 0) log(successDetail);
                return true;
            }
            catch (Exception ex)
            {
                log($"could not patch {target.Name}.{method} ({ex.Message}), so {failureEffect}");
                return false;
            }
        }

        /// <summary>A patch failed while running: says what it was doing.</summary>
        public void Fail(string doing, Exception ex) => log($"failed {doing}: {ex.Message}");

        private static HarmonyMethod Hook(Type patches, string name) =>
            name is null ? null : new HarmonyMethod(AccessTools.Method(patches, name) ?? throw new MissingMethodException(patches.Name, name));
    }
}

namespace ExiledToolkit.Kit
{
    /// <summary>Runs a job's steps a slice at a time.</summary>
    public sealed class SlicedJob(IEnumerable<bool> steps)
    {
        private readonly IEnumerator<bool> _steps = steps.GetEnumerator();

        /// <summary>Steps until the job is done (true), a step yields false, or the budget is spent.</summary>
        public bool Advance(Func<bool> isSpent)
        {
            do
            {
                if (!_steps.MoveNext()) return true;
                if (!_steps.Current) return false;
            } while (!isSpent());
            return false;
        }
    }
}

namespace ExiledToolkit.Web
{
    public static class JsText
    {
        /// <summary>The text as a JavaScript string literal.</summary>
        public static string Literal(string text) => JsonSerializer.Serialize(text);
    }

    /// <summary>The game's web view, as the host opens it.</summary>
    public interface IWebView
    {
        /// <summary>Runs the script; the reply, when asked for, gets its result as text.</summary>
        void Run(string javaScript, Action<string> reply);
    }

    public static class WebUi
    {
        public static IWebView View { get; set; }

        public static bool TryRun(string javaScript, out Exception failure) => TryRun(javaScript, null, out failure);

        public static bool TryRun(string javaScript, Il2CppSystem.Action<string> reply, out Exception failure)
        {
            failure = null;
            try
            {
                (View ?? throw new InvalidOperationException("no web view is open")).Run(javaScript, reply is null ? null : reply.Invoke);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex;
                return false;
            }
        }
    }

    /// <summary>Messages the pages post, handed to whoever listens for their prefix.</summary>
    public static class PageInbox
    {
        private static readonly List<PageMailbox> Boxes = new();

        public static PageMailbox Listen(string prefix)
        {
            var box = new PageMailbox(prefix);
            lock (Boxes) Boxes.Add(box);
            return box;
        }

        public static void Post(string message)
        {
            lock (Boxes)
                foreach (var box in Boxes.Where(box => message.StartsWith(box.Prefix, StringComparison.Ordinal)))
                    box.Queue.Enqueue(message);
        }
    }

    public sealed class PageMailbox(string prefix)
    {
        internal string Prefix { get; } = prefix;
        internal ConcurrentQueue<string> Queue { get; } = new();

        public bool TryTake(out string message) => Queue.TryDequeue(out message);
    }

    /// <summary>Whether a page's text field has the keyboard, so game keys stay off.</summary>
    public sealed class WebKeyboard
    {
        public bool IsClaimed { get; private set; }

        public void Claim() => IsClaimed = true;

        public void Release() => IsClaimed = false;
    }

    /// <summary>Keeps a tab script installed in the mod panel.</summary>
    public sealed class WebPage(Assembly assembly, string resource, string global, string noScriptMessage, Action<string> log)
    {
        private const float CheckSeconds = 3f;
        private float _nextCheckAt;

        public string[] ToolkitScripts { get; init; } = [];

        /// <summary>Every few seconds, checks for the script's global and posts the no-script message when it is gone.</summary>
        public void KeepInstalled(float now)
        {
            if (now < _nextCheckAt) return;
            _nextCheckAt = now + CheckSeconds;
            WebUi.TryRun($"String(!!{global})", (Action<string>)(reply => { if (reply == "false") PageInbox.Post(noScriptMessage); }), out _);
        }

        /// <summary>Runs the toolkit scripts it names, then the resource.</summary>
        public void Install()
        {
            foreach (var name in ToolkitScripts) Run(Text(typeof(WebPage).Assembly, "Stubs." + name));
            Run(Text(assembly, resource));
            log($"installed {resource} in the mod panel");
        }

        public void Run(string javaScript)
        {
            if (!WebUi.TryRun(javaScript, out var failure)) log($"could not run {resource}: {failure.Message}");
        }

        private static string Text(Assembly from, string name)
        {
            using var stream = from.GetManifestResourceStream(name) ?? throw new InvalidOperationException($"{name} is not embedded");
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
