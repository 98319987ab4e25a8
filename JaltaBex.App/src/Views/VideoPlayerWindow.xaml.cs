/*
 * Plays one video clip in a window and maps each playback position back to the real moment the
 * clip records. Every window shares one lazily created LibVLC engine, guarded by a lock, but owns
 * its own MediaPlayer. Play starts the media and arms a one-shot seek to the requested moment, and
 * a 200 ms timer keeps the slider, the time labels and the wall clock in step. Buttons, keys and
 * the slider seek, pause or switch full screen. On close, the player and media are disposed and
 * the clip file is deleted on a background task.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JaltaBex.Audio;
using LibVLCSharp.Shared;
using VlcMedia = LibVLCSharp.Shared.Media;

namespace JaltaBex.App.Views;

/// <summary>
/// Video player window (VLC-based).
///
/// The slider doubles as the timeline: dragging it seeks, and while the user holds the mouse
/// the background poll leaves it alone so it cannot snap back under the cursor.
/// </summary>
public partial class VideoPlayerWindow : Window
{
	/// <summary>
	/// The embedded libVLC engine, created once and kept for the whole process.
	/// </summary>
	private static LibVLC? _libVlc;
	/// <summary>
	/// Makes engine creation happen once even when several windows open at the same time.
	/// </summary>
	private static readonly Lock EngineLock = new();

	/// <summary>
	/// Drives Tick, which refreshes the slider and labels about five times a second.
	/// </summary>
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
	private readonly MediaPlayer _player;
	private VideoClip? _clip;
	private VlcMedia? _media;
	/// <summary>
	/// Offset into the clip, in milliseconds, where playback should start.
	/// </summary>
	private long _startAtMs;
	private bool _dragging, _fullScreen;
	private WindowState _previousState;
	private WindowStyle _previousStyle;

	private static LibVLC Engine()
	{
		lock (EngineLock)
		{
			if (_libVlc is null)
			{
				// Core.Initialize has to run before the first LibVLC instance is built.
				LibVLCSharp.Shared.Core.Initialize();
				_libVlc = new LibVLC("--no-video-title-show", "--quiet");
			}
			return _libVlc;
		}
	}

	public VideoPlayerWindow()
	{
		InitializeComponent();
		_player = new MediaPlayer(Engine());
		Video.MediaPlayer = _player;

		// VLC raises these events on its own threads, so every UI change is posted to the
		// dispatcher.
		_player.Playing += (_, _) => Dispatcher.BeginInvoke(() => PlayGlyph.Text = "\uE769");
		_player.Paused += (_, _) => Dispatcher.BeginInvoke(() => PlayGlyph.Text = "\uE768");
		_player.EndReached += (_, _) => Dispatcher.BeginInvoke(() => PlayGlyph.Text = "\uE768");
		_player.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() =>
		{
			StatusText.Text = "Não foi possível tocar este vídeo.";
			StatusText.Visibility = Visibility.Visible;
		});
		_timer.Tick += (_, _) => Tick();
		// Closing the window is what frees the player and removes the clip file.
		Closed += (_, _) => Release();
	}

	public void ShowLoading(string title, string subtitle)
	{
		TitleText.Text = title;
		SubtitleText.Text = subtitle;
	}

	public void Play(VideoClip clip, DateTime startAtUtc)
	{
		_clip = clip;
		// A requested moment before the clip starts becomes 0. For example, a clip starting at
		// 10:00:00 with a request of 10:01:30 gives 90000.
		_startAtMs = (long)Math.Max(0, (startAtUtc - clip.StartUtc).TotalMilliseconds);
		_media = new VlcMedia(Engine(), new Uri(clip.Path));
		StatusText.Visibility = Visibility.Collapsed;
		_player.Play(_media);
		// Jump to the requested moment once VLC is actually decoding. A live Time write
		// before then is ignored and the video starts from 0.
		_player.Playing += OnFirstPlaying;
		_timer.Start();
	}

	private void OnFirstPlaying(object? sender, EventArgs e)
	{
		// Unsubscribing first means only the first Playing event seeks, so resuming after a pause
		// does not jump back.
		_player.Playing -= OnFirstPlaying;
		if (_startAtMs > 0) _player.Time = _startAtMs;
	}

	public void ShowError(string message)
	{
		StatusText.Text = message;
		StatusText.Visibility = Visibility.Visible;
	}

	private void Tick()
	{
		if (_clip is null) return;
		var length = _player.Length;
		var position = Math.Max(0, _player.Time);
		// The slider value is a fraction of the length: 30000 ms into a 120000 ms clip gives 0.25.
		// It is skipped while the user drags.
		if (length > 0 && !_dragging) Seek.Value = (double)position / length;
		PositionText.Text = Format(position);
		DurationText.Text = Format(length);
		// The clip start plus the position gives the wall-clock time shown in local time.
		ClockText.Text = (_clip.StartUtc + TimeSpan.FromMilliseconds(position)).ToLocalTime().ToString("dd/MM HH:mm:ss");
	}

	private static string Format(long ms)
	{
		var span = TimeSpan.FromMilliseconds(Math.Max(0, ms));
		// 3725000 ms gives "1:02:05", while 65000 ms gives "1:05".
		return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
	}

	private void OnTogglePlay(object sender, RoutedEventArgs e) => TogglePlay();

	private void TogglePlay()
	{
		if (_media is null) return;
		// A media that has reached its end has to be stopped before it can play again.
		if (_player.State == VLCState.Ended)
		{
			_player.Stop();
			_player.Play(_media);
		}
		else
		{
			_player.Pause();
		}
	}

	private void Jump(int seconds)
	{
		if (_player.Length <= 0) return;
		// The result is clamped into the clip, so going back 10 s from 5000 ms lands on 0, and it
		// stays 500 ms short of the end.
		_player.Time = Math.Clamp(_player.Time + seconds * 1000L, 0, _player.Length - 500);
	}

	private void OnBack(object sender, RoutedEventArgs e) => Jump(-10);
	private void OnForward(object sender, RoutedEventArgs e) => Jump(10);

	private void OnSeekDragStarted(object sender, RoutedEventArgs e) => _dragging = true;
	private void OnSeekDragCompleted(object sender, RoutedEventArgs e) { _dragging = false; SeekToSlider(); }
	private void OnSeekClick(object sender, MouseButtonEventArgs e) { if (!_dragging) SeekToSlider(); }

	private void SeekToSlider()
	{
		// The slider fraction is turned back into milliseconds: 0.5 of 120000 seeks to 60000.
		if (_player.Length > 0) _player.Time = (long)(Seek.Value * _player.Length);
	}

	private void OnVideoClick(object sender, MouseButtonEventArgs e)
	{
		if (e.ClickCount == 2) SetFullScreen(!_fullScreen);
	}

	private void OnFullScreen(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

	private void SetFullScreen(bool on)
	{
		if (on == _fullScreen) return;
		if (on)
		{
			_previousState = WindowState;
			_previousStyle = WindowStyle;
			// The window passes through Normal so that it maximizes again after the border is
			// removed. The old state and style are saved so that leaving full screen can restore
			// them.
			WindowState = WindowState.Normal;
			WindowStyle = WindowStyle.None;
			WindowState = WindowState.Maximized;
		}
		else
		{
			WindowStyle = _previousStyle;
			WindowState = _previousState;
		}
		_fullScreen = on;
	}

	private void OnKeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Space: TogglePlay(); e.Handled = true; break;
			case Key.Left: Jump(-10); e.Handled = true; break;
			case Key.Right: Jump(10); e.Handled = true; break;
			case Key.Escape when _fullScreen: SetFullScreen(false); e.Handled = true; break;
		}
	}

	private void Release()
	{
		_timer.Stop();
		// Fields are copied to locals so that the background task works on the values captured at
		// close.
		var player = _player;
		var media = _media;
		var file = _clip?.Path;
		// WPF only releases a VideoView's player when the control leaves the visual tree.
		Video.MediaPlayer = null;
		// Stopping and disposing happen off the UI thread so the closing window does not wait on
		// VLC. The file is deleted only after the player and media are gone, and any IO or
		// permission failure is ignored.
		System.Threading.Tasks.Task.Run(() =>
		{
			try { player.Stop(); }
			catch (Exception) { }
			player.Dispose();
			media?.Dispose();
			if (file is not null)
				try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		});
	}
}
