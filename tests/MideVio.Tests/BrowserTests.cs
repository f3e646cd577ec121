using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MideVio.Tests;

/// <summary>Las pestañas del navegador a través de MainForm, con el WebView2 sobre Chromium headless.</summary>
[Collection("ui")]
public class BrowserTests : IDisposable
{
    private readonly WebServer _web = new();
    private readonly MainForm _form;

    public BrowserTests()
    {
        // Each test starts without the saved MideVio.ini, so tabs or settings left by an earlier
        // test do not carry over.
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        _form = Ui.StartMainForm();
        // Later helpers dereference CurrentCore() with !, so nothing runs until the first tab's
        // core exists.
        Ui.WaitUntil(() => CurrentCore() != null);
    }

    public void Dispose()
    {
        Ui.Close(_form);
        _web.Dispose();
    }

    private CoreWebView2? CurrentCore() => ((WebView2?)Ui.Call(_form, "CurrentWebView"))?.CoreWebView2;

    /// <summary>
    /// The result is JSON text. Strings come back quoted, as in "\"none\"", and a missing value
    /// comes back as "null".
    /// </summary>
    private string Eval(string js) => Ui.Run(() => CurrentCore()!.ExecuteScriptAsync(js)).Result;

    private void Go(string url) => Ui.Navigate(_form, url);

    private string State() => $"tab='{TabTitle(0)}' url='{Ui.Get<TextBox>(_form, "_urlBar").Text}' src='{CurrentCore()?.Source}' back={CurrentCore()?.CanGoBack}";

    private string TabTitle(int i) => Ui.Get<TabControl>(_form, "_browserTabs").TabPages[i].Text;

    [Fact]
    public void AddressBarNavigatesAndTheTabFollowsTheTitleBackForwardAndReload()
    {
        var one = _web.Page("/one", "<title>Pagina uno</title><p>1</p>");
        var two = _web.Page("/two", "<title>Pagina dos</title><p>2</p>");
        Go(one);
        Ui.WaitUntil(() => TabTitle(0) == "Pagina uno");
        Go(two);
        // The tab title and the address bar update on separate events, so both are awaited
        // together.
        Ui.WaitUntil(() => TabTitle(0) == "Pagina dos" && Ui.Get<TextBox>(_form, "_urlBar").Text == two, state: State);

        Ui.Run(() => Ui.Call(_form, "GoBack"));
        Ui.WaitUntil(() => Ui.Get<TextBox>(_form, "_urlBar").Text == one && TabTitle(0) == "Pagina uno" && CurrentCore()!.CanGoForward, state: State);
        Ui.Run(() => Ui.Call(_form, "GoForward"));
        Ui.WaitUntil(() => Ui.Get<TextBox>(_form, "_urlBar").Text == two);

        Eval("window.marker = 1");
        Ui.Run(() => Ui.Call(_form, "RefreshPage"));
        // A reload starts a fresh document whose globals are gone, so an undefined marker proves
        // the page really reloaded.
        Ui.WaitUntil(() => Eval("typeof window.marker") == "\"undefined\"");
    }

    [Fact]
    public void TheTabContextHidesAdsReportsTheLoadAndKeepsBackAndForwardInStep()
    {
        var one = _web.Page("/ads", "<title>Anuncios</title><ins id='ad' class='adsbygoogle'>anuncio</ins>");
        var two = _web.Page("/two", "<title>Pagina dos</title>");
        var back = Ui.Get<Button>(_form, "_backButton");
        var forward = Ui.Get<Button>(_form, "_forwardButton");
        Ui.Run(() => Ui.Call(_form, "AddBrowserTab", one));
        Ui.WaitUntil(() => Ui.TabsReady(_form, 2) && CurrentCore()?.Source == one);
        Ui.WaitUntil(() => Eval("getComputedStyle(document.getElementById('ad')).display") == "\"none\"", state: State);
        Assert.Equal("true", Eval("!!document.getElementById('__pdh_adblock')"));
        Ui.WaitUntil(() => Ui.Get<ToolStripStatusLabel>(_form, "_statusLabel").Text == MideVio.Services.Strings.TranslateFormat("status.loaded", one));
        // The first page of a tab has nothing behind it.
        Ui.WaitUntil(() => !back.Enabled && !forward.Enabled, state: State);

        Go(two);
        Ui.WaitUntil(() => back.Enabled && !forward.Enabled, state: () => State() + $" b={back.Enabled} f={forward.Enabled} fw={CurrentCore()!.CanGoForward}");
        Ui.Run(() => Ui.Call(_form, "GoBack"));
        Ui.WaitUntil(() => forward.Enabled && Ui.Get<TextBox>(_form, "_urlBar").Text == one, state: State);

        // A failed load keeps the address that was asked for.
        var dead = "http://127.0.0.1:1/nada";
        Go(dead);
        Ui.WaitUntil(() => CurrentCore()!.Source == dead && Ui.Get<TextBox>(_form, "_urlBar").Text == dead, state: State);
    }

