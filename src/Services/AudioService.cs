using Plugin.Maui.Audio;

namespace ELRANO.Client.Services;

/// <summary>Reproducción (listening) y grabación (speaking) de audio.</summary>
public class AudioService
{
    private readonly IAudioManager _audio;
    private readonly ApiClient _api;
    private IAudioPlayer? _player;
    private IAudioRecorder? _recorder;
    private string? _recordingPath;

    public AudioService(IAudioManager audio, ApiClient api)
    {
        _audio = audio;
        _api = api;
    }

    // El audio del listening se descarga del API al caché y se reproduce desde ahí.
    public async Task PlayFromApiAsync(string relativeAudioUrl, EventHandler? onEnded, CancellationToken ct = default)
    {
        // The previous player is released first, so two listening clips never play over each
        // other.
        StopPlayback();
        // A leading slash is stripped so the path stays relative to the HttpClient base address.
        var resource = relativeAudioUrl.TrimStart('/');
        var bytes = await _api.GetBytesAsync(resource, ct);

        // A unique name per download keeps each clip from overwriting a file that another player
        // may still have open.
        var file = Path.Combine(FileSystem.CacheDirectory, $"listening_{Guid.NewGuid():N}.audio");
        await File.WriteAllBytesAsync(file, bytes, ct);

        // The player takes the file stream opened here; it is released through Dispose in
        // StopPlayback, also here if another play created one during the download.
        StopPlayback();
        _player = _audio.CreatePlayer(File.OpenRead(file));
        if (onEnded != null) _player.PlaybackEnded += onEnded;
        _player.Play();
    }

    public void StopPlayback()
    {
        if (_player is null) return;
        try { _player.Stop(); } catch { /* ya detenido */ }
        try { _player.Dispose(); } catch { /* ya liberado */ }
        _player = null;
    }

    public async Task StartRecordingAsync()
    {
        // Si quedó una grabación en curso (o un recorder sucio) se descarta antes de iniciar.
        await DesecharRecorderAsync();
        _recorder = _audio.CreateRecorder();
        await _recorder.StartAsync();
    }

    private async Task DesecharRecorderAsync()
    {
        if (_recorder is null) return;
        try
        {
            // Stop only if recording, then dispose; errors are swallowed so a broken recorder
            // cannot block the next recording.
            if (_recorder.IsRecording) await _recorder.StopAsync();
        }
        catch { /* ya detenido */ }
        try
        {
            if (_recorder is IDisposable d) d.Dispose();
        }
        catch { /* ya liberado */ }
        _recorder = null;
    }

    // Retorna la ruta al WAV grabado en el caché.
    public async Task<string?> StopRecordingAsync()
    {
        // With no active recording, the last saved path is returned, so calling this twice yields
        // the same file.
        if (_recorder is null || !_recorder.IsRecording)
            return _recordingPath;

        // Each stop writes a new .wav file in the cache under a unique name.
        var audioSource = await _recorder.StopAsync();
        _recordingPath = Path.Combine(FileSystem.CacheDirectory, $"speaking_{Guid.NewGuid():N}.wav");
        using (var stream = audioSource.GetAudioStream())
        using (var fileStream = File.Create(_recordingPath))
        {
            await stream.CopyToAsync(fileStream);
        }
        return _recordingPath;
    }

    public async Task CancelRecordingAsync()
    {
        // The audio is discarded without saving, and _recordingPath keeps the previous recording.
        await DesecharRecorderAsync();
    }
}
