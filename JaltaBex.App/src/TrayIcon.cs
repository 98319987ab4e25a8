using System.Drawing;
using System.Windows.Forms;

namespace JaltaBex.App;

/// <summary>
/// O ícone do programa na bandeja do Windows (perto do relógio): mostra o estado da gravação, dá os avisos em
/// balão e oferece Abrir e Sair.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly Icon? _ownIcon;

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    public TrayIcon()
    {
        _ownIcon = Environment.ProcessPath is { } exe ? Icon.ExtractAssociatedIcon(exe) : null;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir o Auditor de Mídia", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        _icon = new NotifyIcon
        {
            Icon = _ownIcon ?? SystemIcons.Application,
            Text = "Auditor de Mídia",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(this, EventArgs.Empty);
        };
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Balão de aviso na bandeja.</summary>
    public void Notify(string title, string text) =>
        _icon.ShowBalloonTip(10_000, title, text, ToolTipIcon.Info);

    /// <summary>O estado da gravação na dica do ícone (o Windows corta em 127 caracteres).</summary>
    public void SetStatus(string? status)
    {
        var text = string.IsNullOrEmpty(status) ? "Auditor de Mídia" : "Auditor de Mídia · " + status;
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _ownIcon?.Dispose();
    }
}
