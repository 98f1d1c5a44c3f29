// Stands in for Unity's VideoPlayer: TagLibSharp reads the size and length; nothing is decoded.
namespace UnityEngine.Video;

public enum VideoSource
{
    Url
}

public enum VideoRenderMode
{
    APIOnly
}

public enum VideoAudioOutputMode
{
    None,
    Direct
}

public sealed class VideoPlayer : Behaviour
{
    public delegate void EventHandler(VideoPlayer source);
    public delegate void ErrorEventHandler(VideoPlayer source, string message);

    public event EventHandler prepareCompleted;
    public event EventHandler loopPointReached;
    public event ErrorEventHandler errorReceived;

    /// <summary>
    /// playOnAwake is never acted on here, where Unity starts playback on its own.
    /// </summary>
    public bool playOnAwake = true;
    public VideoSource source;
    public string url;
    public VideoRenderMode renderMode;
    public VideoAudioOutputMode audioOutputMode;
    readonly Dictionary<ushort, float> volumes = [];
    // What Prepare found, raised on a later frame as Unity raises its events.
    Action pending;
    float duration;
    float? end;

    public Texture texture { get; private set; }
    public bool isPlaying => end.HasValue;
    public bool canSetDirectAudioVolume => audioOutputMode == VideoAudioOutputMode.Direct;

    public void Prepare()
    {
        try
        {
            using var file = TagLib.File.Create(new Uri(url).LocalPath);
            var video = file.Properties;
            pending = () =>
            {
                texture = new Texture(video.VideoWidth, video.VideoHeight);
                duration = (float)video.Duration.TotalSeconds;
                prepareCompleted?.Invoke(this);
            };
        }
        catch (Exception error)
        {
            pending = () => errorReceived?.Invoke(this, error.Message);
        }
    }

    /// <summary>
    /// Play does not prepare first as Unity does; before prepareCompleted the duration is zero, so
    /// the next Advance ends playback.
    /// </summary>
    public void Play() => end = Time.realtimeSinceStartup + duration;
    public void Stop() => end = null;
    public void SetDirectAudioVolume(ushort trackIndex, float volume) => volumes[trackIndex] = volume;
    public float GetDirectAudioVolume(ushort trackIndex) => volumes.GetValueOrDefault(trackIndex, 1f);

    internal void Advance()
    {
        var raise = pending;
        pending = null;
        raise?.Invoke();
        // No looping: the end stops playback.
        if (end <= Time.realtimeSinceStartup)
        {
            end = null;
            loopPointReached?.Invoke(this);
        }
    }
}
