/*
 * Runs the form's embedded browser: it builds toolbar buttons, saves and restores window,
 * splitter, column and tab layout through a debounced timer, and opens WebView2 tabs whose own
 * media detectors feed one shared media list. Three lists stay aligned by index:
 * _browserTabs.TabPages, _webViews and _detectors. AddBrowserTab appends to all three, and
 * CloseTabAt removes the same position from all three. CurrentWebView and every detector lookup
 * depend on that alignment. On each content load a tab injects a page script that records media
 * URLs. When the shown tab finishes a navigation, its detector rescans up to three times. List
 * rows carry their DetectedMedia in Tag, which OnDownloadSelected passes to StartDownload.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MideVio.Models;
using MideVio.Services;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MideVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a flat, dark toolbar button that auto-sizes its width to the text at a fixed 30
        /// px height. The click handler is attached before the button is returned, so callers only
        /// add it to a container.
        /// </summary>
        private Button MakeToolButton(string text, EventHandler click)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x3E, 0x3E, 0x42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f),
                Cursor = Cursors.Hand,
                Margin = new Padding(2, 2, 2, 0)
            };
            // With FlatStyle.Flat the border comes from FlatAppearance, so its colour is set here,
            // a little lighter than the background.
            b.FlatAppearance.BorderColor = Color.FromArgb(0x50, 0x50, 0x54);
            b.Click += click;
            return b;
        }

        // ── Layout persistence (3-level nested SplitContainers) ────────

        /// <summary>
        /// Whenever the user moves a splitter, repositions the window, or
        /// resizes a column, schedule a debounced save so the on-disk state
        /// stays current.
        /// </summary>
        private void WireLayoutAutosave()
        {
            // Window moves and resizes feed the same debounced save. The timer restart in
            // ScheduleLayoutSave turns a burst of these events into a single write.
            ResizeEnd += (_, _) => ScheduleLayoutSave();
            LocationChanged += (_, _) => ScheduleLayoutSave();
            SizeChanged += (_, _) => ScheduleLayoutSave();

            // All three splitters are stored as percentages by SaveLayout, so a drag on any of
            // them needs a save.
            _mainSplit.SplitterMoved += (_, _) => ScheduleLayoutSave();
            _rightSplit.SplitterMoved += (_, _) => ScheduleLayoutSave();
            _bottomSplit.SplitterMoved += (_, _) => ScheduleLayoutSave();

            _mediaList.ColumnWidthChanged += (_, _) => ScheduleLayoutSave();
            _downloadGrid.ColumnWidthChanged += (_, _) => ScheduleLayoutSave();
            // Tab selection and tab add/remove change SelectedTabIndex and TabUrls, which
            // SaveLayout records.
            _browserTabs.SelectedIndexChanged += (_, _) => ScheduleLayoutSave();
            _browserTabs.ControlAdded += (_, _) => ScheduleLayoutSave();
            _browserTabs.ControlRemoved += (_, _) => ScheduleLayoutSave();
        }

        /// <summary>
        /// Nothing is scheduled until _layoutRestored is set and the timer exists, so events raised
        /// during startup don't start a save.
        /// </summary>
        private void ScheduleLayoutSave()
        {
            if (!_layoutRestored || _layoutSaveTimer == null) return;
            // Stop followed by Start resets the countdown. SaveLayout therefore runs only after
            // events have paused for one full timer interval.
            _layoutSaveTimer.Stop();
            _layoutSaveTimer.Start();
        }

        private void RestoreLayout()
        {
            // Saved percentages are applied against the current size and clamped
            // so that neither panel drops below its minimum size.

            // Main splitter.
            int mainSaved = (int)(ClientSize.Width * _layout.MainSplitterPercent / 100.0);
            // The target is computed from the form's ClientSize.Width, the same base SaveLayout
            // divides by, but the upper bound uses the split container's own width. Example: 1200
            // px at 30% gives 360. With Panel1MinSize 200 and a 1000 px split whose Panel2MinSize
            // is 300, Max(200, Min(360, 700)) gives 360. At 80% the target of 960 is clamped to
            // 700.
            _mainSplit.SplitterDistance = Math.Max(_mainSplit.Panel1MinSize, Math.Min(mainSaved, _mainSplit.Width - _mainSplit.Panel2MinSize));

            // Right splitter.
            int rightSaved = (int)(_rightSplit.Height * _layout.RightSplitterPercent / 100.0);
            // The right and bottom splitters are measured against their own heights, matching how
            // SaveLayout stores them.
            _rightSplit.SplitterDistance = Math.Max(_rightSplit.Panel1MinSize, Math.Min(rightSaved, _rightSplit.Height - _rightSplit.Panel2MinSize));

            // Bottom splitter.
            int bottomSaved = (int)(_bottomSplit.Height * _layout.BottomSplitterPercent / 100.0);
            _bottomSplit.SplitterDistance = Math.Max(_bottomSplit.Panel1MinSize, Math.Min(bottomSaved, _bottomSplit.Height - _bottomSplit.Panel2MinSize));

            // Download-grid columns.
            if (_downloadGrid.Columns.Count >= 6)
            {
                // A width of 20 or less counts as unset and leaves the column's current width in
                // place. Columns are looked up by name, while the guard above checks only the
                // count.
                if (_layout.DlColTitleWidth > 20) _downloadGrid.Columns["Title"].Width = _layout.DlColTitleWidth;
                if (_layout.DlColStatusWidth > 20) _downloadGrid.Columns["Status"].Width = _layout.DlColStatusWidth;
                if (_layout.DlColProgressWidth > 20) _downloadGrid.Columns["Progress"].Width = _layout.DlColProgressWidth;
                if (_layout.DlColSpeedWidth > 20) _downloadGrid.Columns["Speed"].Width = _layout.DlColSpeedWidth;
                if (_layout.DlColEtaWidth > 20) _downloadGrid.Columns["ETA"].Width = _layout.DlColEtaWidth;
                if (_layout.DlColSizeWidth > 20) _downloadGrid.Columns["Size"].Width = _layout.DlColSizeWidth;
            }
        }

        /// <summary>
        /// Copies the current window, splitter, column and tab state into _layout and writes it
        /// once at the end through _layout.Save.
        /// </summary>
        private void SaveLayout()
        {
            // Skip while minimized so the normal geometry isn't overwritten
            // with stale values.
            if (WindowState == FormWindowState.Minimized) return;

            // Window geometry: only persist Normal/Maximized states.
            if (WindowState == FormWindowState.Normal)
            {
                _layout.WindowX = Location.X;
                _layout.WindowY = Location.Y;
                _layout.WindowWidth = Size.Width;
                _layout.WindowHeight = Size.Height;
                // Cleared here so a window saved in Normal state opens unmaximized next time.
                // Position and size are only recorded in Normal state, so after maximizing they
                // keep the last normal bounds.
                _layout.WindowMaximized = false;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                // Keep the last known restoredBounds; only record the maximized
                // flag so the next launch can auto-maximize.
                _layout.WindowMaximized = true;
            }

            // Splitters — as percentages.
            if (ClientSize.Width > 0)
                _layout.MainSplitterPercent = Math.Round(_mainSplit.SplitterDistance * 100.0 / ClientSize.Width, 1);
            // The zero-size guards keep the previous percentage instead of dividing by zero.
            // Example: a 361 px distance over 1200 px is 30.08, stored as 30.1.
            if (_rightSplit.Height > 0)
                _layout.RightSplitterPercent = Math.Round(_rightSplit.SplitterDistance * 100.0 / _rightSplit.Height, 1);
            if (_bottomSplit.Height > 0)
                _layout.BottomSplitterPercent = Math.Round(_bottomSplit.SplitterDistance * 100.0 / _bottomSplit.Height, 1);

            // Media-list columns.
            if (_mediaList.Columns.Count >= 3)
            {
                // Media-list columns are read by position (0 title, 1 quality, 2 size), the same
                // order in which AddMediaToList builds its sub-items.
                _layout.ColTitleWidth = _mediaList.Columns[0].Width;
                _layout.ColQualityWidth = _mediaList.Columns[1].Width;
                _layout.ColSizeWidth = _mediaList.Columns[2].Width;
            }

            // Download-grid columns.
            if (_downloadGrid.Columns.Count >= 6)
            {
                _layout.DlColTitleWidth = _downloadGrid.Columns["Title"].Width;
                _layout.DlColStatusWidth = _downloadGrid.Columns["Status"].Width;
                _layout.DlColProgressWidth = _downloadGrid.Columns["Progress"].Width;
                _layout.DlColSpeedWidth = _downloadGrid.Columns["Speed"].Width;
                _layout.DlColEtaWidth = _downloadGrid.Columns["ETA"].Width;
                _layout.DlColSizeWidth = _downloadGrid.Columns["Size"].Width;
            }

            // Browser tabs — save current URLs for session restore.
            _layout.TabUrls.Clear();
            // One URL is saved per WebView in list order, so the saved selected index lines up
            // with the tabs InitializeWebViewAsync recreates.
            for (int i = 0; i < _webViews.Count; i++)
            {
                // A null Source, or a Source getter that throws, is saved as about:blank, which
                // AddBrowserTab opens without navigating.
                try { _layout.TabUrls.Add(_webViews[i].Source?.ToString() ?? "about:blank"); }
                catch { _layout.TabUrls.Add("about:blank"); }
            }
            // SelectedIndex is -1 when no tab is selected. Restore ignores any index outside the
            // recreated tabs.
            _layout.SelectedTabIndex = _browserTabs.SelectedIndex;

            _layout.Save();
        }

        /// <summary>
        /// Reopens the saved tabs in their saved order, or a single YouTube tab when none were
        /// saved, then starts the grid refresh timer. AddBrowserTab adds and selects its page
        /// before its first await, so all pages exist when the saved selection is applied. Their
        /// WebView2 setup finishes later.
        /// </summary>
        private void InitializeWebViewAsync()
        {
            _logBox.Clear();

            // Restore saved browser tabs
            if (_layout.TabUrls.Count > 0)
            {
                foreach (var url in _layout.TabUrls)
                    AddBrowserTab(url);
                // Each new tab is selected as it is created, so the last restored tab stays shown
                // unless a valid saved index picks another.
                if (_layout.SelectedTabIndex >= 0 && _layout.SelectedTabIndex < _browserTabs.TabPages.Count)
                    _browserTabs.SelectedIndex = _layout.SelectedTabIndex;
            }
            else
            {
                AddBrowserTab("https://www.youtube.com");
            }

            // The grid timer starts without waiting for any tab's WebView2 setup, which runs on
            // after AddBrowserTab has returned.
            _gridRefreshTimer.Start();
        }

        // ── Browser Tabs ─────────────────────────────────

        private async void AddBrowserTab(string url = "about:blank")
        {
            // Creates the page and its WebView and selects the tab before initialising WebView2.
            // The same index then refers to the same tab in _webViews, TabPages and _detectors, whose
            // entry stays empty until initialisation succeeds.
            var tabPage = new TabPage(Strings.Translate("tab.new"))
            {
                BorderStyle = BorderStyle.None
            };

            var webView = new WebView2 { Dock = DockStyle.Fill };
            tabPage.Controls.Add(webView);
            _browserTabs.TabPages.Add(tabPage);
            _browserTabs.SelectedTab = tabPage;
            _webViews.Add(webView);
            // DetectMediaAsync, RefreshMediaListForCurrentTab and CloseTabAt all test for this
            // null. If setup fails, the null stays for the life of the tab.
            _detectors.Add(null!);

            try
            {
                // Every tab points its environment at the same folder under LocalApplicationData,
                // so all tabs share one browser profile (cookies, cache, storage).
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio");
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // Control returns to the caller at this await, so the tab is visible before its
                // CoreWebView2 exists. That is why the navigation and URL-bar helpers check
                // CoreWebView2 for null.
                await webView.EnsureCoreWebView2Async(env);

                // Crear un media detector por pestaña (NO compartido)
                var det = new MediaDetector(webView.CoreWebView2);
                // The detector takes the quality selected at the moment the tab is opened.
                det.CurrentQuality = _selectedQuality;
                // Finds reach the shared list only while this tab is shown; the others stay in its detector.
                det.OnMediaDetected += media => BeginInvoke(new Action(() => { if (webView == CurrentWebView()) AddMediaToList(media); }));
                // Updates go straight to UpdateMediaInList, which matches rows by reference, so an
                // update for media not in the shown list changes nothing.
                det.OnMediaUpdated += media => UpdateMediaInList(media);
                det.OnLog += Log;
                // The position is looked up again after the awaits because tabs closed in the
                // meantime shift the indexes.
                _detectors[_webViews.IndexOf(webView)] = det;
                // WebRTC (WCS) streams reach the same list through this tab's detector.
                var wcs = new WcsSniffer(webView.CoreWebView2);
                wcs.OnWcsDetected += det.ReportStream;
                wcs.OnLog += Log;
                // Navigating the tab forgets its old media (BrowserTabContext clears detector and list).
                // The same context also injects the ad-block script, reports the load and keeps Back/Forward in step.
                var tabContext = new BrowserTabContext { Owner = this, webView = webView, tabPage = tabPage };
                webView.CoreWebView2.NavigationStarting += tabContext.OnNavigationStarting;
                webView.CoreWebView2.ContentLoading += tabContext.OnContentLoading;
                webView.CoreWebView2.NavigationCompleted += tabContext.OnNavigationCompleted;
                webView.CoreWebView2.SourceChanged += tabContext.OnSourceChanged;

                // Only the shown tab writes to the shared URL bar. Background tabs navigate
                // without touching it, and UpdateUrlBar resyncs the bar after a tab is closed.
                webView.CoreWebView2.NavigationStarting += (sender, e) =>
                {
                    if (webView == CurrentWebView())
                        _urlBar.Text = e.Uri;
                };

                // Update URL bar from BOTH full navigations AND SPA pushState /
                // hash-change updates. NavigationStarting covers the first, but
                // YouTube (and other SPAs) navigate by rewriting history rather
                // than triggering NavigationStarting. HistoryChanged fires for
                // those in-place navigations and keeps the URL bar in sync.
                webView.CoreWebView2.HistoryChanged += (_, _) =>
                {
                    if (webView != CurrentWebView()) return;
                    var uri = webView.Source?.ToString();
                    if (!string.IsNullOrEmpty(uri)) _urlBar.Text = uri;
                };

                // This runs on every ContentLoading, but the window.__pdh flag makes a second run
                // in the same document return at once. A new document starts without the flag and
                // gets its own copy.
                webView.CoreWebView2.ContentLoading += async (sender, e) =>
                {
                    // Keeps a de-duplicated list of media URLs in window.__pdhMedia, resolving
                    // relative URLs against the page first. Size comes from a clen parameter when
                    // the URL is the page itself, otherwise from the Performance API, else -1.
                    // Only finds typed 'Video' are posted to the host. Example: a fetched .m3u8 is
                    // stored with ext 'Video' but is not posted, because the fetch and XHR hooks
                    // pass no type. Elements added later are caught by the MutationObserver.
                    var script = @"
                        (function() {
                            if (window.__pdh) return;
                            window.__pdh = true;

                            window.__pdhMedia = [];
                            window.__pdhKnown = new Set();

                            function track(url, title, type) {
                                if (!url) return;
                                try { url = new URL(url, location.href).href; } catch(e) {}
                                if (window.__pdhKnown.has(url)) return;
                                window.__pdhKnown.add(url);
                                let len = -1;
                                try {
                                    const m = location.href.match(/clen=([0-9]+)/);
                                    if (m && url === location.href) len = parseInt(m[1]);
                                } catch(e) {}
                                if (len < 0) {
                                    try {
                                        const ent = performance.getEntriesByName(url)[0];
                                        if (ent && (ent.transferSize || ent.encodedBodySize)) len = ent.transferSize || ent.encodedBodySize;
                                    } catch(e) {}
                                }
                                window.__pdhMedia.push({url:url, title:title||'', ext:type||'Video', length:len});
                                if (type === 'Video' && window.chrome && window.chrome.webview)
                                    window.chrome.webview.postMessage(JSON.stringify({type:'MediaDetected',urls:[url]}));
                            }

                            function isMedia(url) {
                                if (!url) return false;
                                return /\.(mp4|webm|m3u8|mpd|ogv|mkv|avi|mov|flv|opus|mp3|m4a|ogg|wav)(\?|$|#)/i.test(url)
                                    || /googlevideo\.com/i.test(url)
                                    || /[?&]mime=video/i.test(url)
                                    || /manifest\.m3u8/i.test(url);
                            }

                            // ── Performance API (detecta recursos cargados antes del script) ──
                            try {
                                performance.getEntries().filter(e => e.name && isMedia(e.name)).forEach(e => track(e.name, document.title));
                            } catch(e) {}

                            // ── Hook fetch ──
                            const origFetch = window.fetch;
                            window.fetch = function(url, options) {
                                const u = typeof url === 'string' ? url : (url && url.url);
                                if (isMedia(u)) track(u, document.title);
                                return origFetch.apply(this, arguments);
                            };

                            // ── Hook XMLHttpRequest ──
                            const origOpen = XMLHttpRequest.prototype.open;
                            XMLHttpRequest.prototype.open = function(method, url) {
                                if (isMedia(url)) track(url, document.title);
                                return origOpen.apply(this, arguments);
                            };

                            // ── Hook video/audio elements via MutationObserver ──
                            function watchElem(el) {
                                try {
                                    if (el.src && isMedia(el.src)) track(el.src, el.title || document.title, el.tagName.toLowerCase() === 'video' ? 'Video' : 'Audio');
                                    el.addEventListener('loadstart', function() { if (el.src) track(el.src, el.title|| document.title, el.tagName.toLowerCase() === 'video' ? 'Video' : 'Audio'); });
                                    el.addEventListener('play', function() { if (el.src) track(el.src, el.title || document.title, el.tagName.toLowerCase() === 'video' ? 'Video' : 'Audio'); });
                                } catch(e) {}
                            }

                            // Observe existing elements
                            document.querySelectorAll('video,audio').forEach(watchElem);

                            // Observe source elements inside video/audio
                            document.querySelectorAll('source[src]').forEach(function(s) { if(isMedia(s.src)) track(s.src, document.title); });

                            const observer = new MutationObserver(function(mutations) {
                                mutations.forEach(function(m) {
                                    m.addedNodes.forEach(function(node) {
                                        if (node.nodeType !== 1) return;
                                        if (node.tagName === 'VIDEO' || node.tagName === 'AUDIO') watchElem(node);
                                        if (node.tagName === 'SOURCE' && node.src && isMedia(node.src)) track(node.src, document.title);
                                        if (node.querySelectorAll) {
                                            node.querySelectorAll('video,audio').forEach(watchElem);
                                            node.querySelectorAll('source[src]').forEach(function(s) { if(isMedia(s.src)) track(s.src, document.title); });
                                        }
                                    });
                                });
                            });

                            observer.observe(document.documentElement, { childList: true, subtree: true, attributes: false });
                        })();";
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                };

                // Only the shown tab refreshes the URL bar and starts the delayed rescans when a
                // load completes. A background tab that finishes loading is not scanned here.
                webView.CoreWebView2.NavigationCompleted += async (sender, e) =>
                {
                    if (webView == CurrentWebView())
                    {
                        _urlBar.Text = webView.Source?.ToString() ?? "";
                        await AutoScanTabAsync(webView);
                    }
                };

                // The tab text is updated through BeginInvoke whenever InvokeRequired reports a
                // call from another thread, otherwise directly.
                webView.CoreWebView2.DocumentTitleChanged += (sender, e) =>
                {
                    if (tabPage.InvokeRequired)
                        tabPage.BeginInvoke(new Action(() => tabPage.Text = GetPageTitle(webView)));
                    else
                        tabPage.Text = GetPageTitle(webView);
                };

                // Pop-ups and new-window links open as another tab in this browser. Setting
                // Handled without providing a new window stops WebView2 from opening its own
                // window.
                webView.CoreWebView2.NewWindowRequested += (sender, e) =>
                {
                    e.Handled = true;
                    AddBrowserTab(e.Uri);
                };

                // about:blank is left without a navigation, which keeps restored blank tabs and
                // default new tabs empty.
                if (url != "about:blank")
                    webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                Log("[ERROR] WebView init: " + ex.Message);
            }
        }

        /// <summary>
        /// Cuts titles longer than 25 characters to 25 plus an ellipsis, so a 40-character title
        /// shows its first 25. It falls back to a translated placeholder when CoreWebView2 is not
        /// ready, and to a bare ellipsis if reading the title throws.
        /// </summary>
        private static string GetPageTitle(WebView2 wv)
        {
            try
            {
                var t = wv.CoreWebView2?.DocumentTitle ?? Strings.Translate("page.no_title");
                return t.Length > 25 ? t.Substring(0, 25) + "…" : t;
            }
            catch { return "…"; }
        }

        private void OnBrowserTabsKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F4 closes the selected tab. Setting Handled keeps the key from being processed
            // further.
            if (e.Control && e.KeyCode == Keys.F4)
            {
                e.Handled = true;
                CloseCurrentTab();
            }
        }

        /// <summary>
        /// Owner-draws each tab: the selected tab uses the window colour, the others the control
        /// colour. Text starts 6 px in and stops 22 px before the right edge to leave room for the
        /// close glyph.
        /// </summary>
        private void OnBrowserTabDrawItem(object? sender, DrawItemEventArgs e)
        {
            var page = _browserTabs.TabPages[e.Index];
            using (var bg = new SolidBrush(e.Index == _browserTabs.SelectedIndex
                ? SystemColors.Window : SystemColors.Control))
                e.Graphics.FillRectangle(bg, e.Bounds);

            // Example: on a tab 120 px wide at X, the text spans X+6 to X+104, and TabCloseRect
            // places the close box from X+103 to X+117.
            var textBounds = new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 22, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, page.Text, _browserTabs.Font, textBounds,
                SystemColors.ControlText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            var cr = TabCloseRect(e.Bounds);
            // The close glyph is drawn in semi-transparent grey (alpha 130) at the top-left of the
            // close box.
            using (var xBrush = new SolidBrush(Color.FromArgb(130, 100, 100, 100)))
            using (var f = new Font("Segoe UI", 7.5f, FontStyle.Bold))
                e.Graphics.DrawString("\u2715", f, xBrush, cr.X, cr.Y);
        }

        /// <summary>
        /// Returns a 14×14 box 3 px in from the tab's right edge, centred vertically. Drawing and
        /// hit-testing both use it, so the visible mark and the clickable area line up. Example:
        /// Top 2 and height 24 give y = 2 + (24 − 14) / 2 = 7.
        /// </summary>
        private static Rectangle TabCloseRect(Rectangle tabBounds)
        {
            int size = 14;
            int x = tabBounds.Right - size - 3;
            int y = tabBounds.Top + (tabBounds.Height - size) / 2;
            return new Rectangle(x, y, size, size);
        }

        /// <summary>
        /// A left click closes a tab only inside its close box; a middle click closes the tab under
        /// the pointer wherever it lands. Each loop breaks at its first hit, so one click closes at
        /// most one tab.
        /// </summary>
        private void OnBrowserTabsMouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                for (int i = 0; i < _browserTabs.TabPages.Count; i++)
                {
                    if (TabCloseRect(_browserTabs.GetTabRect(i)).Contains(e.Location))
                    {
                        CloseTabAt(i);
                        break;
                    }
                }
            }
            else if (e.Button == MouseButtons.Middle)
            {
                for (int i = 0; i < _browserTabs.TabPages.Count; i++)
                {
                    if (_browserTabs.GetTabRect(i).Contains(e.Location))
                    {
                        CloseTabAt(i);
                        break;
                    }
                }
            }
        }

        private void CloseCurrentTab()
        {
            int idx = _browserTabs.SelectedIndex;
            if (idx >= 0) CloseTabAt(idx);
        }

        /// <summary>
        /// The last remaining tab is never removed. It is blanked, its detector cleared and the
        /// media list emptied, so _webViews and _detectors keep their single entry. Otherwise the
        /// WebView is disposed and the same index is removed from all three lists.
        /// </summary>
        private void CloseTabAt(int idx)
        {
            if (_browserTabs.TabPages.Count <= 1)
            {
                // With one tab, index 0 is the only entry. The null check covers a tab whose
                // WebView2 setup has not finished or failed.
                if (_webViews[0].CoreWebView2 != null)
                    _webViews[0].CoreWebView2.Navigate("about:blank");
                // The null-conditional call covers the placeholder left in _detectors before setup
                // succeeds.
                if (_detectors.Count > 0) _detectors[0]?.Clear();
                ClearMediaList();
                return;
            }

            _webViews[idx].Dispose();
            _webViews.RemoveAt(idx);
            _detectors.RemoveAt(idx);
            // The page is removed after the two lists, so any selection handling triggered by the
            // removal sees lists that already match TabPages.
            _browserTabs.TabPages.RemoveAt(idx);
            // Mono raises no SelectedIndexChanged when the selected index stays the same.
            UpdateUrlBar();
            // Rebuilds the list from the newly selected tab's detector, so it shows that tab's own
            // finds.
            RefreshMediaListForCurrentTab();
        }

        /// <summary>
        /// Maps the selected tab to its WebView through the shared index. Returns null when nothing
        /// is selected or the index runs past _webViews.
        /// </summary>
        private WebView2? CurrentWebView()
        {
            int idx = _browserTabs.SelectedIndex;
            if (idx < 0 || idx >= _webViews.Count) return null;
            return _webViews[idx];
        }

        private void NavigateToUrl()
        {
            var wv = CurrentWebView();
            // Nothing happens until the shown tab's WebView2 is set up, or when the bar is blank
            // after trimming.
            if (wv?.CoreWebView2 == null) return;

            string text = _urlBar.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            wv.CoreWebView2.Navigate(BuildNavigationUrl(text));
        }

        // Treats dotted-host input (e.g. `youtube.com`) as an address and only
        // searches when the input clearly isn't one.
        private static string BuildNavigationUrl(string text)
        {
            // Already an absolute URL: leave it alone (including about:/file:/javascript:).
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }

            // No spaces → looks like an address. Does its first segment (up to
            // the first '/') look like a host? `host.tld[:port]`, localhost or an IPv4.
            if (!text.Any(char.IsWhiteSpace))
            {
                // With a leading '/' the slash index is 0, so the whole text becomes the host
                // part. It then fails all three host checks and goes to search.
                int slash = text.IndexOf('/');
                string hostPart = slash > 0 ? text.Substring(0, slash) : text;

                bool hasDot = hostPart.Contains('.') && Regex.IsMatch(
                    hostPart, @"^[A-Za-z0-9._\-]+(?::\d+)?$");
                bool localhost = hostPart.Equals("localhost", StringComparison.OrdinalIgnoreCase);
                bool ipv4 = Regex.IsMatch(hostPart, @"^\d{1,3}(\.\d{1,3}){3}(:\d+)?$");

                if (hasDot || localhost || ipv4)
                {
                    // Default to https.
                    return "https://" + text;
                }
            }

            // Anything else (has spaces, no host, single token, keyword…) → search.
            return "https://www.google.com/search?q=" + Uri.EscapeDataString(text);
        }

        /// <summary>
        /// Freezes the shown tab in three steps: an injected style pauses CSS animations, tracked
        /// WebSockets are closed, and the DevTools Debugger domain pauses the JS engine. Both page
        /// scripts are sent before Debugger.pause, while the page can still run them.
        /// </summary>
        private async void StopJavaScriptInCurrentTab()
        {
            var wv = CurrentWebView();
            if (wv?.CoreWebView2 == null)
            { SetStatusMessage(Strings.Translate("status.no_active_tab")); return; }

            // Only sockets opened through the wrapper that the second script installs are tracked
            // and closed. The wrapper stays in place until resume puts the original constructor
            // back.
            try
            {
                // ── 1. Freeze CSS animations & transitions ──
                //    (The CDP Debugger.pause freezes the JS engine itself, but CSS
                //    animations are driven by the compositor thread and keep running.)
                await wv.CoreWebView2.ExecuteScriptAsync(@"
            (function(){
                var id = '__pdh_freeze_css';
                if (document.getElementById(id)) return;
                var s = document.createElement('style');
                s.id = id;
                s.textContent = '*, *::before, *::after { animation-play-state: paused !important; transition: none !important; scroll-behavior: auto !important; }';
                (document.head || document.documentElement).appendChild(s);
            })();");

                // ── 2. Close all active WebSocket connections ──
                //    Wrap the WebSocket constructor so new connections are tracked,
                //    then close every tracked instance.
                await wv.CoreWebView2.ExecuteScriptAsync(@"
            (function(){
                try {
                    if (!window.__pdh_wsOriginal) {
                        window.__pdh_wsOriginal = window.WebSocket;
                        window.__pdh_wsInstances = window.__pdh_wsInstances || [];
                        window.WebSocket = function(){
                            var ws = new window.__pdh_wsOriginal(...arguments);
                            window.__pdh_wsInstances.push(ws);
                            return ws;
                        };
                        window.WebSocket.prototype = window.__pdh_wsOriginal.prototype;
                    }
                    (window.__pdh_wsInstances || []).forEach(function(ws){ try { ws.close(); } catch(e){} });
                } catch(e) {}
            })();");

                // ── 3. Pause JS engine via CDP ──
                await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Debugger.enable", "{}");
                // Debugger.enable has to come first, since the DevTools Debugger domain takes
                // pause commands only while it is enabled.
                await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Debugger.pause", "{}");

                SetStatusMessage(Strings.Translate("status.js_paused"));
                Log("[JS] Motor JS pausado vía CDP. Animaciones CSS congeladas. WebSockets cerrados.");
            }
            catch (Exception ex)
            {
                // On any failure, including a rejected DevTools call, the error is logged and no
                // success status is set.
                Log("[ERROR] No se pudo pausar JS: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes the freeze in reverse: it resumes and disables the debugger, then removes the
        /// freeze style and restores the original WebSocket constructor. Each DevTools call
        /// swallows its own error, so a tab that was never paused still reaches the script step.
        /// </summary>
        private async void ResumeJavaScriptInCurrentTab()
        {
            var wv = CurrentWebView();
            if (wv?.CoreWebView2 == null)
            { SetStatusMessage(Strings.Translate("status.no_active_tab")); return; }

            try
            {
                // ── 1. Resume JS execution ──
                try { await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Debugger.resume", "{}"); } catch { }
                try { await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Debugger.disable", "{}"); } catch { }

                // ── 2. Remove CSS freeze & restore WebSocket ──
                await wv.CoreWebView2.ExecuteScriptAsync(@"
            (function(){
                var s = document.getElementById('__pdh_freeze_css');
                if (s) s.remove();
                // Restore the original WebSocket constructor so future connections work normally.
                if (window.__pdh_wsOriginal) {
                    window.WebSocket = window.__pdh_wsOriginal;
                    delete window.__pdh_wsOriginal;
                }
                return 'resumed';
            })();");

                SetStatusMessage(Strings.Translate("status.js_resumed"));
                Log("[JS] Motor JS reanudado, CSS de freeze eliminado.");
            }
            catch (Exception ex)
            {
                Log("[ERROR] No se pudo reanudar JS: " + ex.Message);

                // Fallback: restore API references if possible
                try
                {
                    // The fallback restores timer, fetch, EventSource and WebSocket references
                    // held in window.__pdh_jsFreeze when that object says it captured them.
                    // Otherwise it returns 'not-frozen'.
                    var snapJson = await wv.CoreWebView2.ExecuteScriptAsync(@"
        (function(){
            var s = window.__pdh_jsFreeze;
            if (!s || !s.captured) return 'not-frozen';
            window.setTimeout            = s.setTimeout;
            window.setInterval           = s.setInterval;
            window.requestAnimationFrame = s.requestAnimationFrame;
            window.queueMicrotask        = s.queueMicrotask;
            window.fetch                 = s.fetch;
            try { window.EventSource = s.EventSource; } catch(e) {}
            try { window.WebSocket   = s.WebSocket;   } catch(e) {}
            s.active = false;
            return 'js-resumed';
        })();");

                    // ExecuteScriptAsync returns the script result as JSON, so the string arrives
                    // in quotes. Contains matches it with or without them.
                    if (snapJson != null && snapJson.Contains("not-frozen"))
                    {
                        SetStatusMessage(Strings.Translate("status.js_not_frozen"));
                        Log("[JS] No había nada que reanudar (o se navegó a otra página).");
                        return;
                    }

                    SetStatusMessage(Strings.Translate("status.js_resumed"));
                    Log("[JS] setTimeout/setInterval/fetch/EventSource/WebSocket restaurados");
                }
                catch (Exception ex2)
                {
                    Log("[ERROR] No se pudo reanudar JS: " + ex2.Message);
                }
            }
        }

        /// <summary>
        /// Each of these three acts on the selected tab only. It does nothing when that tab has no
        /// CoreWebView2, and Back or Forward does nothing when there is no history in that
        /// direction.
        /// </summary>
        private void GoBack() { var wv = CurrentWebView(); if (wv?.CoreWebView2?.CanGoBack == true) wv.CoreWebView2.GoBack(); }
        private void GoForward() { var wv = CurrentWebView(); if (wv?.CoreWebView2?.CanGoForward == true) wv.CoreWebView2.GoForward(); }
        private void RefreshPage() { CurrentWebView()?.CoreWebView2?.Reload(); }

        private void UpdateUrlBar()
        {
            var wv = CurrentWebView();
            // Leaves the bar as it is when the shown tab's WebView2 is not set up yet.
            if (wv?.CoreWebView2 != null) _urlBar.Text = wv.Source?.ToString() ?? "";
        }
        /// <summary>
        /// Scans right away, then after 3 s and again after another 7 s (about 0, 3 and 10 s after
        /// the load). Before each later pass it stops if the form is disposed or the WebView is no
        /// longer at its original index, which happens when it or an earlier tab is closed.
        /// </summary>
        private async Task AutoScanTabAsync(WebView2 webView)
        {
            try
            {
                int idx = _webViews.IndexOf(webView);
                if (idx < 0 || idx >= _detectors.Count)
                    return;

                // If this is still the null placeholder, the scan call throws and SafeDetectAsync
                // swallows the exception.
                var det = _detectors[idx];

                // Re-poll at increasing delays to catch media that loads
                // slowly or appears after the initial page load.
                await SafeDetectAsync(det);
                await Task.Delay(3000);
                if (IsDisposed || _webViews.IndexOf(webView) != idx) return;
                await SafeDetectAsync(det);

                await Task.Delay(7000);
                if (IsDisposed || _webViews.IndexOf(webView) != idx) return;
                await SafeDetectAsync(det);
            }
            catch { }
        }

        /// <summary>
        /// Runs a silent scan and discards any exception, so one failed pass doesn't stop the
        /// passes after it.
        /// </summary>
        private static async Task SafeDetectAsync(MediaDetector det)
        {
            try { await det.DetectMediaOnPageAsync(silent: true); }
            catch { }
        }

        // ── Media Detection ──────────────────────────────
        private async Task DetectMediaAsync()
        {
            // Manual rescan of the shown tab. It returns at once while that tab's detector is
            // still the null placeholder.
            int idx = _browserTabs.SelectedIndex;
            if (idx < 0 || idx >= _detectors.Count || _detectors[idx] == null) return;

            // The button is disabled during the scan and re-enabled in finally even if the scan
            // throws, so it cannot start a second scan while one runs.
            if (_refreshMediaButton != null) _refreshMediaButton.Enabled = false;

            try
            {
                // Borrar lista del frontend antes de escanear
                ClearMediaList();
                // Borrar lista del detector actual (tracker, NO lista compartida)
                _detectors[idx].Clear();

                SetStatusMessage(Strings.Translate("status.detecting_media"));

                await _detectors[idx].DetectMediaOnPageAsync(silent: false);

                SetStatusMessage(Strings.TranslateFormat("status.media_detected", _mediaList.Items.Count));
                Log($"Detección completada: {_mediaList.Items.Count} medios encontrados");
            }
            finally
            { if (_refreshMediaButton != null) _refreshMediaButton.Enabled = true; }
        }

        /// <summary>
        /// Adds one row with the title, the quality (default "best"), the formatted size or blank,
        /// and the URL. The DetectedMedia is kept in Tag for UpdateMediaInList and
        /// OnDownloadSelected. The row is added on the UI thread through BeginInvoke, and nothing
        /// is queued once the form is disposed.
        /// </summary>
        private void AddMediaToList(DetectedMedia media)
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                lock (_mediaListLock)
                {
                    var item = new ListViewItem(media.Title);
                    item.SubItems.Add(media.Quality ?? "best");
                    item.SubItems.Add(media.FileSize.HasValue ? FormatBytes(media.FileSize.Value) : "");
                    item.SubItems.Add(media.Url);
                    item.Tag = media;
                    _mediaList.Items.Add(item);
                    _mediaCountLabel.Text = Strings.TranslateFormat("sidebar.media_count", _mediaList.Items.Count);
                }
            }));
        }

        /// <summary>
        /// Finds the row whose Tag is the same DetectedMedia instance, compared by reference, and
        /// refreshes its size. Quality is replaced only when the new value is non-empty. The loop
        /// stops at the first match.
        /// </summary>
        private void UpdateMediaInList(DetectedMedia media)
        {
            if (IsDisposed) return;
            lock (_mediaListLock)
            {
                foreach (ListViewItem item in _mediaList.Items)
                {
                    if (item.Tag == media)
                    {
                        item.SubItems[2].Text = media.FileSize.HasValue ? FormatBytes(media.FileSize.Value) : "";
                        if (!string.IsNullOrEmpty(media.Quality))
                            item.SubItems[1].Text = media.Quality;
                        break;
                    }
                }
            }
        }

        private void ClearMediaList()
        {
            // The count label is reset to 0 together with the items, keeping it in step with the
            // list.
            _mediaList.Items.Clear();
            _mediaCountLabel.Text = Strings.TranslateFormat("sidebar.media_count", 0);
        }

        /// <summary>
        /// Rebuilds the list from the selected tab's detector, so switching or closing tabs shows
        /// that tab's own finds. Rows have the same layout as in AddMediaToList but are added
        /// directly.
        /// </summary>
        private void RefreshMediaListForCurrentTab()
        {
            ClearMediaList();
            int idx = _browserTabs.SelectedIndex;
            if (idx < 0 || idx >= _detectors.Count || _detectors[idx] == null) return;
            foreach (var m in _detectors[idx].GetAllDetected())
            {
                var item = new ListViewItem(m.Title);
                item.SubItems.Add(m.Quality ?? "best");
                item.SubItems.Add(m.FileSize.HasValue ? FormatBytes(m.FileSize.Value) : "");
                item.SubItems.Add(m.Url);
                item.Tag = m;
                _mediaList.Items.Add(item);
            }
            _mediaCountLabel.Text = Strings.TranslateFormat("sidebar.media_count", _mediaList.Items.Count);
        }

        /// <summary>
        /// Downloads every selected row, or the focused row when nothing is selected. Rows whose
        /// Tag is not a DetectedMedia are skipped.
        /// </summary>
        private void OnDownloadSelected(object sender, EventArgs e)
        {
            IEnumerable<ListViewItem> items;
            if (_mediaList.SelectedItems.Count > 0)
            {
                items = _mediaList.SelectedItems.Cast<ListViewItem>();
            }
            else
            {
                var focused = _mediaList.FocusedItem;
                items = focused != null ? new[] { focused } : Enumerable.Empty<ListViewItem>();
            }

            foreach (var item in items)
                if (item.Tag is DetectedMedia media) StartDownload(media);
        }
    }
}
