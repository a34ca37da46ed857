/*
 * Stand-in for the game's web view: headless Debian chromium driven by PuppeteerSharp, showing a
 * plain stand-in of the game's rewards screen and of the mod panel (webview.html beside this
 * file). The game's card list is drawn there whenever the game builds it; pages post messages
 * through one exposed function, slmodPost, into the toolkit's PageInbox; scripts the toolkit runs
 * are evaluated there in order and their result handed back as text.
 */
using System.Text.Json;
using ExiledToolkit.Web;
using GameCore.HotUpdate.ReduxUI;
using PuppeteerSharp;

namespace ExiledToolkit.Web
{
    public sealed class WebView : IWebView, IAsyncDisposable
    {
        public const string Chromium = "/usr/bin/chromium";
        private readonly IBrowser _browser;
        private readonly object _order = new();
        private Task _last = Task.CompletedTask;

        private WebView(IBrowser browser, IPage page)
        {
            _browser = browser;
            Page = page;
        }

        public IPage Page { get; }

        public static bool IsInstalled => File.Exists(Chromium);

        /// <summary>Opens the game's web UI and makes it the toolkit's web view.</summary>
        public static async Task<WebView> OpenAsync()
        {
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = Chromium, Headless = true,
                Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                        "--disable-component-update", "--disable-sync"],
            });
            var page = await browser.NewPageAsync();
            await page.ExposeFunctionAsync<string, bool>("slmodPost", message => { PageInbox.Post(message); return true; });
            await page.GoToAsync("file://" + Path.Combine(AppContext.BaseDirectory, "webview.html"));
            var view = new WebView(browser, page);
            Reducer_Web_RogueSelect.Built += view.Draw;
            WebUi.View = view;
            return view;
        }

        public void Run(string javaScript, Action<string> reply)
        {
            var code = "(() => { const result = (0, eval)(" + JsonSerializer.Serialize(javaScript) + "); return result === undefined || result === null ? '' : String(result); })()";
            lock (_order)
                _last = _last.ContinueWith(async _ =>
                {
                    try
                    {
                        var result = await Page.EvaluateExpressionAsync<string>(code);
                        reply?.Invoke(result);
                    }
                    catch (Exception ex)
                    {
                        reply?.Invoke("page error: " + ex.Message.Split('\n')[0]);
                    }
                }, TaskScheduler.Default).Unwrap();
        }

        /// <summary>Waits until every script handed over so far has run.</summary>
        public Task Settled()
        {
            lock (_order) return _last;
        }

        /// <summary>The game draws its card list on the rewards screen.</summary>
        private void Draw(State_Web_RogueSelect state)
        {
            var cards = state.List.Select(card => new
            {
                id = card.Id.Value, slot = card.Slot, name = card.Name, cost = card.Cost, bought = card.Bought.Value, pinned = card.Pinned.Value,
            });
            Run("__game.draw(" + JsonSerializer.Serialize(cards) + ")", null);
        }

        public async ValueTask DisposeAsync()
        {
            Reducer_Web_RogueSelect.Built -= Draw;
            if (WebUi.View == this) WebUi.View = null;
            await _browser.CloseAsync();
        }
    }
}
