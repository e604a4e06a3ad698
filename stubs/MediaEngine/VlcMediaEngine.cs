// Stand-in for the media engine of Uno's MediaPlayer, whose desktop media packages are not served
// here: Uno's IMediaPlayerExtension on LibVLCSharp with Debian's libvlc. It plays in real time with
// dummy audio and video outputs, so MediaOpened, MediaEnded and MediaFailed fire and the duration,
// position, seek, rate and playback state are real; no picture is drawn (a renderer is not rebuilt).
// Register() must run before the first MediaPlayer is created.
using System.Runtime.CompilerServices;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Uno.Foundation.Extensibility;
using Uno.Media.Playback;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using UnoPlayer = Windows.Media.Playback.MediaPlayer;
using VlcPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace PelvaDex.App.Stubs;

public sealed class VlcMediaEngine : IMediaPlayerExtension
{
    private static LibVLC? _libVlc;

    public static void Register()
    {
        LibVLCSharp.Shared.Core.Initialize();
        ApiExtensibility.Register<UnoPlayer>(typeof(IMediaPlayerExtension), owner => new VlcMediaEngine(owner));
    }

    // MediaPlaybackSession keeps these setters internal; the engine is the one that knows the values.
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_PlaybackState")]
    private static extern void SetPlaybackState(MediaPlaybackSession session, MediaPlaybackState value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_PositionFromPlayer")]
    private static extern void SetPositionFromPlayer(MediaPlaybackSession session, TimeSpan value);

    private readonly UnoPlayer _owner;
    private readonly VlcPlayer _vlc;
    private readonly DispatcherQueue? _ui = DispatcherQueue.GetForCurrentThread();
    private readonly Timer _positionTimer;
    private LibVLCSharp.Shared.Media? _media;
    private bool _opened;
    private bool _failed;
    private bool _disposed;
    private bool _playRequested;
    private TimeSpan? _pendingSeek;

    private VlcMediaEngine(UnoPlayer owner)
    {
        _owner = owner;
        _libVlc ??= new LibVLC("--vout=dummy", "--aout=dummy", "--no-video-title-show", "--quiet");
        _vlc = new VlcPlayer(_libVlc);
        // LibVLC raises its events on its own thread and must not be called back from there.
        _vlc.Opening += (_, _) => OnUi(() => SetState(MediaPlaybackState.Opening));
        _vlc.Playing += (_, _) => OnUi(OnPlaying);
        _vlc.Paused += (_, _) => OnUi(() => SetState(MediaPlaybackState.Paused));
        _vlc.LengthChanged += (_, _) => OnUi(() => Events?.NaturalDurationChanged());
        _vlc.ESAdded += (_, _) => OnUi(Opened);
        _vlc.EndReached += (_, _) => OnUi(OnEnded);
        _vlc.EncounteredError += (_, _) => OnUi(() => Fail("The stream could not be played."));
        var session = owner.PlaybackSession;
        session.PlaybackRate = 1;
        session.PlaybackRateChanged += (s, _) =>
        {
            _vlc.SetRate((float)s.PlaybackRate);
            Events?.RaiseMediaPlayerRateChanged(s.PlaybackRate);
        };
        _positionTimer = new Timer(_ => OnUi(() =>
        {
            if (_vlc.IsPlaying) SetPositionFromPlayer(session, Position);
        }), null, 250, 250);
    }

    public IMediaPlayerEventsExtension? Events { get; set; }

    private void OnUi(Action action)
    {
        void Run() { if (!_disposed) action(); }
        if (_ui is null || !_ui.TryEnqueue(Run)) ThreadPool.QueueUserWorkItem(_ => Run());
    }

    private void SetState(MediaPlaybackState state)
    {
        SetPlaybackState(_owner.PlaybackSession, state);
        Events?.RaiseCurrentStateChanged();
    }

    private void Opened()
    {
        if (_opened || _failed) return;
        _opened = true;
        Events?.NaturalDurationChanged();
        Events?.RaiseMediaOpened();
    }

    private void Fail(string message)
    {
        if (_failed || _media is null) return;
        _failed = true;
        SetState(MediaPlaybackState.None);
        Events?.RaiseMediaFailed(MediaPlayerError.SourceNotSupported, message, null);
    }

    private void OnPlaying()
    {
        if (_pendingSeek is { } seek)
        {
            _pendingSeek = null;
            _vlc.Time = (long)seek.TotalMilliseconds;
            Events?.RaiseSeekCompleted();
        }
        SetState(MediaPlaybackState.Playing);
    }

    private void OnEnded()
    {
        if (_failed) return;
        SetPositionFromPlayer(_owner.PlaybackSession, NaturalDuration);
        SetState(MediaPlaybackState.Paused);
        Events?.RaiseMediaEnded();
    }

    public void InitializeSource()
    {
        DropMedia();
        var uri = _owner.Source switch
        {
            MediaPlaybackItem item => item.Source?.Uri,
            MediaSource source => source.Uri,
            _ => null,
        };
        if (uri is null)
        {
            SetState(MediaPlaybackState.None);
            // Non-URI sources end here with MediaFailed (SourceNotSupported). On Windows,
            // MediaPlayer also plays file and stream sources; this engine reads only the Uri of a
            // MediaSource or of a MediaPlaybackItem's source.
            if (_owner.Source is not null) Events?.RaiseMediaFailed(MediaPlayerError.SourceNotSupported, "Only URI sources can be played.", null);
            return;
        }

        SetState(MediaPlaybackState.Opening);
        var media = _media = new LibVLCSharp.Shared.Media(_libVlc, uri);
        _vlc.Media = media;
        if (_playRequested) _vlc.Play();
        _ = ProbeAsync(media, uri);
    }

    // Opens the source without playing it, so MediaOpened or MediaFailed also come before Play().
    private async Task ProbeAsync(LibVLCSharp.Shared.Media media, Uri uri)
    {
        var status = await media.Parse(MediaParseOptions.ParseNetwork);
        OnUi(() =>
        {
            if (media != _media) return;
            var playable = status == MediaParsedStatus.Done && media.Tracks.Length > 0;
            if (playable) Opened();
            else Fail("The stream could not be opened: " + uri);
        });
    }

    private void DropMedia()
    {
        _opened = _failed = _playRequested = false;
        _pendingSeek = null;
        if (_media is null) return;
        _media.ParseStop();
        _media.Dispose();
        _media = null;
    }

    public void Play()
    {
        _playRequested = true;
        if (_media is null || _failed) return;
        if (_vlc.State == VLCState.Ended) _vlc.Stop();
        _vlc.Play();
    }

    public void Pause()
    {
        _playRequested = false;
        _vlc.SetPause(true);
    }

    public void Stop()
    {
        _playRequested = false;
        _vlc.Stop();
        if (_media is not null) SetState(MediaPlaybackState.None);
    }

    public TimeSpan Position
    {
        get => _pendingSeek ?? TimeSpan.FromMilliseconds(Math.Max(0, _vlc.Time));
        set
        {
            if (_vlc.State is VLCState.Playing or VLCState.Paused)
            {
                _vlc.Time = (long)value.TotalMilliseconds;
                Events?.RaiseSeekCompleted();
            }
            else _pendingSeek = value;
        }
    }

    public TimeSpan NaturalDuration => TimeSpan.FromMilliseconds(Math.Max(0, Math.Max(_vlc.Length, _media?.Duration ?? 0)));

    public double PlaybackRate
    {
        get => _owner.PlaybackSession.PlaybackRate;
        set => _owner.PlaybackSession.PlaybackRate = value;
    }

    public MediaPlayerState CurrentState => _owner.PlaybackSession.PlaybackState switch
    {
        MediaPlaybackState.Opening => MediaPlayerState.Opening,
        MediaPlaybackState.Buffering => MediaPlayerState.Buffering,
        MediaPlaybackState.Playing => MediaPlayerState.Playing,
        MediaPlaybackState.Paused => MediaPlayerState.Paused,
        _ => MediaPlayerState.Closed,
    };

    public bool? IsVideo => _opened ? _vlc.VideoTrackCount > 0 : null;
    public bool CanPause => true;
    public bool CanSeek => _vlc.IsSeekable;
    public bool IsProtected => false;
    /// <summary>
    /// Buffering progress jumps from 0 to 1 once the media opens. On Windows, MediaPlaybackSession
    /// reports the fraction actually buffered. This engine also never sets the Buffering state:
    /// SetState is only ever given Opening, Playing, Paused or None.
    /// </summary>
    public double BufferingProgress => _opened ? 1 : 0;
    public void ToggleMute() => _vlc.Mute = _owner.IsMuted;
    public void OnVolumeChanged() => _vlc.Volume = (int)Math.Round(_owner.Volume * 100);
    public void SetUriSource(Uri value) => _owner.Source = MediaSource.CreateFromUri(value);

    // Plain state or nothing to do for a headless engine.
    public bool IsLoopingEnabled { get; set; }
    /// <summary>
    /// Both looping flags are only stored. OnEnded raises MediaEnded and leaves the player paused
    /// at the end, while Windows' MediaPlayer starts over when IsLoopingEnabled is true.
    /// </summary>
    public bool IsLoopingAllEnabled { get; set; }
    public MediaPlayerAudioDeviceType AudioDeviceType { get; set; }
    public MediaPlayerAudioCategory AudioCategory { get; set; }
    public TimeSpan TimelineControllerPositionOffset { get; set; }
    public bool RealTimePlayback { get; set; }
    /// <summary>
    /// AudioBalance is kept but never passed to LibVLC, so the sound stays centred, unlike Windows,
    /// which shifts volume between the stereo speakers.
    /// </summary>
    public double AudioBalance { get; set; }
    public void Initialize() { }
    public void OnOptionChanged(string name, object value) { }
    public void SetTransportControlsBounds(Rect bounds) { }
    public void SetSurfaceSize(Size size) { }
    /// <summary>
    /// Frame stepping does nothing here and the position stays put, while Windows' MediaPlayer
    /// moves one frame forward or back.
    /// </summary>
    public void StepForwardOneFrame() { }
    public void StepBackwardOneFrame() { }
    public void PreviousTrack() { }
    public void NextTrack() { }
    /// <summary>
    /// File, stream and IMediaSource setters throw NotSupportedException here, where Windows'
    /// MediaPlayer accepts them as sources.
    /// </summary>
    public void SetFileSource(IStorageFile file) => throw new NotSupportedException();
    public void SetStreamSource(IRandomAccessStream stream) => throw new NotSupportedException();
    public void SetMediaSource(IMediaSource source) => throw new NotSupportedException();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _positionTimer.Dispose();
        _vlc.Stop();
        DropMedia();
        _vlc.Dispose();
    }
}