    [Fact]
    public void APopupOpensAsANewTabAndChromiumsOwnWindowIsClosed()
    {
        var target = _web.Page("/target", "<title>Destino</title>");
        var opener = _web.Page("/opener", $"<title>Origen</title><a id='pop' target='_blank' href='{target}'>x</a>");
        Go(opener);
        Ui.WaitUntil(() => TabTitle(0) == "Origen");
        Eval("document.getElementById('pop').click()");
        Ui.WaitUntil(() => Ui.Get<TabControl>(_form, "_browserTabs").TabPages.Count == 2 && TabTitle(1) == "Destino", state: State);
        // The window Chromium opened by itself is closed: only the new tab's page shows the target.
        var port = File.ReadAllLines(Path.Combine(Ui.DataDir, "EBWebView", "DevToolsActivePort"))[0];
        // The popup is closed asynchronously, so the target list is polled until it settles.
        Ui.WaitUntil(() =>
        {
            using var http = new System.Net.WebClient();
            var list = http.DownloadString($"http://127.0.0.1:{port}/json/list");
            // Splitting on the URL gives one more piece than its occurrences. Exactly one
            // occurrence means the new tab's page is the only target still showing it.
            return list.Split(new[] { target }, StringSplitOptions.None).Length - 1 == 1;
        });
    }

    [Fact]
    public void StopJsFreezesThePageAndResumeLetsItRunAgain()
    {
        var page = _web.Page("/counter", "<title>Contador</title><script>window.n = 0; setInterval(function(){ window.n++; }, 100);</script>");
        Go(page);
        Ui.WaitUntil(() => TabTitle(0) == "Contador", state: State);
        Ui.WaitUntil(() => int.Parse(Eval("window.n")) > 2, state: () => "counter " + Eval("window.n"));

        Ui.Run(() => Ui.Call(_form, "StopJavaScriptInCurrentTab"));
        Ui.WaitUntil(() => Ui.Get<ToolStripStatusLabel>(_form, "_statusLabel").Text == MideVio.Services.Strings.Translate("status.js_paused"), state: () => "paused? " + Ui.Get<TextBox>(_form, "_logBox").Text);
        // This lets any tick already queued run before sampling. The 500 ms that follow cover five
        // 100 ms intervals, so a running counter would have moved.
        Thread.Sleep(300);
        var frozen = Eval("window.n");
        Thread.Sleep(500);
        Assert.Equal(frozen, Eval("window.n"));

        Ui.Run(() => Ui.Call(_form, "ResumeJavaScriptInCurrentTab"));
        Ui.WaitUntil(() => Ui.Get<ToolStripStatusLabel>(_form, "_statusLabel").Text == MideVio.Services.Strings.Translate("status.js_resumed"), state: () => "resumed? " + Ui.Get<TextBox>(_form, "_logBox").Text);
        // More than two ticks past the frozen value shows the interval is firing again, not just
        // one late tick.
        Ui.WaitUntil(() => int.Parse(Eval("window.n")) > int.Parse(frozen) + 2, state: () => "running? " + Eval("window.n"));
    }

