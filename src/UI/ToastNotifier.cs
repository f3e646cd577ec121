using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MideVio.Services;

namespace MideVio.UI;

/// <summary>
/// Notificación flotante en esquina inferior-derecha del host (form principal,
/// overlay de config, etc). Auto-cierre tras msTimeout.
/// Si llegan varias pasado MaxStacked, colapsa en un indicador "+N"
/// para que el flujo del músico no se sature.
/// </summary>
public sealed class ToastNotifier : IDisposable
{
    /// <summary>
    /// Info, Warn and Error pick the panel colours and icon; Info toasts get a detail button only
    /// when they are the overflow indicator.
    /// </summary>
    public enum Severity { Info, Warn, Error }

    private readonly Control _host;
    private readonly List<ToastPanel> _toasts = new();
    private readonly Action? _onShowDetail;

    private const int Margin = 8;
    private const int ToastWidth = 380;
    private const int ToastHeight = 64;
    private const int MaxStacked = 4;

    private int _overflowCount = 0;
    private ToastPanel? _overflowPanel;

    public ToastNotifier(Control host, Action? onShowDetail = null)
    {
        _host = host;
        _onShowDetail = onShowDetail;
        // Re-anchors the stack to the bottom-right corner whenever the host resizes, so toasts
        // follow the window edge.
        _host.SizeChanged += OnHostSizeChanged;
    }

    private void OnHostSizeChanged(object? sender, EventArgs e) => Relayout();

    public void ShowInfo(string message) => Show(message, Severity.Info, 5000);
    public void ShowWarning(string message) => Show(message, Severity.Warn, 8000);
    public void ShowError(string message) => Show(message, Severity.Error, 10000);

    /// <summary>
    /// Método principal reutilizable. Para Warns, se pasa duración más larga para que sea
    /// fácil de leer; errores hasta 10s.
    /// </summary>
    public void Show(string message, Severity severity, int msTimeout)
    {
        if (_host.IsDisposed) return;
        // Callers may be on background threads; the toast is marshalled to the UI thread, and a
        // BeginInvoke that throws because the handle is gone just drops the message.
        if (_host.InvokeRequired)
        {
            try { _host.BeginInvoke(new Action(() => ShowOnUiThread(message, severity, msTimeout))); }
            catch { }
        }
        else
        {
            ShowOnUiThread(message, severity, msTimeout);
        }
    }

