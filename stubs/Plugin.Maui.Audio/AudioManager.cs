// Stand-in for the Plugin.Maui.Audio package, which the registry does not serve. It replaces the
// speaker and the microphone: the player "plays" a WAV for as long as its header says, the
// recorder records silence for as long as it ran. Only the members AudioService calls.
namespace Plugin.Maui.Audio;

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
    IAudioRecorder CreateRecorder();
}

public interface IAudioPlayer : IDisposable
{
    event EventHandler? PlaybackEnded;
    void Play();
    void Stop();
}

public interface IAudioRecorder
{
    bool IsRecording { get; }
    Task StartAsync();
    Task<IAudioSource> StopAsync();
}

public interface IAudioSource
{
    Stream GetAudioStream();
}

public class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);

    public IAudioRecorder CreateRecorder() => new AudioRecorder();
}

internal sealed class AudioPlayer : IAudioPlayer
{
    private readonly Stream _stream;
    private readonly TimeSpan _duration;
    private Timer? _timer;

    public AudioPlayer(Stream stream)
    {
        _stream = stream;
        _duration = Wav.Duration(stream);
    }

    public event EventHandler? PlaybackEnded;

    public void Play()
    {
        Stop();
        _timer = new Timer(_ => { Stop(); PlaybackEnded?.Invoke(this, EventArgs.Empty); },
            null, _duration, Timeout.InfiniteTimeSpan);
    }

    public void Stop() => Interlocked.Exchange(ref _timer, null)?.Dispose();

    public void Dispose()
    {
        Stop();
        _stream.Dispose();
    }
}

internal sealed class AudioRecorder : IAudioRecorder
{
    private DateTime _startedAt;

    public bool IsRecording { get; private set; }

    public Task StartAsync()
    {
        _startedAt = DateTime.UtcNow;
        IsRecording = true;
        return Task.CompletedTask;
    }

    public Task<IAudioSource> StopAsync()
    {
        IsRecording = false;
        return Task.FromResult<IAudioSource>(new AudioSource(Wav.Silence(DateTime.UtcNow - _startedAt)));
    }
}

internal sealed class AudioSource(byte[] bytes) : IAudioSource
{
    public Stream GetAudioStream() => new MemoryStream(bytes, writable: false);
}

internal static class Wav
{
    private const int SampleRate = 16000;

    /// <summary>Length of a PCM WAV from its header: data bytes / byte rate; zero if not a WAV.</summary>
    public static TimeSpan Duration(Stream stream)
    {
        var header = new byte[44];
        var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        if (read < header.Length || System.Text.Encoding.ASCII.GetString(header, 0, 4) != "RIFF")
            return TimeSpan.Zero;
        var byteRate = BitConverter.ToInt32(header, 28);
        var dataBytes = BitConverter.ToInt32(header, 40);
        return byteRate > 0 ? TimeSpan.FromSeconds((double)dataBytes / byteRate) : TimeSpan.Zero;
    }

    /// <summary>16-bit PCM mono WAV of silence lasting the given time.</summary>
    public static byte[] Silence(TimeSpan length)
    {
        var dataBytes = (int)(length.TotalSeconds * SampleRate) * 2;
        var wav = new byte[44 + dataBytes];
        using var w = new BinaryWriter(new MemoryStream(wav));
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);
        return wav;
    }
}