    [Fact]
    public void ClearBrowserDataDialogRemovesThePagesCookiesAndEveryOriginsStorage()
    {
        using var other = new WebServer();
        var stored = other.Page("/store", "<title>Otro origen</title><script>localStorage.setItem('k', 'v');</script>");
        var page = _web.Page("/cookie", "<title>Galleta</title><script>document.cookie = 'sabor=chocolate; max-age=3600'; localStorage.setItem('k', 'v');</script>");
        Go(stored);
        Ui.WaitUntil(() => TabTitle(0) == "Otro origen");
        Go(page);
        Ui.WaitUntil(() => TabTitle(0) == "Galleta");
        Assert.Contains("sabor=chocolate", Eval("document.cookie"));

        // The dialog is modal: it is answered from the message loop once it is open.
        Ui.Run(() => _form.BeginInvoke(new Action(() => Ui.Call(_form, "ShowClearBrowserDataDialog"))));
        var dlg = Ui.Dialog("browser.clear.title");
        Ui.Run(() =>
        {
            dlg.Controls.OfType<CheckBox>().First(c => c.Text == MideVio.Services.Strings.Translate("browser.clear.storage")).Checked = true;
            ((Button)dlg.AcceptButton).PerformClick();
        });
        Ui.WaitUntil(() => Ui.Get<TextBox>(_form, "_logBox").Text.Contains("[BROWSER] Limpieza completada."));
        // An empty cookie string comes back from Eval as the JSON string "\"\"".
        Assert.Equal("\"\"", Eval("document.cookie"));
        Assert.Equal("null", Eval("localStorage.getItem('k')"));
        // localStorage is per origin. Loading a page from the other server shows that the clear
        // reached an origin the current page does not belong to.
        var empty = other.Page("/empty", "<title>Vacio</title>");
        Go(empty);
        Ui.WaitUntil(() => TabTitle(0) == "Vacio");
        Assert.Equal("null", Eval("localStorage.getItem('k')"));
    }

    [Fact]
    public void TabsCloseByTheirXMiddleClickAndCtrlF4AndTheLastOneIsBlanked()
    {
        var tabs = Ui.Get<TabControl>(_form, "_browserTabs");
        // A tab closed before its WebView is ready takes its empty detector entry with it.
        Ui.Run(() => { for (int i = 0; i < 4; i++) Ui.Call(_form, "AddBrowserTab", "about:blank"); Ui.Call(_form, "CloseTabAt", 4); });
        Ui.WaitUntil(() => Ui.TabsReady(_form, 4));
        AssertEachTabHasItsOwnDetector(_form);

        Ui.Run(() =>
        {
            var close = InvokeStatic<System.Drawing.Rectangle>("TabCloseRect", tabs.GetTabRect(3));
            // The click lands just inside the close rectangle of tab 3, so it closes that tab
            // rather than only selecting it.
            Ui.Call(_form, "OnBrowserTabsMouseDown", tabs, new MouseEventArgs(MouseButtons.Left, 1, close.X + 2, close.Y + 2, 0));
        });
        Assert.Equal(3, Ui.Run(() => tabs.TabPages.Count));
        Ui.Run(() =>
        {
            var r = tabs.GetTabRect(1);
            // A middle click anywhere on the tab closes it, so any point inside the tab rectangle
            // works.
            Ui.Call(_form, "OnBrowserTabsMouseDown", tabs, new MouseEventArgs(MouseButtons.Middle, 1, r.X + 5, r.Y + 5, 0));
        });
        Assert.Equal(2, Ui.Run(() => tabs.TabPages.Count));
        Ui.Run(() => Ui.Call(_form, "OnBrowserTabsKeyDown", tabs, new KeyEventArgs(Keys.Control | Keys.F4)));
        Assert.Equal(1, Ui.Run(() => tabs.TabPages.Count));
        // The WebView list must shrink along with the tab pages, leaving one view for the one tab.
        Assert.Equal(1, Ui.Run(() => Ui.Get<List<WebView2>>(_form, "_webViews").Count));

        // Closing the selected first tab shows the next tab's address.
        var next = _web.Page("/next", "<title>Siguiente</title>");
        Ui.Run(() => Ui.Call(_form, "AddBrowserTab", next));
        Ui.WaitUntil(() => tabs.TabPages.Count == 2 && TabTitle(1) == "Siguiente");
        Ui.Run(() => { tabs.SelectedIndex = 0; Ui.Call(_form, "CloseCurrentTab"); });
        Assert.Equal(next, Ui.Run(() => Ui.Get<TextBox>(_form, "_urlBar").Text));

        var page = _web.Page("/last", "<title>Ultima</title>");
        Go(page);
        Ui.WaitUntil(() => TabTitle(0) == "Ultima");
        // Closing the only tab does not remove it. The page is blanked to about:blank and the tab
        // count stays at one.
        Ui.Run(() => Ui.Call(_form, "CloseCurrentTab"));
        Ui.WaitUntil(() => CurrentCore()!.Source == "about:blank");
        Assert.Equal(1, Ui.Run(() => tabs.TabPages.Count));
    }

