using System.Net.Http.Headers;
using ELRANO.Client.Models;

namespace ELRANO.Client.Services;

/// <summary>
/// Service d'abstraction pour le flux d'épreuve.
/// Couvre la consultation (available, result) ainsi que la navigation / soumission
/// (start, next, answers, cancel) d'une tentative, via ApiClient.
/// </summary>
public class ExamService
{
    private readonly ApiClient _api;

    public ExamService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>Récupérer les épreuves disponibles pour l'élève.</summary>
    public Task<IReadOnlyList<AvailableExam>> GetAvailableAsync(CancellationToken ct = default)
        => _api.GetAsync<IReadOnlyList<AvailableExam>>("api/v1/attempts/available", ct);

    /// <summary>Démarrer une tentative.</summary>
    public Task<AttemptStatus> StartAsync(int examId, CancellationToken ct = default)
    {
        // The device model, operating system and client version are sent with every attempt start.
        var body = new StartAttemptRequest(
            examId,
            DeviceInfoProvider.Model,
            DeviceInfoProvider.OperatingSystem,
            DeviceInfoProvider.ClientVersion);

        return _api.PostAsync<StartAttemptRequest, AttemptStatus>("api/v1/attempts", body, ct);
    }

    /// <summary>Obtenir la question courante.</summary>
    public Task<AttemptStatus> GetNextAsync(int attemptId, CancellationToken ct = default)
        => _api.GetAsync<AttemptStatus>($"api/v1/attempts/{attemptId}/next", ct);

    /// <summary>Soumettre une réponse textuelle (QCM/Vrai-Faux/Séquence).</summary>
    public Task<AttemptStatus> SubmitAnswerAsync(int attemptId, SubmitAnswerRequest answer, CancellationToken ct = default)
        => _api.PostAsync<SubmitAnswerRequest, AttemptStatus>($"api/v1/attempts/{attemptId}/answers", answer, ct);

    /// <summary>
    /// Soumettre une réponse audio (fichier binaire) en multipart.
    /// </summary>
    public async Task<AttemptStatus> SubmitAudioAnswerAsync(int attemptId, int questionId, string filePath, int tiempoRespuestaSeg, CancellationToken ct = default)
    {
        // The whole recording is loaded into memory before upload, and a missing file throws here
        // before any request is sent.
        var bytes = await File.ReadAllBytesAsync(filePath, ct);

        // Disposing the multipart content also disposes the parts added to it, so the request must
        // be awaited before this scope ends.
        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(bytes);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(filePath));
        // The field names "file", "questionId" and "tiempoRespuestaSeg" are what the audio
        // endpoint receives, so renaming them changes the request.
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        content.Add(new StringContent(questionId.ToString()), "questionId");
        content.Add(new StringContent(tiempoRespuestaSeg.ToString()), "tiempoRespuestaSeg");

        return await _api.PostMultipartAsync<AttemptStatus>($"api/v1/attempts/{attemptId}/answers/audio", content, ct);
    }

    /// <summary>
    /// The extension is matched case-insensitively, so "Answer.M4A" yields "audio/mp4", and any
    /// unlisted extension is sent as application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".mp3" => "audio/mpeg",
        ".ogg" => "audio/ogg",
        ".webm" => "audio/webm",
        _ => "application/octet-stream",
    };

    /// <summary>Récupérer le résultat de la tentative.</summary>
    public Task<AttemptResult> GetResultAsync(int attemptId, CancellationToken ct = default)
        => _api.GetAsync<AttemptResult>($"api/v1/attempts/{attemptId}/result", ct);

    /// <summary>
    /// Récupère les octets d'une ressource image du backend ("images.urlImage"),
    /// via ApiClient.
    /// </summary>
    public Task<byte[]> GetImageBytesAsync(string relativeImageUrl, CancellationToken ct = default)
        => _api.GetBytesAsync(relativeImageUrl.TrimStart('/'), ct);

    /// <summary>Annuler une tentative.</summary>
    public Task<AttemptStatus> CancelAsync(int attemptId, string motivo, CancellationToken ct = default)
        => _api.PostAsync<CancelAttemptRequest, AttemptStatus>(
            $"api/v1/attempts/{attemptId}/cancel",
            new CancelAttemptRequest(motivo),
            ct);
}
