/*
 * Tests ApiClient, ExamService and ProctorService directly, without the app. Client builds a
 * SessionState logged in with token "old" and refresh token "r-old". It expires after tokenLeft,
 * one hour by default, and talks through a StubHandler that answers with the given function. Each
 * test then checks the order and content of handler.Requests, or the ApiException that was thrown.
 */
using System.Net;
using ELRANO.Client.Models;
using ELRANO.Client.Services;
using static ELRANO.Client.Tests.StubHandler;

namespace ELRANO.Client.Tests;

public class ServicesTests
{
    /// <summary>
    /// Login body whose refresh token is "r-" plus the access token, with the expiry in round-trip
    /// format.
    /// </summary>
    private static string NewLogin(string token, DateTime expires) =>
        $$"""{"accessToken":"{{token}}","accessTokenExpiresAt":"{{expires:O}}","refreshToken":"r-{{token}}","username":"ana","roleCode":"estudiante"}""";

    private static (ApiClient Api, SessionState Session, StubHandler Handler) Client(
        Func<HttpRequestMessage, HttpResponseMessage> respond, TimeSpan? tokenLeft = null)
    {
        var session = new SessionState();
        session.SetFromLogin(new LoginResponse("old", DateTime.UtcNow + (tokenLeft ?? TimeSpan.FromHours(1)),
            "r-old", "ana", "estudiante"));
        var handler = new StubHandler(respond);
        var http = new HttpClient(handler) { BaseAddress = new Uri("http://test/") };
        return (new ApiClient(http, session), session, handler);
    }

    private static bool IsRefresh(HttpRequestMessage r) => r.RequestUri!.AbsolutePath == "/api/v1/auth/refresh";

    [Fact]
    public async Task A_401_is_refreshed_once_and_the_call_repeated_with_the_new_token()
    {
        // Only a refreshed "new" token succeeds, so the expected sequence is old, refresh, new:
        // one refresh, then one repeat of the call.
        var (api, session, handler) = Client(r =>
            IsRefresh(r) ? Json(HttpStatusCode.OK, NewLogin("new", DateTime.UtcNow.AddHours(1)))
            : r.Headers.Authorization!.Parameter == "new" ? Json(HttpStatusCode.OK, "[]")
            : Json(HttpStatusCode.Unauthorized, """{"message":"Token vencido."}"""));

        var exams = await new ExamService(api).GetAvailableAsync();

        Assert.Empty(exams);
        Assert.Equal("new", session.AccessToken);
        Assert.Equal(new[] { "old", "refresh", "new" },
            handler.Requests.Select(r => IsRefresh(r) ? "refresh" : r.Headers.Authorization!.Parameter));
    }

    [Fact]
    public async Task Concurrent_401s_spend_the_refresh_token_once()
    {
        // Holds both first requests until each has arrived, so both receive their 401 together.
        var bothSent = new CountdownEvent(2);
        var refreshes = 0;
        var (api, _, _) = Client(r =>
        {
            if (IsRefresh(r))
                return Interlocked.Increment(ref refreshes) == 1
                    ? Json(HttpStatusCode.OK, NewLogin("new", DateTime.UtcNow.AddHours(1)))
                    : Json(HttpStatusCode.Unauthorized, """{"message":"Refresh ya usado."}""");
            if (r.Headers.Authorization!.Parameter == "new") return Json(HttpStatusCode.OK, "[]");
            bothSent.Signal();
            bothSent.Wait(TimeSpan.FromSeconds(5));
            return Json(HttpStatusCode.Unauthorized, """{"message":"Token vencido."}""");
        });
        var exams = new ExamService(api);

        // Task.Run starts both calls at once. refreshes equal to 1 shows a single refresh served
        // both.
        await Task.WhenAll(Task.Run(() => exams.GetAvailableAsync()), Task.Run(() => exams.GetAvailableAsync()));

        Assert.Equal(1, refreshes);
    }

