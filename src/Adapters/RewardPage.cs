/*
 * Keeps the page script alive in the web UI by polling from the game's update loop. Tick runs a
 * check script every CheckSeconds; its string result comes back through TakeReply into _reply, and
 * the next Tick hands that reply to Answer. When PageReply says the script is missing, Install
 * sends the whole embedded script with a trailer that asks the new script for its first reply, so
 * install and first check share one round trip. The callback may run at any moment relative to
 * Tick, which is why _reply is only ever swapped through Interlocked.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// The '更多奖励' tab in the web UI: it adds itself the first time the page is up
/// after the menu, and every few seconds it asks whether the script is still
/// there, putting it back when the page was reloaded.
///
/// Every bit of it that goes wrong is said once in the log and then the tab
/// changes nothing; the runs themselves run on their own.
internal sealed class RewardPage
{
    /// <summary>
    /// Seconds between checks; the first check waits until the ticker clock passes 0.75, the
    /// starting value of _nextCheckAt.
    /// </summary>
    private const float CheckSeconds = 2f;
    private const int MostLoggedSends = 5;
    private const string ScriptResource = "MoreRewards.page.js";
    /// <summary>
    /// Gives the script's take() result as text, or the word missing when the global object is
    /// absent.
    /// </summary>
    private const string Check =
        "window.__slmorerewards?String(window.__slmorerewards.take()):'missing'";
    /// <summary>
    /// Appended after the script so the value returned is the freshly installed script's first
    /// take(); the try turns a script that failed to set up its global into reply text instead of a
    /// thrown error.
    /// </summary>
    private const string TakeAfterInstall =
        "\n;(function(){try{return String(window.__slmorerewards.take());}" +
        "catch(e){return 'page script did not start: '+e;}})()";
    private readonly Action<string> _log;
    private readonly Action _onNeedsSetup;

    private string? _script;
    private string? _install;
    // Having two readback closures at once, one held by the queue and waiting to
    // run and one given to the game and cleared when it calls back, is what can
    // lose a reply; this is the single place one result can be left.
    private string? _reply;
    // Held between checks: each check is a closure the game frees after calling
    // it back, and on a load taking a little too long it might not call back,
    // leaving the next frame's check to lose its place.
    private Il2CppSystem.Action<string>? _onReply;
    /// <summary>
    /// Counts only sends that TryRun reported as sent, and is used only to limit logging.
    /// </summary>
    private int _sends;
    private bool _hasReportedRunFailure;
    private readonly System.Collections.Generic.HashSet<string> _loggedNotes = new();
    private float _nextCheckAt = 0.75f;

    public RewardPage(Action<string> log, Action onNeedsSetup)
    {
        _log = log;
        _onNeedsSetup = onNeedsSetup;
    }

    /// Called from the Update loop with the time it has been running; does the
    /// check or install that is next due and nothing else.
    public void Tick(float now)
    {
        // Takes and clears the pending reply in one step, so a reply stored by the callback
        // meanwhile is neither lost nor handled twice.
        var reply = Interlocked.Exchange(ref _reply, null);
        // After an install the regular check is skipped this tick; Answer has already pushed the
        // timer back.
        if (reply is not null && Answer(reply, now))
            return;
        if (now < _nextCheckAt)
            return;
        // Scheduled from now rather than from the old due time, so a long stall gives one check,
        // not a burst.
        _nextCheckAt = now + CheckSeconds;
        Run(Check, keepsReply: true);
    }

    /// What the page said about itself; false when the tab is already in and
    /// there is nothing to do.
    private bool Answer(string reply, float now)
    {
        var turn = PageReply.Read(reply);
        // Notes are deduplicated for the life of this object, so each distinct note is logged
        // once.
        foreach (var note in turn.Notes)
            if (_loggedNotes.Add(note))
                _log($"page: {note}");
        // NeedsSetup is acted on every time a reply says so; it is not deduplicated like the
        // notes.
        if (turn.NeedsSetup)
            _onNeedsSetup();
        if (!turn.NeedsScript)
            return false;
        // Pushing the next check back gives the install's own reply time to arrive before another
        // check is sent.
        _nextCheckAt = now + CheckSeconds;
        Install();
        return true;
    }

    private void Install()
    {
        // Script text plus trailer is built once and cached; Script() throws when the resource is
        // absent, and that exception leaves Tick.
        var script = _install ??= Script() + TakeAfterInstall;
        if (!Run(script, keepsReply: true))
            return;
        _sends++;
        // Logs the first five sends, the fifth saying that further ones are not logged.
        if (_sends <= MostLoggedSends)
            _log("page script sent to the web UI" +
                (_sends == MostLoggedSends ? $" ({MostLoggedSends} times; further sends are not logged)" : ""));
    }

    /// Runs a script in the web UI and logs the first refusal there is; for the
    /// notes the panel leaves while it is up.
    public void Send(string javaScript) => Run(javaScript, keepsReply: false);

    /// Takes the page out again: the next open asks first, so a mod that is
    /// updated against the page left behind by an old one still gets its
    /// script.
    public void Off() => Send(PageData.OffCall);

    private bool Run(string javaScript, bool keepsReply)
    {
        Exception? failure;
        bool sent;
        if (!keepsReply)
            sent = ExiledToolkit.Web.WebUi.TryRun(javaScript, out failure);
        else
            sent = ExiledToolkit.Web.WebUi.TryRun(javaScript, _onReply ??= new Action<string>(TakeReply), out failure);
        // Only the first failure is logged for the life of this object, and the sent flag is
        // returned either way.
        if (failure is not null && !_hasReportedRunFailure)
        {
            _log($"could not run script in the web UI (reported once): {failure.Message}");
            _hasReportedRunFailure = true;
        }
        return sent;
    }

    /// <summary>
    /// A null result is stored as an empty string so Tick still sees a reply; a reply not yet taken
    /// is overwritten by a newer one.
    /// </summary>
    private void TakeReply(string result) => Interlocked.Exchange(ref _reply, result ?? "");

    private string Script()
    {
        if (_script is not null)
            return _script;
        using var stream = typeof(RewardPage).Assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new InvalidOperationException($"{ScriptResource} is not embedded");
        using var reader = new StreamReader(stream);
        return _script = reader.ReadToEnd();
    }
}
