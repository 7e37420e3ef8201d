/*
 * Wraps one shared HttpClient for the backend API. Requests built here carry a Bearer header from
 * SessionState when a token exists, JSON uses camelCase, and failures become ApiException with a
 * user-facing message. SendAsync, GetBytesAsync and PostMultipartAsync first renew the access
 * token when it is close to expiry. SendAsync and GetBytesAsync also refresh once after a 401 and
 * repeat the request. Connection errors and per-attempt timeouts are retried up to three attempts
 * with growing delays, except that POST timeouts and multipart uploads are not retried. One
 * semaphore serializes token renewal, so concurrent requests share a single refresh.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ELRANO.Client.Models;

namespace ELRANO.Client.Services;

/// <summary>Cliente HTTP base que inyecta el JWT y traduce errores del backend.</summary>
public class ApiClient
{
    private readonly HttpClient _http;
    private readonly SessionState _session;

    // Reintento ante fallos transitorios de red (los comunes en 4G móvil). Solo se
    // reintenta lo que es seguro: excepciones de conexión y timeout por intento. Nunca
    // se reintenta un error HTTP del servidor (4xx/5xx) aunque sea 408/503.
    private const int MaxAttempts = 3;

    // Tiempo máximo por intento HTTP.
    private static readonly TimeSpan PerAttemptTimeout = TimeSpan.FromSeconds(15);

    // Timeout más generoso para audio (descarga del audio y carga de la grabación).
    private static readonly TimeSpan AudioTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Property names are read case-insensitively, so server casing may differ from the models;
    /// property names are written in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Renovación proactiva del access token: se sincroniza y se renueva con margen,
    // antes de expirar.
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Single permit: at most one refresh call runs at a time on this instance, and other callers
    /// wait on it.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(HttpClient http, SessionState session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>
    /// The token is read when the request is built, so a request rebuilt after a refresh carries
    /// the new token. With no token, the request goes out without an Authorization header.
    /// </summary>
    private HttpRequestMessage Build(HttpMethod method, string path, HttpContent? content)
    {
        var req = new HttpRequestMessage(method, path) { Content = content };
        if (!string.IsNullOrEmpty(_session.AccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        return req;
    }

    /// <summary>Si el access token ya venció o por vencer y hay refresh token, lo renueva.</summary>
    private async Task EnsureFreshTokenAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_session.RefreshToken)) return;
        // Renewal starts RefreshSkew early: a token expiring at time T is renewed by the first
        // request from T minus 2 minutes on. The result is ignored here, so after a failed renewal
        // the request still goes out with the old token.
        if (DateTime.UtcNow < _session.AccessTokenExpiresAt - RefreshSkew) return; // aún vigente
        await TryRefreshAsync(_session.AccessToken, ct);
    }

    /// <summary>
    /// Renueva el par de tokens con serialización: si otra petición renovó mientras
    /// esperábamos (usedToken quedó atrás), no vuelve a renovar.
    /// </summary>
    private async Task<bool> TryRefreshAsync(string? usedToken, CancellationToken ct)
    {
        // With no refresh token this returns false without taking the lock, and callers then
        // report the original error.
        if (string.IsNullOrEmpty(_session.RefreshToken)) return false;
        // The wait happens before the try, so a cancelled wait throws without releasing a permit
        // it never acquired.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // usedToken is the token the caller sent. If the session now holds a different one,
            // another caller refreshed while this one waited, and true lets it repeat its request
            // instead of refreshing again.
            if (!string.Equals(_session.AccessToken, usedToken, StringComparison.Ordinal))
                return true; // otra petición ya renovó el token
            // Built directly rather than through Build, so the refresh call carries no
            // Authorization header.
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/auth/refresh")
            {
                Content = JsonContent.Create(
                    new RefreshRequest(_session.RefreshToken!), options: JsonOpts)
            };
            // Linked to the caller's token and capped at PerAttemptTimeout (15 s). Only one
            // attempt is made.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(PerAttemptTimeout);
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, attemptCts.Token);
            }
            catch
            {
                // Any send failure, including a timeout or caller cancellation, is reported as a
                // failed refresh rather than thrown.
                return false;
            }
            using (resp)
            {
                if (!resp.IsSuccessStatusCode) return false;
                LoginResponse? login;
                try { login = await resp.Content.ReadFromJsonAsync<LoginResponse>(JsonOpts, ct); }
                catch { return false; }
                if (login is null) return false;
                // The session is updated while the lock is still held, so callers waiting on the
                // lock compare against the updated token.
                _session.SetFromLogin(login);
                return true;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// With retryOnTimeout false, a POST that times out fails at once, but connection errors are
    /// still retried. The body is serialized again for each attempt.
    /// </summary>
    public Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct)
        => SendAsync<TResponse>(() => Build(HttpMethod.Post, path, JsonContent.Create(body, options: JsonOpts)),
            retryOnTimeout: false, ct);

    /// <summary>
    /// GET is retried after a timeout as well as after connection errors.
    /// </summary>
    public Task<TResponse> GetAsync<TResponse>(string path, CancellationToken ct)
        => SendAsync<TResponse>(() => Build(HttpMethod.Get, path, null), retryOnTimeout: true, ct);

    /// <summary>Descarga un recurso binario (p.ej. el audio de la escucha) con el token JWT.</summary>
    public async Task<byte[]> GetBytesAsync(string path, CancellationToken ct = default)
    {
        // Same retry and 401 flow as SendAsync, but each attempt may take AudioTimeout (60 s),
        // timeouts are retried regardless, and the body is returned as raw bytes.
        HttpResponseMessage? resp = null;
        await EnsureFreshTokenAsync(ct);
        var triedRefresh = false;

        // The loop has no condition: each pass returns, throws, or continues after a delay or a
        // successful refresh.
        for (var attempt = 1; ; attempt++)
        {
            using var req = Build(HttpMethod.Get, path, null);
            // Captured per attempt so that after a 401, TryRefreshAsync knows which token was
            // rejected.
            var sentToken = _session.AccessToken;
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(AudioTimeout);
            var retryReason = 0; // 0=no, 1=red, 2=timeout
            try
            {
                resp = await _http.SendAsync(req, attemptCts.Token);
            }
            catch (HttpRequestException) when (attempt < MaxAttempts) { retryReason = 1; }
            catch (HttpRequestException) { throw new ApiException(HttpStatusCode.ServiceUnavailable, "No se pudo contactar al servidor. Verifica tu conexión a Internet."); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { retryReason = 2; }
            switch (retryReason)
            {
                case 1:
                    // Linear backoff: 600 ms after attempt 1 and 1200 ms after attempt 2. A third
                    // connection error is thrown as ServiceUnavailable by the second catch. The
                    // delay honours the caller's cancellation.
                    await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt), ct);
                    continue;
                case 2:
                    // Three timed-out attempts give up after about 60 + 0.6 + 60 + 1.2 + 60 =
                    // 181.8 s.
                    if (attempt < MaxAttempts) { await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt), ct); continue; }
                    throw new ApiException(HttpStatusCode.RequestTimeout, "El audio tardó demasiado en descargarse. Intenta de nuevo.");
            }

            using (resp)
            {
                if (resp.IsSuccessStatusCode)
                    return await resp.Content.ReadAsByteArrayAsync(ct);

                // Only one refresh per call: a second 401 falls through to the error below. The
                // continue also advances attempt, so the repeated request has one fewer connection
                // retry left.
                if (resp.StatusCode == HttpStatusCode.Unauthorized && !triedRefresh)
                {
                    triedRefresh = true;
                    if (await TryRefreshAsync(sentToken, ct))
                        continue;
                }
                // Default when the body has no usable message; for example, a 404 with a
                // plain-text body gives "Error del servidor (404).".
                var message = $"Error del servidor ({(int)resp.StatusCode}).";
                try
                {
                    var err = await resp.Content.ReadFromJsonAsync<ApiError>(JsonOpts, ct);
                    if (!string.IsNullOrWhiteSpace(err?.Message)) message = err!.Message;
                }
                catch (JsonException) { /* el cuerpo no era JSON; se mantiene el mensaje genérico */ }

                throw new ApiException(resp.StatusCode, message);
            }
        }
    }

    /// <summary>Envía contenido multipart (p.ej. el audio del speaking) con el token JWT.</summary>
    public async Task<TResponse> PostMultipartAsync<TResponse>(string path, MultipartFormDataContent content,
        CancellationToken ct = default)
    {
        // Single attempt with no 401 refresh. The caller's multipart content is disposed along
        // with req, so it can't be sent again.
        await EnsureFreshTokenAsync(ct);
        using var req = Build(HttpMethod.Post, path, content);
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attemptCts.CancelAfter(AudioTimeout);
        HttpResponseMessage resp;
        try
        {
            // A cancelled caller token is not translated and propagates as
            // OperationCanceledException.
            resp = await _http.SendAsync(req, attemptCts.Token);
        }
        catch (HttpRequestException)
        {
            throw new ApiException(HttpStatusCode.ServiceUnavailable, "No se pudo contactar al servidor. Verifica tu conexión a Internet.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(HttpStatusCode.RequestTimeout, "La grabación tardó demasiado en subirse. Intenta de nuevo.");
        }
        using (resp)
        {
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadFromJsonAsync<TResponse>(JsonOpts, ct);
                // A body that deserializes to null, such as a JSON null, is reported with the
                // success status code.
                if (body is null) throw new ApiException(resp.StatusCode, "Respuesta vacía del servidor.");
                return body;
            }

            var message = $"Error del servidor ({(int)resp.StatusCode}).";
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<ApiError>(JsonOpts, ct);
                if (!string.IsNullOrWhiteSpace(err?.Message)) message = err!.Message;
            }
            catch (JsonException) { /* el cuerpo no era JSON; se mantiene el mensaje genérico */ }

            throw new ApiException(resp.StatusCode, message);
        }
    }

    /// <summary>
    /// Core loop for JSON calls. requestFactory builds a new message on each attempt, because an
    /// HttpRequestMessage can't be sent twice, and each new message picks up the current token.
    /// </summary>
    private async Task<TResponse> SendAsync<TResponse>(Func<HttpRequestMessage> requestFactory,
        bool retryOnTimeout, CancellationToken ct)
    {
        HttpResponseMessage? resp = null;
        await EnsureFreshTokenAsync(ct);
        var triedRefresh = false;

        for (var attempt = 1; ; attempt++)
        {
            using var req = requestFactory();
            var sentToken = _session.AccessToken;

            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(PerAttemptTimeout);

            var retryReason = 0; // 0=no, 1=red, 2=timeout
            try
            {
                resp = await _http.SendAsync(req, attemptCts.Token);
            }
            catch (HttpRequestException) when (attempt < MaxAttempts) { retryReason = 1; }
            catch (HttpRequestException) { throw new ApiException(HttpStatusCode.ServiceUnavailable, "No se pudo contactar al servidor. Verifica tu conexión a Internet."); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { retryReason = 2; }
            // Caller cancellation is not caught above and propagates; only cancellation while the
            // caller's token is still active reaches case 2.
            switch (retryReason)
            {
                case 1:
                    await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt), ct);
                    continue;
                case 2:
                    // With retryOnTimeout, a GET retries after 600 and 1200 ms, for up to three 15
                    // s attempts. Otherwise the first timeout throws.
                    if (retryOnTimeout && attempt < MaxAttempts) { await Task.Delay(TimeSpan.FromMilliseconds(600 * attempt), ct); continue; }
                    throw new ApiException(HttpStatusCode.RequestTimeout, "El servidor tardó demasiado en responder. Intenta de nuevo.");
            }

            using (resp)
            {
                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadFromJsonAsync<TResponse>(JsonOpts, ct);
                    if (body is null) throw new ApiException(resp.StatusCode, "Respuesta vacía del servidor.");
                    return body;
                }

                if (resp.StatusCode == HttpStatusCode.Unauthorized && !triedRefresh)
                {
                    triedRefresh = true;
                    // On success the loop rebuilds the request with the refreshed token. If the
                    // refresh fails, the 401 is reported with the server's message.
                    if (await TryRefreshAsync(sentToken, ct))
                        continue;
                }
                var message = $"Error del servidor ({(int)resp.StatusCode}).";
                try
                {
                    var err = await resp.Content.ReadFromJsonAsync<ApiError>(JsonOpts, ct);
                    if (!string.IsNullOrWhiteSpace(err?.Message)) message = err!.Message;
                }
                catch (JsonException) { /* el cuerpo no era JSON; se mantiene el mensaje genérico */ }

                throw new ApiException(resp.StatusCode, message);
            }
        }
    }
}
