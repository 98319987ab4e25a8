// Substituto de LibVLCSharp.WPF.VideoView (pacote LibVLCSharp.WPF, não servido pelo registro daqui): hospeda uma
// janela nativa do Windows onde o libVLC desenha o vídeo do MediaPlayer, com o Content por cima.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

/// <summary>Mostra o vídeo de <see cref="MediaPlayer"/>. O conteúdo (textos, botões) fica sobre o vídeo.</summary>
[ContentProperty(nameof(Content))]
public class VideoView : ContentControl, IDisposable
{
    private readonly Grid _root = new();
    private readonly VideoHost _host = new();
    private readonly ContentPresenter _presenter = new();
    private MediaPlayer? _mediaPlayer;

    public VideoView()
    {
        _root.Children.Add(_host);
        _root.Children.Add(_presenter);
        _host.HandleReady += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    /// <summary>O player que desenha nesta área. Trocar o player solta o anterior.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value)) return;
            Detach();
            _mediaPlayer = value;
            Attach();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A área do vídeo é montada aqui e não por template: o conteúdo passa ao presenter por cima do vídeo.
        if (!ReferenceEquals(base.Content, _root))
        {
            _presenter.Content = base.Content;
            base.Content = _root;
        }
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (!ReferenceEquals(newContent, _root))
        {
            _presenter.Content = newContent;
            base.Content = _root;
        }
    }

    private void Attach()
    {
        if (_mediaPlayer is not null && _host.Handle != IntPtr.Zero)
        {
            _mediaPlayer.Hwnd = _host.Handle;
        }
    }

    private void Detach()
    {
        if (_mediaPlayer is not null && _mediaPlayer.Hwnd == _host.Handle)
        {
            _mediaPlayer.Hwnd = IntPtr.Zero;
        }
    }

    public void Dispose()
    {
        Detach();
        _host.Dispose();
    }

    /// <summary>Janela nativa filha onde o libVLC desenha.</summary>
    private sealed class VideoHost : HwndHost
    {
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipChildren = 0x02000000;

        public event EventHandler? HandleReady;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren,
                0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            Dispatcher.BeginInvoke(() => HandleReady?.Invoke(this, EventArgs.Empty));
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
