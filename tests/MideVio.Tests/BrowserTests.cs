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
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        _form = Ui.StartMainForm();
        Ui.WaitUntil(() => CurrentCore() != null);
    }

    public void Dispose()
    {
        Ui.Close(_form);
        _web.Dispose();
    }

    private CoreWebView2? CurrentCore() => ((WebView2?)Ui.Call(_form, "CurrentWebView"))?.CoreWebView2;

    private string Eval(string js) => Ui.Run(() => CurrentCore()!.ExecuteScriptAsync(js)).Result;

    private void Go(string url) => Ui.Run(() =>
    {
        Ui.Get<TextBox>(_form, "_urlBar").Text = url;
        Ui.Call(_form, "NavigateToUrl");
    });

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
        Ui.WaitUntil(() => TabTitle(0) == "Pagina dos" && Ui.Get<TextBox>(_form, "_urlBar").Text == two, state: State);

        Ui.Run(() => Ui.Call(_form, "GoBack"));
        Ui.WaitUntil(() => Ui.Get<TextBox>(_form, "_urlBar").Text == one && TabTitle(0) == "Pagina uno", state: State);
        Ui.Run(() => Ui.Call(_form, "GoForward"));
        Ui.WaitUntil(() => Ui.Get<TextBox>(_form, "_urlBar").Text == two);

        Eval("window.marker = 1");
        Ui.Run(() => Ui.Call(_form, "RefreshPage"));
        Ui.WaitUntil(() => Eval("typeof window.marker") == "\"undefined\"");
    }
}
