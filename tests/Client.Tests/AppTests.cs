/*
 * Exercises the client through the host: each test registers FakeApi routes, starts the app with
 * Host.Start, then drives it with text commands ("tap N", "type N text", "wait N", "go route",
 * "yes", "no", "leave") and asserts on the page text each command returns. FakeApi is created per
 * test instance, and its constructor points API_BASE_URL at itself before Host.Start runs, so
 * routes only need to exist before the app first asks for them. The "App" collection keeps these
 * tests from running in parallel, because they share Shell.Current, Application.Current and that
 * environment variable.
 */
using ELRANO.Client.Services;
using Microsoft.Extensions.DependencyInjection;
using WindowsHost;

namespace ELRANO.Client.Tests;

/// <summary>
/// Cada trabajo del cliente, con la app iniciada por MauiProgram a través del host sustituto, sus
/// páginas y view models reales y un backend de prueba en loopback.
/// </summary>
[Collection("App")]
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// Base path of attempt 1; every exam route in these tests appends to it.
    /// </summary>
    private const string Attempt = "/api/v1/attempts/1";
    /// <summary>
    /// Terminal attempt state: finalizado is true and there is no next question, which takes the
    /// exam to the finish screen.
    /// </summary>
    private const string Finished = """{"attemptId":1,"finalizado":true,"siguiente":null,"mensaje":""}""";
    /// <summary>
    /// A new backend for each test, because xUnit builds one instance per test; Dispose closes its
    /// listener.
    /// </summary>
    private readonly FakeApi _api = new();

    public void Dispose() => _api.Dispose();

    /// <summary>
    /// Builds an unfinished attempt state whose next question has the given id, type and skill. The
    /// $$$ raw string makes triple braces the holes, so JSON braces stay literal. extra must start
    /// with a comma and is spliced at the end of the question object. Keys it repeats, such as
    /// tiempoEsperadoSeg or enunciado, come after the defaults, and the tests expect the later
    /// value to win.
    /// </summary>
    private static string Question(int id, string tipo, string skill = "use_of_english", string extra = "") =>
        $$$"""{"attemptId":1,"finalizado":false,"mensaje":"","siguiente":{"questionId":{{{id}}},"skillCode":"{{{skill}}}","cefrLevelCode":"B1","tipo":"{{{tipo}}}","enunciado":"Pregunta {{{id}}}","opciones":[],"tiempoEsperadoSeg":60,"seccionNombre":"{{{skill}}}"{{{extra}}}}}""";

    /// <summary>
    /// Two options with ids 11 and 12; "tap 2" on a question picks "goes", so optionId 12 is sent.
    /// </summary>
    private const string TwoOptions = ""","opciones":[{"id":11,"texto":"go","orden":0},{"id":12,"texto":"goes","orden":1}]""";

    /// <summary>
    /// Renders once and discards the output, so the first page exists before any command runs.
    /// </summary>
    private static Host Start()
    {
        var host = Host.Start();
        host.Render();
        return host;
    }

    /// <summary>Abre el examen 1 con la ruta que usa la lista; cada respuesta devuelve el siguiente estado.</summary>
    private Host OpenExam(string first, params string[] afterEachAnswer)
    {
        // Both answer routes get their own copy of afterEachAnswer with separate turn counters. A
        // text answer and an audio answer therefore each start from the first body, and the last
        // body repeats. With no bodies, the answer routes stay unregistered and return 404.
        _api.On($"GET {Attempt}/next", 200, first);
        if (afterEachAnswer.Length > 0)
        {
            _api.On($"POST {Attempt}/answers", 200, afterEachAnswer);
            _api.On($"POST {Attempt}/answers/audio", 200, afterEachAnswer);
        }
        var host = Start();
        // Opens the exam page straight from a route with a query parameter, skipping login and the
        // list.
        host.Execute("go exam?attemptId=1");
        return host;
    }

    [Fact]
    public void Sign_in_admits_students_only_and_shows_input_and_server_errors()
    {
        // One login route covers three cases. A body containing "mal" gets a 401 with a message. A
        // body containing "profe" gets role docente. Anything else gets estudiante.
        _api.On("POST /api/v1/auth/login", body => body.Contains("\"mal\"")
            ? (401, """{"message":"Usuario o contraseña incorrectos."}"""u8.ToArray())
            : (200, System.Text.Encoding.UTF8.GetBytes($$"""{"accessToken":"t","accessTokenExpiresAt":"2099-01-01T00:00:00Z","refreshToken":"r","username":"u","roleCode":"{{(body.Contains("profe") ? "docente" : "estudiante")}}"}""")));
        _api.On("GET /api/v1/attempts/available", 200, "[]");
        var host = Start();

        // Tapping sign-in with both fields empty gives the input error before any request.
        Assert.Contains("Ingresa tu usuario y contraseña.", host.Execute("tap 1"));
        host.Execute("type 1 profe");
        host.Execute("type 2 secreto");
        Assert.Contains("Esta aplicación es solo para estudiantes.", host.Execute("tap 1"));
        // A refused non-student login leaves no access token in the app's own SessionState.
        Assert.Null(Shell.Current.Handler!.MauiContext!.Services.GetRequiredService<SessionState>().AccessToken);

        host.Execute("type 1 ana");
        host.Execute("type 2 mal");
        Assert.Contains("Usuario o contraseña incorrectos.", host.Execute("tap 1"));
        host.Execute("type 2 secreto");
        var page = host.Execute("tap 1");

        Assert.StartsWith("===== Mis exámenes =====", page);
        // Called matches a substring of "route auth body", so this checks the list request carried
        // the token returned by login.
        Assert.True(_api.Called("GET /api/v1/attempts/available", "Bearer t"));
    }

    [Fact]
    public void Exam_list_shows_the_server_error()
    {
        _api.On("POST /api/v1/auth/login", 200, """{"accessToken":"t","accessTokenExpiresAt":"2099-01-01T00:00:00Z","refreshToken":"r","username":"ana","roleCode":"estudiante"}""");
        _api.On("GET /api/v1/attempts/available", 500, """{"message":"Servidor en mantenimiento."}""");
        var host = Start();
        host.Execute("type 1 ana");
        host.Execute("type 2 x");

        Assert.Contains("Servidor en mantenimiento.", host.Execute("tap 1"));
    }

    [Fact]
    public void Starting_an_exam_from_the_list_opens_its_first_question()
    {
        _api.On("POST /api/v1/auth/login", 200, """{"accessToken":"t","accessTokenExpiresAt":"2099-01-01T00:00:00Z","refreshToken":"r","username":"ana","roleCode":"estudiante"}""");
        _api.On("GET /api/v1/attempts/available", 200, """[{"examId":4,"nombre":"Ubicación","descripcion":"Cinco secciones","fechaExpiracion":"2027-06-30T23:59:00","assignmentEstado":"pendiente"}]""");
        _api.On("POST /api/v1/attempts", 200, Question(1, "multiple_choice", extra: TwoOptions));
        // next also returns question 1, so the exam page shows it whichever route it reads.
        _api.On($"GET {Attempt}/next", 200, Question(1, "multiple_choice", extra: TwoOptions));
        var host = Start();
        host.Execute("type 1 ana");
        host.Execute("type 2 x");

        var list = host.Execute("tap 1");
        // The second "tap 1" hits "(1) Comenzar examen" on the list.
        var exam = host.Execute("tap 1");

        // The expiry is shown in day/month/year order with minutes.
        Assert.Contains("Ubicación\nCinco secciones\nDisponible hasta: 30/06/2027 23:59\nEstado: pendiente\n(1) Comenzar examen", list);
        Assert.True(_api.Called("POST /api/v1/attempts", "\"examId\":4"));
        Assert.StartsWith("===== Examen =====\nSección: use_of_english\nPregunta 1", exam);
        Assert.Contains("(2) B. goes", exam);
    }

    [Fact]
    public void Section_welcome_runs_10_s_then_the_countdown_sends_the_answer_by_itself()
    {
        // The first question allows 2 s and the second allows 6 s, both overriding the default of
        // 60.
        var host = OpenExam(Question(1, "multiple_choice", extra: TwoOptions + ""","tiempoEsperadoSeg":2"""),
            Question(2, "multiple_choice", extra: TwoOptions + ""","tiempoEsperadoSeg":6"""));

        Assert.Contains("BIENVENIDA A LA SECCIÓN\nUse of English\nEjercicios de gramática", host.Render());
        var afterWelcome = host.Execute("wait 10");
        Assert.DoesNotContain("BIENVENIDA", afterWelcome);
        // The prefix matches any countdown under ten seconds.
        Assert.Contains("⏱ 00:0", afterWelcome);
        // Waiting 3 s passes the 2 s limit with nothing chosen, so the answer goes out by itself
        // with optionId null.
        Assert.Contains("Pregunta 2", host.Execute("wait 3"));
        Assert.True(_api.Called($"POST {Attempt}/answers", "\"optionId\":null"));

        // Se acaba el tiempo mientras el envío del estudiante sigue en curso: la pregunta se manda una vez.
        _api.On($"POST {Attempt}/answers", _ => { Thread.Sleep(8000); return (200, System.Text.Encoding.UTF8.GetBytes(Finished)); });
        // Picks "goes", then Siguiente starts the slow send while the countdown keeps running.
        host.Execute("tap 2");
        Assert.Contains("Tu examen terminó", host.Execute("tap 3"));
        Assert.Single(_api.Calls, c => c.Contains("\"questionId\":2"));
    }

    [Fact]
    public void Option_and_fill_in_answers_are_sent_and_the_last_leads_to_the_finish_screen()
    {
        var host = OpenExam(Question(1, "multiple_choice", extra: TwoOptions),
            Question(2, "fill_blank", extra: ""","enunciado":"I lived here ____ 2019, used ____ it." """), Finished);

        // Siguiente stays disabled until an option is chosen.
        Assert.Contains("(3) Siguiente  [desactivado]", host.Render());
        host.Execute("tap 2");
        var fillIn = host.Execute("tap 3");
        // Each "____" in the prompt becomes its own numbered field, and Siguiente renumbers to
        // (1).
        Assert.Contains("[1] Espacio 1: \n[2] Espacio 2: \n(1) Siguiente  [desactivado]", fillIn);
        host.Execute("type 1 since ");
        // With only one blank filled, Siguiente is still disabled.
        Assert.Contains("(1) Siguiente  [desactivado]", host.Render());
        host.Execute("type 2 to");
        var finished = host.Execute("tap 1");

        Assert.True(_api.Called($"POST {Attempt}/answers", "\"questionId\":1,\"optionId\":12,\"texto\":null"));
        // The blanks are joined with one space and the trailing space of the first is dropped:
        // "since " and "to" give "since to".
        Assert.True(_api.Called($"POST {Attempt}/answers", "\"questionId\":2,\"optionId\":null,\"texto\":\"since to\""));
        Assert.Contains("Tu examen terminó\nGracias.", finished);
        // The finish screen's button returns to the exam list.
        Assert.StartsWith("===== Mis exámenes", host.Execute("tap 1"));
    }

    [Fact]
    public void A_short_essay_asks_before_sending()
    {
        // Writing question limited to 3–5 words.
        var host = OpenExam(Question(5, "writing", "writing", ""","rangoPalabrasMin":3,"rangoPalabrasMax":5"""), Finished);

        // "Hola -" counts as one word, so the lone dash is not counted and the label stays
        // singular.
        Assert.Contains("1 / 3–5 palabra\n", host.Execute("type 1 Hola -"));
        Assert.Contains("--- alerta: Texto corto ---", host.Execute("tap 1"));
        // Declining the alert keeps the question on screen and posts nothing.
        Assert.Contains("Pregunta 5", host.Execute("no"));
        Assert.False(_api.Called($"POST {Attempt}/answers"));
        host.Execute("tap 1");

        Assert.Contains("Tu examen terminó", host.Execute("yes"));
        Assert.True(_api.Called($"POST {Attempt}/answers", "\"texto\":\"Hola -\""));
    }

    [Fact]
    public void A_short_essay_confirmed_after_the_countdown_sent_it_sends_nothing_more()
    {
        // Question 5 allows 20 s; the first "wait 10" gets past the section welcome.
        var host = OpenExam(Question(5, "writing", "writing", ""","rangoPalabrasMin":3,"tiempoEsperadoSeg":20"""),
            Question(7, "writing", "writing"));
        host.Execute("wait 10");
        host.Execute("type 1 Hola");
        Assert.Contains("--- alerta: Texto corto ---", host.Execute("tap 1"));

        // The countdown sends question 5 while the short-text alert is still open, and question 7
        // appears.
        Assert.Contains("Pregunta 7", host.Execute("wait 20"));
        host.Execute("yes");
        // Confirming the stale alert must not send the question now on screen.
        Assert.False(_api.Called($"POST {Attempt}/answers", "\"questionId\":7"));
    }

    [Fact]
    public void Listening_audio_plays_and_uses_up_its_replays()
    {
        _api.On("GET /media/clip.wav", _ => (200, Wav(TimeSpan.FromSeconds(3))));
        // The clip lasts 3 s and may be played twice.
        var host = OpenExam(Question(4, "listening_comprehension", "listening", TwoOptions + ""","audioUrl":"/media/clip.wav","maxReproducciones":2"""));

        Assert.Contains("(1) ▶ Reproducir audio (2 restantes)", host.Render());
        Assert.Contains("(1) Reproduciendo…  [desactivado]", host.Execute("tap 1"));
        // Waiting 4 s outlasts the 3 s clip, so one play is used and the label turns singular.
        Assert.Contains("(1) ▶ Reproducir audio (1 restante)\n", host.Execute("wait 4"));
        host.Execute("tap 1");
        // Once no plays remain, the button stays disabled.
        Assert.Contains("(1) ▶ Reproducir audio (0 restantes)  [desactivado]", host.Execute("wait 4"));

        // Otro audio pedido mientras el primero aún se descarga: sólo suena el último.
        // El servidor retiene slow.wav hasta que el segundo audio se pidió, así lo sirve primero.
        using var holding = new ManualResetEventSlim();
        using var asked = new ManualResetEventSlim();
        _api.On("GET /media/slow.wav", _ => { holding.Set(); asked.Wait(TimeSpan.FromSeconds(10)); return (200, Wav(TimeSpan.FromSeconds(1))); });
        // Resolved from the app's own container, so it is the service the pages use.
        var audio = Shell.Current.Handler!.MauiContext!.Services.GetRequiredService<AudioService>();
        var ended = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Both calls go through the app dispatcher, so they run where the pages would run them.
        Application.Current!.Dispatcher.Dispatch(() => _ = audio.PlayFromApiAsync("/media/slow.wav", (_, _) => ended.Enqueue("slow")));
        holding.Wait(TimeSpan.FromSeconds(10));
        Application.Current!.Dispatcher.Dispatch(() =>
        {
            _ = audio.PlayFromApiAsync("/media/clip.wav", (_, _) => ended.Enqueue("clip"));
            asked.Set();
        });
        // Five seconds covers the 1 s slow clip and the 3 s clip.
        host.Execute("wait 5");
        // Only the later clip reports its end, even though slow.wav finished downloading first.
        Assert.Equal(new[] { "clip" }, ended);
    }

    [Fact]
    public void A_spoken_answer_is_recorded_and_uploaded()
    {
        var host = OpenExam(Question(6, "speaking", "speaking"), Finished);

        // "tap 1" starts recording, "tap 2" stops it, and Siguiente is enabled only after that.
        Assert.Contains("● Grabando…\n(3) Siguiente  [desactivado]", host.Execute("tap 1"));
        Assert.Contains("✓ Grabación lista\n(3) Siguiente\n", host.Execute("tap 2"));
        Assert.Contains("Tu examen terminó", host.Execute("tap 3"));
        // The spoken answer goes to the audio route as a multipart form carrying a questionId
        // field.
        Assert.True(_api.Called($"POST {Attempt}/answers/audio", "name=questionId"));
    }

    [Fact]
    public void Prompt_images_show_and_one_that_fails_is_skipped()
    {
        // A short non-empty body is enough for the image to count as loaded.
        _api.On("GET /media/ok.png", _ => (200, new byte[] { 137, 80, 78, 71 }));
        // The URLs have no leading slash but are still requested under /media/. missing.png has no
        // route, so it gets a 404.
        var host = OpenExam(Question(3, "reading_comprehension", "reading", TwoOptions + ""","imageUrls":["media/ok.png","media/missing.png"]"""));

        var page = host.Render();

        Assert.True(_api.Called("GET /media/missing.png"));
        // Exactly one image placeholder remains; the failed image leaves no line.
        Assert.Single(page.Split('\n'), line => line == "[imagen]");
    }

    [Fact]
    public void Leaving_the_window_warns_once_then_cancels_the_exam()
    {
        _api.On($"POST {Attempt}/cancel", 200, Finished);
        var host = OpenExam(Question(1, "multiple_choice", extra: TwoOptions));

        Assert.Contains("--- alerta: ⚠️ Advertencia ---", host.Execute("leave"));
        // A second leave straight after the warning, then "no", cancels nothing. This matches the
        // proctor ignoring reports within 2 s.
        host.Execute("leave");
        host.Execute("no");
        Assert.False(_api.Called($"POST {Attempt}/cancel"));
        host.Execute("wait 2");

        // After 2 s, another leave cancels the attempt, with a reason that starts with "Sal".
        Assert.Contains("Examen cancelado", host.Execute("leave"));
        Assert.True(_api.Called($"POST {Attempt}/cancel", "\"motivo\":\"Sal"));
    }

    [Fact]
    public void Result_page_shows_level_score_skills_and_pending_line()
    {
        _api.On("GET /api/v1/attempts/5/result", 200, """{"nivelGlobalCode":"B1","puntajeGlobal":7.50,"habilidades":[{"skillCode":"reading","nivelConfirmadoCode":"B2","estado":"calificado","puntaje":8}],"pendientesEvaluacionHumana":["writing","speaking"]}""");
        _api.On("GET /api/v1/attempts/9/result", 404, """{"message":"Intento no encontrado."}""");
        var host = Start();

        // 7.50 is shown as 7.5, and the pending skills are joined with ", ".
        Assert.Contains("Nivel global\nB1\nPuntaje global: 7.5\nPor habilidad\nreading\nB2\ncalificado\nPendiente de evaluación humana: writing, speaking",
            host.Execute("go result?attemptId=5"));
        Assert.Contains("Intento no encontrado.", host.Execute("go result?attemptId=9"));
    }

    /// <summary>
    /// Builds a silent 16-bit mono PCM WAV at 8000 Hz. Data size is seconds × 8000 samples × 2
    /// bytes, so 3 s gives 48000 bytes. The fractional sample count is truncated.
    /// </summary>
    private static byte[] Wav(TimeSpan length)
    {
        var data = (int)(length.TotalSeconds * 8000) * 2;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The RIFF size is 36 header bytes plus the data. The fmt chunk is 16 bytes long, with
        // format 1 and 1 channel.
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate is 8000 × 2 = 16000, with a 2-byte block and 16-bit samples.
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(data);
        w.Write(new byte[data]);
        return stream.ToArray();
    }
}