    [Fact]
    public void OpenTabsAreRestoredAtTheNextStartEachWithItsOwnDetector()
    {
        var titles = new[] { "Primera", "Segunda", "Tercera", "Cuarta" };
        var pages = titles.Select(t => _web.Page("/" + t, $"<title>{t}</title>")).ToArray();
        // Titles are compared in order, so a restore that shuffles the tabs fails.
        bool Restored(MainForm form) => Ui.Get<TabControl>(form, "_browserTabs").TabPages.Cast<TabPage>().Select(p => p.Text).SequenceEqual(titles);
        Go(pages[0]);
        Ui.WaitUntil(() => TabTitle(0) == titles[0]);
        foreach (var page in pages.Skip(1)) Ui.Run(() => Ui.Call(_form, "AddBrowserTab", page));
        Ui.WaitUntil(() => Restored(_form));
        Ui.Close(_form);

        // The restored tabs' inits end close together, and the order they resumed in varied between
        // starts: each start checks that every tab's detector reads that tab's own page.
        for (int start = 0; start < 3; start++)
        {
            var again = Ui.StartMainForm();
            try
            {
                Ui.WaitUntil(() => Ui.TabsReady(again, 4) && Restored(again));
                // Index 3, the last tab added, is expected to be selected again after the restart.
                Assert.Equal(3, Ui.Run(() => Ui.Get<TabControl>(again, "_browserTabs").SelectedIndex));
                AssertEachTabHasItsOwnDetector(again);
            }
            finally { Ui.Close(again); }
        }
    }

    private static void AssertEachTabHasItsOwnDetector(MainForm form)
    {
        var views = Ui.Get<List<WebView2>>(form, "_webViews");
        var detectors = Ui.Get<System.Collections.IList>(form, "_detectors");
        Assert.Equal(views.Count, detectors.Count);
        for (int i = 0; i < views.Count; i++)
            Assert.Same(views[i].CoreWebView2, Ui.Get<CoreWebView2>(detectors[i]!, "_core"));
    }

    private static T InvokeStatic<T>(string name, params object[] args) =>
        (T)typeof(MainForm).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, args)!;
}

public class AddressBarRulesTests
{
    private static string Build(string text) =>
        (string)typeof(MainForm).GetMethod("BuildNavigationUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { text })!;

    [Fact]
    public void SchemesStayHostsGetHttpsAndAnythingElseIsASearch()
    {
        Assert.Equal("http://a.b/c", Build("http://a.b/c"));
        Assert.Equal("about:blank", Build("about:blank"));
        Assert.Equal("https://youtube.com/watch?v=x", Build("youtube.com/watch?v=x"));
        // localhost and bare IP addresses with a port are treated as hosts and get https, not a
        // search.
        Assert.Equal("https://localhost/admin", Build("localhost/admin"));
        Assert.Equal("https://127.0.0.1:9000", Build("127.0.0.1:9000"));
        // The space in a search is encoded as %20, not +.
        Assert.Equal("https://www.google.com/search?q=gatos%20negros", Build("gatos negros"));
        Assert.Equal("https://www.google.com/search?q=gatos", Build("gatos"));
    }
}
