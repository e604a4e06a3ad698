// Stand-in for FFmpegInteropX, a Windows-native FFmpeg component (the ABI folder holds only its
// generated interop) that cannot be had here. It has only the members the player calls and does no
// demuxing of its own: it hands the URI on to the platform's MediaSource and MediaPlaybackItem, whose
// media engine opens every container here.
using Windows.Media.Core;
using Windows.Media.Playback;

namespace FFmpegInteropX;

public sealed class MediaSourceConfig
{
}

public sealed class FFmpegMediaSource : IDisposable
{
    private readonly MediaSource _source;

    private FFmpegMediaSource(MediaSource source) => _source = source;

    public static Task<FFmpegMediaSource> CreateFromUriAsync(string uri, MediaSourceConfig config) =>
        Task.FromResult(new FFmpegMediaSource(MediaSource.CreateFromUri(new Uri(uri))));

    public MediaPlaybackItem CreateMediaPlaybackItem() => new(_source);

    public void Dispose() => _source.Dispose();
}