    private void ShowOnUiThread(string message, Severity severity, int msTimeout)
    {
        // Checked again because the host can be disposed between BeginInvoke and the callback
        // running.
        if (_host.IsDisposed) return;

        // Crear panel toast
        var toast = new ToastPanel(message, severity, _onShowDetail);
        toast.CloseRequested += () => Dismiss(toast);
        _toasts.Add(toast);

        // Cap de toasts en pantalla; si overflow, colapsar a indicador
        while (_toasts.Count > MaxStacked)
        {
            var oldest = _toasts[0];
            Dismiss(oldest);
            _overflowCount++;
            // Actualizar o crear el indicador overflow.
            // No forzamos auto-dismiss: el user lo cierra manualmente con la X o click en "Ver detalle".
            UpdateOrCreateOverflowPanel();
        }

        // The toast is added to the host only after eviction, so the oldest panel is already gone
        // by the time this one shows up.
        _host.Controls.Add(toast);
        toast.BringToFront();
        Relayout();

        // Auto-dismiss tras msTimeout
        var t = new System.Windows.Forms.Timer { Interval = Math.Max(1500, msTimeout) };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); Dismiss(toast); };
        // If the toast is closed by hand or evicted first, its dispose stops the timer so a later
        // Tick never acts on a dead panel.
        toast.Disposed += (_, _) => { try { t.Stop(); t.Dispose(); } catch { } };
        t.Start();
    }

    /// <summary>
    /// Actualiza el texto del indicador overflow. Si ya existe, lo reusa.
    /// Sin auto-dismiss: el user lo cierra manualmente o clickea "Ver detalle".
    /// </summary>
    private void UpdateOrCreateOverflowPanel()
    {
        if (_overflowPanel != null && !_overflowPanel.IsDisposed)
        {
            _overflowPanel.UpdateText(Strings.TranslateFormat("toast.overflow", _overflowCount));
            return;
        }

        var overflow = new ToastPanel(Strings.TranslateFormat("toast.overflow", _overflowCount), Severity.Warn, _onShowDetail, isOverflow: true);
        // Closing the indicator resets the count, so the next overflow starts again at 1 and a
        // fresh panel is built.
        overflow.CloseRequested += () =>
        {
            if (_overflowPanel != null && !_overflowPanel.IsDisposed)
            {
                try { _host.Controls.Remove(_overflowPanel); } catch { }
                try { _overflowPanel.Dispose(); } catch { }
                _overflowPanel = null;
            }
            _overflowCount = 0;
            Relayout();
        };
        _overflowPanel = overflow;
        _host.Controls.Add(overflow);
        overflow.BringToFront();
        Relayout();
    }

    private void Dismiss(ToastPanel toast)
    {
        // Guards against double dismissal, for example when the timer fires after the user clicked
        // X or after eviction.
        if (toast.IsDisposed) return;
        _toasts.Remove(toast);
        try { _host.Controls.Remove(toast); }
        catch { }
        try { toast.Dispose(); }
        catch { }
        Relayout();
    }

    private void Relayout()
    {
        if (_host.IsDisposed) return;
        // Layout is bottom-up from the host's lower-right corner. Each slot takes 64 + 8 = 72 px,
        // so with height 600 the newest toast sits at y = 600 − 8 − 72 = 520.
        int x = _host.ClientSize.Width - ToastWidth - Margin;
        int y = _host.ClientSize.Height - Margin;

        // Si hay overflow panel, va encima
        if (_overflowPanel != null && !_overflowPanel.IsDisposed)
        {
            y -= ToastHeight + Margin;
            _overflowPanel.SetBounds(x, y, ToastWidth, ToastHeight);
        }

        // Toasts normales
        for (int i = _toasts.Count - 1; i >= 0; i--)
        {
            y -= ToastHeight + Margin;
            _toasts[i].SetBounds(x, y, ToastWidth, ToastHeight);
        }
    }

    public void Dispose()
    {
        _host.SizeChanged -= OnHostSizeChanged;
        // Copies the list first because Dismiss removes entries from _toasts while the loop runs.
        foreach (var t in _toasts.ToList()) Dismiss(t);
        if (_overflowPanel != null && !_overflowPanel.IsDisposed)
        {
            try { _overflowPanel.Dispose(); }
            catch { }
        }
    }

    /// <summary>
    /// Panel privado interno que representa cada toast.
    /// Tiene icono y color según severity + mensaje + botón "Ver detalle" opcional.
    /// </summary>
    private sealed class ToastPanel : Panel
    {
        public event Action? CloseRequested;
        private Label? _lblMsg;

        public ToastPanel(string message, Severity severity, Action? onShowDetail, bool isOverflow = false)
        {
            DoubleBuffered = true;
            BorderStyle = BorderStyle.FixedSingle;

            // Colores por severidad
            (Color bg, Color fg, string icon) = severity switch
            {
                Severity.Warn => (Color.FromArgb(255, 245, 215), Color.FromArgb(130, 90, 0), "⚠"),
                Severity.Error => (Color.FromArgb(255, 230, 230), Color.FromArgb(120, 30, 30), "⛔"),
                _ => (Color.FromArgb(225, 240, 255), Color.FromArgb(20, 70, 130), "ℹ"),
            };
            BackColor = bg;
            ForeColor = fg;

            var lblIcon = new Label
            {
                Text = icon,
                Location = new Point(6, 8),
                Size = new Size(28, 48),
                Font = new Font("Segoe UI Emoji", 16f),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                ForeColor = fg
            };

            _lblMsg = new Label
            {
                Text = message,
                Location = new Point(38, 6),
                Size = new Size(280, 36),
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.TopLeft,
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = fg
            };

            var closeBtn = new Button
            {
                Text = "✕",
                Location = new Point(ToastWidth - 30, 4),
                Size = new Size(22, 22),
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = fg,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += (_, _) => CloseRequested?.Invoke();

            Controls.Add(lblIcon);
            Controls.Add(_lblMsg);
            Controls.Add(closeBtn);

            // Botón "Ver detalle" si corresponde (warnings, errores u overflow)
            if (onShowDetail != null && (severity != Severity.Info || isOverflow))
            {
                var detailBtn = new Button
                {
                    Text = Strings.Translate("toast.see_detail"),
                    Location = new Point(38, 38),
                    Size = new Size(110, 22),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = bg,
                    ForeColor = fg,
                    Font = new Font("Segoe UI", 7.5f, FontStyle.Underline),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                detailBtn.FlatAppearance.BorderSize = 0;
                detailBtn.Click += (_, _) =>
                {
                    // Exceptions from the detail callback are swallowed so a click never escapes
                    // into the UI loop.
                    try { onShowDetail?.Invoke(); }
                    catch { }
                };
                Controls.Add(detailBtn);
            }
        }

        /// <summary>Las fuentes de las etiquetas y botones no se liberan con los controles.</summary>
        protected override void Dispose(bool disposing)
        {
            var fonts = disposing ? Controls.Cast<Control>().Select(c => c.Font).ToList() : null;
            base.Dispose(disposing);
            fonts?.ForEach(f => f.Dispose());
        }

        /// <summary>Actualiza el texto del label principal. Para el overflow se usa para
        /// actualizar "+N" sin recrear el panel.</summary>
        public void UpdateText(string newText)
        {
            if (_lblMsg != null && !_lblMsg.IsDisposed)
                _lblMsg.Text = newText;
        }
    }
}