    [Fact]
    public async Task A_refused_refresh_leaves_the_original_401_message()
    {
        var (api, _, handler) = Client(r => IsRefresh(r)
            ? Json(HttpStatusCode.Unauthorized, """{"message":"Refresh inválido."}""")
            : Json(HttpStatusCode.Unauthorized, """{"message":"Token vencido."}"""));

        // When the refresh is refused, the error keeps the first 401 and its message. Only two
        // requests are made, with no repeat of the call.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ExamService(api).GetNextAsync(1));

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.Equal("Token vencido.", ex.Message);
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task A_token_within_120_s_of_expiry_is_refreshed_before_the_call()
    {
        // With 100 s left, under the 120 s margin, the refresh goes first and the call uses the
        // new token.
        var (api, _, handler) = Client(r => IsRefresh(r)
            ? Json(HttpStatusCode.OK, NewLogin("new", DateTime.UtcNow.AddHours(1)))
            : Json(HttpStatusCode.OK, "[]"), tokenLeft: TimeSpan.FromSeconds(100));

        await new ExamService(api).GetAvailableAsync();

        Assert.True(IsRefresh(handler.Requests[0]));
        Assert.Equal("new", handler.Requests[1].Headers.Authorization!.Parameter);
    }

    [Fact]
    public async Task A_network_failure_is_retried_and_then_raises_503()
    {
        // Every send throws. Three requests mean two retries before the 503 with the connection
        // message.
        var (api, _, handler) = Client(_ => throw new HttpRequestException("sin red"));

        var ex = await Assert.ThrowsAsync<ApiException>(() => new ExamService(api).GetResultAsync(1));

        Assert.Equal(HttpStatusCode.ServiceUnavailable, ex.StatusCode);
        Assert.Equal("No se pudo contactar al servidor. Verifica tu conexión a Internet.", ex.Message);
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task Error_bodies_give_the_server_message_or_the_generic_text()
    {
        // A JSON error body supplies its message. An HTML body falls back to the generic text with
        // the status code, here 502.
        var (api, _, _) = Client(r => r.RequestUri!.AbsolutePath.EndsWith("result")
            ? Json(HttpStatusCode.NotFound, """{"message":"Intento no encontrado."}""")
            : new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") });
        var exams = new ExamService(api);

        var withBody = await Assert.ThrowsAsync<ApiException>(() => exams.GetResultAsync(1));
        var notJson = await Assert.ThrowsAsync<ApiException>(() => exams.GetImageBytesAsync("/media/a.png"));

        Assert.Equal("Intento no encontrado.", withBody.Message);
        Assert.Equal("Error del servidor (502).", notJson.Message);
    }

    [Fact]
    public async Task Audio_answer_is_sent_as_multipart_with_the_file_content_type()
    {
        var parts = new Dictionary<string, (string? Type, string Body)>();
        var (api, _, handler) = Client(r =>
        {
            // Reads each multipart part into the dictionary by name, with its media type and text.
            foreach (var part in (MultipartFormDataContent)r.Content!)
                parts[part.Headers.ContentDisposition!.Name!] =
                    (part.Headers.ContentType?.MediaType, part.ReadAsStringAsync().Result);
            return Json(HttpStatusCode.OK, """{"attemptId":7,"finalizado":true,"siguiente":null,"mensaje":"ok"}""");
        });
        // The uppercase .M4A extension still maps to audio/mp4, as asserted below.
        var file = Path.Combine(Path.GetTempPath(), $"speaking_{Guid.NewGuid():N}.M4A");
        await File.WriteAllBytesAsync(file, new byte[] { 1, 2, 3 });

        // Arguments are the attempt, the question, the file and the response time in seconds, as
        // the asserts below show.
        var status = await new ExamService(api).SubmitAudioAnswerAsync(7, 42, file, 15);

        Assert.True(status.Finalizado);
        Assert.Equal("/api/v1/attempts/7/answers/audio", handler.Requests.Single().RequestUri!.AbsolutePath);
        Assert.Equal("audio/mp4", parts["file"].Type);
        Assert.Equal("42", parts["questionId"].Body);
        Assert.Equal("15", parts["tiempoRespuestaSeg"].Body);
    }

    [Fact]
    public void Proctor_ignores_reports_while_inactive_and_within_2_s()
    {
        var proctor = new ProctorService();
        var counts = new List<int>();
        proctor.ViolationDetected += counts.Add;

        // Ignored, because monitoring has not started. Of the two reports after starting, only the
        // first counts; the second falls within 2 s. The handler receives the running count, 1.
        proctor.ReportAppLostFocus();
        proctor.StartMonitoring();
        proctor.ReportAppLostFocus();
        proctor.ReportAppLostFocus();

        Assert.Equal(new[] { 1 }, counts);
    }
}
