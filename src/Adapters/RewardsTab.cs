/*
 * Backs the rewards settings tab: a WebPage keeps the embedded tab script installed, and the
 * messages the page posts under the mailbox prefix are drained each Tick and dispatched by verb. A
 * load sends the page the current file text, the game's reward table, known problems, the built-in
 * rewards and the live option count. A save is checked by RewardsPage.CheckSave and is then either
 * written or refused, with the outcome sent back as a saved call. Writing keeps a .bak of the
 * previous file and then calls the reload callback so the new rules take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ExiledToolkit.Game;
using ExiledToolkit.Web;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// The mod's rewards tab in the web settings: a small JS file carried in the
/// embedded resources fills the panel mod page with a table of the game's own
/// rewards and a grouped editor for <c>rewards.json</c>.
internal sealed class RewardsTab
{
    private const string Resource = "MoreRewards.rewards-tab.js";
    private const string Global = "window.__slmrRewards";

    private readonly string _path;
    private readonly RewardTables _tables;
    private readonly Func<BuiltInRewards> _builtIn;
    private readonly Action _reload;
    private readonly Action<string> _log;
    private readonly WebPage _page;
    private readonly PageMailbox _inbox = PageInbox.Listen(RewardsPage.Prefix);

    public RewardsTab(string path, RewardTables tables, Func<BuiltInRewards> builtIn, Action reload, Action<string> log)
    {
        _path = path;
        _tables = tables;
        _builtIn = builtIn;
        _reload = reload;
        _log = log;
        _page = new WebPage(typeof(RewardsTab).Assembly, Resource, Global,
            RewardsPage.Prefix + RewardsPage.NoScript, log)
        {
            // The generic table, modal and code editor live in ExiledToolkit;
            // they are sent along with the page.
            ToolkitScripts = new[] { "ExiledToolkit.editor.js" },
        };
    }

    /// Called from the mod's Update.
    public void Tick(float now)
    {
        _page.KeepInstalled(now);
        // Drains every queued message in one tick, so several messages sent in one frame are
        // handled in order.
        while (_inbox.TryTake(out var message))
        {
            // Each taken message is reduced to a verb by RewardsPage.Verb; a save verb carries the
            // JSON after its save| prefix.
            var verb = RewardsPage.Verb(message);
            if (verb == RewardsPage.Load)
                Load();
            else if (verb.StartsWith(RewardsPage.Save, StringComparison.Ordinal))
                Save(verb.Substring(RewardsPage.Save.Length));
            else if (verb == RewardsPage.NoScript)
                _page.Install();
            else
                _log($"rewards tab: {verb}");
        }
    }

    private void Load()
    {
        // Stays null when reading fails, and the page is still sent its data, just with no file
        // text.
        string? file = null;
        try
        {
            file = File.ReadAllText(_path);
        }
        catch (Exception ex)
        {
            _log($"rewards tab: could not read the rewards file: {ex.Message}");
        }
        // Uses the live screen's option count while it is on, otherwise 3.
        var live = LiveScreen.IsOn ? LiveScreen.Settings.OptionCount : RewardSettings.GameOptionCount;
        _page.Run(RewardsPage.DataCall(_tables.Game, file, _tables.Problems, _builtIn(), live));
    }

    public void BuiltInChanged() => _page.Run(RewardsPage.BuiltInCall(_builtIn()));

    private void Save(string json)
    {
        switch (RewardsPage.CheckSave(json))
        {
            case SaveCheck.Write w:
                _page.Run(Write(w.Text));
                break;
            case SaveCheck.Refused r:
                _page.Run(Refuse(r.Problems));
                break;
            default:
                // Any other SaveCheck result throws out of Tick, ending this tick's message loop.
                throw new InvalidOperationException("unknown save check");
        }
    }

    private string Write(string text)
    {
        try
        {
            // A backup is made only when a file exists, and overwrite keeps only the single
            // previous version.
            if (File.Exists(_path))
                File.Copy(_path, _path + ".bak", overwrite: true);
            File.WriteAllText(_path, text);
            _log($"rewards tab saved the rewards file ({text.Length} characters); the old one is {_path}.bak");
            _reload();
            return RewardsPage.SavedCall(true, Pick(Saved));
        }
        catch (Exception ex)
        {
            _log($"rewards tab: could not save the rewards file: {ex.Message}");
            return RewardsPage.SavedCall(false, $"{Pick(NotSaved)} {ex.Message}");
        }
    }

    private string Refuse(IReadOnlyList<string> problems)
    {
        // Each problem is logged on its own line, while the page gets them joined with semicolons
        // after the not-saved text.
        foreach (var problem in problems)
            _log($"rewards tab save refused: {problem}");
        return RewardsPage.SavedCall(false, $"{Pick(NotSaved)} {string.Join("; ", problems)}");
    }

    /// <summary>
    /// Chooses the Chinese text when the game language is Chinese, otherwise the English.
    /// </summary>
    private static string Pick(LocalText text) => GameLanguage.IsChinese() ? text.Zh : text.En;

    private static readonly LocalText Saved = new("Saved. The changes apply now.", "已保存，修改立即生效。");
    private static readonly LocalText NotSaved = new("Not saved:", "未保存：");
}
