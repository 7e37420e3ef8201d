// Stand-in for the exam backend, which can't be had here. It serves exactly the routes that the
// client's services call, with its state in memory, seeded from seed.json beside it: users, their
// assigned exams and the questions. Tokens live for the setting TokenSeconds (default 900).
// Start: dotnet run --project stubs/ExamApi --urls http://127.0.0.1:5080 [--TokenSeconds=20]
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var tokenSeconds = app.Configuration.GetValue("TokenSeconds", 900);
var seed = JsonSerializer.Deserialize<Seed>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;

var gate = new object();
var accessTokens = new Dictionary<string, (string User, DateTime Expires)>();
var refreshTokens = new Dictionary<string, string>();
var attempts = new List<Attempt>();

static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

object Issue(Usuario user)
{
    var access = Guid.NewGuid().ToString("N");
    var refresh = Guid.NewGuid().ToString("N");
    var expires = DateTime.UtcNow.AddSeconds(tokenSeconds);
    lock (gate)
    {
        accessTokens[access] = (user.Username, expires);
        refreshTokens[refresh] = user.Username;
    }
    return new { accessToken = access, accessTokenExpiresAt = expires, refreshToken = refresh, user.Username, user.RoleCode };
}

Usuario UserOf(HttpContext ctx) => seed.Users.First(u => u.Username == (string)ctx.Items["user"]!);

Attempt? Find(int id, HttpContext ctx) =>
    attempts.FirstOrDefault(a => a.AttemptId == id && a.Username == (string)ctx.Items["user"]!);

object Status(Attempt a)
{
    if (a.Estado != "en_progreso")
        return new { a.AttemptId, finalizado = true, siguiente = (object?)null,
            mensaje = a.Estado == "completado" ? "Examen completado." : "Examen cancelado." };
    var q = a.Exam.Preguntas[a.Actual];
    var siguiente = new
    {
        q.QuestionId, q.SkillCode, q.CefrLevelCode, q.Tipo, q.Enunciado, q.Pasaje,
        opciones = (q.Opciones ?? []).Select(o => new { o.Id, o.Texto, o.Orden }),
        q.TiempoEsperadoSeg,
        segundosRestantesSeccion = a.Exam.Preguntas.Skip(a.Actual)
            .TakeWhile(p => p.SkillCode == q.SkillCode).Sum(p => p.TiempoEsperadoSeg),
        q.SeccionNombre, q.AudioUrl, q.MaxReproducciones, q.ImageUrls, q.RangoPalabrasMin, q.RangoPalabrasMax
    };
    return new { a.AttemptId, finalizado = false, siguiente,
        mensaje = $"Pregunta {a.Actual + 1} de {a.Exam.Preguntas.Count}." };
}

/// <summary>Runs a change on one of the user's attempts while it is still in progress.</summary>
IResult Change(int id, HttpContext ctx, Func<Attempt, IResult> change)
{
    lock (gate)
    {
        var a = Find(id, ctx);
        if (a is null) return Error(404, "Intento no encontrado.");
        if (a.Estado != "en_progreso") return Error(409, "El intento ya terminó.");
        return change(a);
    }
}

IResult Record(int id, HttpContext ctx, int questionId, Respuesta respuesta) => Change(id, ctx, a =>
{
    if (a.Exam.Preguntas[a.Actual].QuestionId != questionId) return Error(409, "Esa pregunta no es la actual.");
    a.Respuestas[questionId] = respuesta;
    if (++a.Actual == a.Exam.Preguntas.Count) a.Estado = "completado";
    return Results.Ok(Status(a));
});

// Every attempt route and every media file needs a known, unexpired access token.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api/v1/attempts") || ctx.Request.Path.StartsWithSegments("/media"))
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        lock (gate)
            if (header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var t) && t.Expires > DateTime.UtcNow)
                ctx.Items["user"] = t.User;
        if (!ctx.Items.ContainsKey("user"))
        {
            await Error(401, "Tu sesión no es válida o expiró. Inicia sesión de nuevo.").ExecuteAsync(ctx);
            return;
        }
    }
    await next();
});

app.MapPost("/api/v1/auth/login", (LoginBody body) =>
    seed.Users.FirstOrDefault(u => u.Username == body.Username && u.Password == body.Password) is { } user
        ? Results.Ok(Issue(user))
        : Error(401, "Usuario o contraseña incorrectos."));

app.MapPost("/api/v1/auth/refresh", (RefreshBody body) =>
{
    string? username;
    lock (gate)
        if (body.RefreshToken is null || !refreshTokens.Remove(body.RefreshToken, out username))
            return Error(401, "La sesión expiró. Inicia sesión de nuevo.");
    return Results.Ok(Issue(seed.Users.First(u => u.Username == username)));
});

app.MapGet("/api/v1/attempts/available", (HttpContext ctx) =>
{
    var user = UserOf(ctx);
    lock (gate)
        return Results.Ok(seed.Exams.Where(e => user.Examenes.Contains(e.ExamId)).Select(e => new
        {
            e.ExamId, e.Nombre, e.Descripcion, e.FechaExpiracion,
            assignmentEstado = attempts.LastOrDefault(a => a.Username == user.Username && a.Exam == e)?.Estado ?? "pendiente"
        }).ToList());
});

app.MapPost("/api/v1/attempts", (StartBody body, HttpContext ctx) =>
{
    var user = UserOf(ctx);
    lock (gate)
    {
        if (!user.Examenes.Contains(body.ExamId)) return Error(403, "Ese examen no está asignado a tu usuario.");
        var previous = attempts.LastOrDefault(a => a.Username == user.Username && a.Exam.ExamId == body.ExamId);
        if (previous is { Estado: not "en_progreso" }) return Error(409, "Ya presentaste este examen.");
        var attempt = previous ?? new Attempt(attempts.Count + 1, user.Username,
            seed.Exams.First(e => e.ExamId == body.ExamId), body.Dispositivo, body.SistemaOperativo, body.VersionCliente);
        if (previous is null) attempts.Add(attempt);
        return Results.Ok(Status(attempt));
    }
});

app.MapGet("/api/v1/attempts/{id:int}/next", (int id, HttpContext ctx) =>
{
    lock (gate)
        return Find(id, ctx) is { } a ? Results.Ok(Status(a)) : Error(404, "Intento no encontrado.");
});

app.MapPost("/api/v1/attempts/{id:int}/answers", (int id, AnswerBody body, HttpContext ctx) =>
    Record(id, ctx, body.QuestionId, new Respuesta(body.OptionId, body.Texto, null, body.TiempoRespuestaSeg)));

app.MapPost("/api/v1/attempts/{id:int}/answers/audio", async (int id, HttpContext ctx) =>
{
    if (!ctx.Request.HasFormContentType) return Error(400, "Se esperaba un formulario multipart.");
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files["file"] is not { } file || !int.TryParse(form["questionId"], out var questionId))
        return Error(400, "Faltan el archivo o la pregunta.");
    using var audio = new MemoryStream();
    await file.CopyToAsync(audio);
    return Record(id, ctx, questionId, new Respuesta(null, null, audio.ToArray(),
        int.TryParse(form["tiempoRespuestaSeg"], out var seg) ? seg : null));
});

app.MapPost("/api/v1/attempts/{id:int}/cancel", (int id, CancelBody body, HttpContext ctx) => Change(id, ctx, a =>
{
    a.Estado = "cancelado";
    a.Motivo = body.Motivo;
    return Results.Ok(Status(a));
}));

app.MapGet("/api/v1/attempts/{id:int}/result", (int id, HttpContext ctx) =>
{
    lock (gate)
    {
        var a = Find(id, ctx);
        if (a is null) return Error(404, "Intento no encontrado.");
        if (a.Estado == "en_progreso") return Error(409, "El examen aún no termina.");
        // Writing and speaking wait for a person; the rest is graded from the recorded answers.
        static bool Humana(Pregunta q) => q.Tipo is "writing" or "speaking";
        decimal? Porcentaje(IEnumerable<Pregunta> preguntas)
        {
            var calificadas = preguntas.Where(q => !Humana(q)).ToList();
            return calificadas.Count == 0 ? null
                : Math.Round(100m * calificadas.Count(q => a.Correcta(q)) / calificadas.Count, 1);
        }
        var habilidades = a.Exam.Preguntas.GroupBy(q => q.SkillCode).Select(g => Porcentaje(g) is { } p
            ? new { skillCode = g.Key, nivelConfirmadoCode = Nivel(p), estado = "calificado", puntaje = (decimal?)p }
            : new { skillCode = g.Key, nivelConfirmadoCode = "—", estado = "pendiente", puntaje = (decimal?)null }).ToList();
        var global = Porcentaje(a.Exam.Preguntas);
        return Results.Ok(new
        {
            nivelGlobalCode = global is { } g ? Nivel(g) : null,
            puntajeGlobal = global,
            habilidades,
            pendientesEvaluacionHumana = habilidades.Where(h => h.puntaje is null).Select(h => h.skillCode).ToList()
        });
    }
});

app.MapGet("/media/{file}", (string file) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, "media", Path.GetFileName(file));
    return File.Exists(path)
        ? Results.File(path, Path.GetExtension(path) == ".wav" ? "audio/wav" : "image/png")
        : Error(404, "Archivo no encontrado.");
});

app.Run();

static string Nivel(decimal porcentaje) => porcentaje switch
{
    < 20 => "A1", < 40 => "A2", < 60 => "B1", < 80 => "B2", < 95 => "C1", _ => "C2"
};

record Seed(List<Usuario> Users, List<Examen> Exams);
record Usuario(string Username, string Password, string RoleCode, List<int> Examenes);
record Examen(int ExamId, string Nombre, string Descripcion, DateTime FechaExpiracion, List<Pregunta> Preguntas);
record Pregunta(int QuestionId, string SkillCode, string CefrLevelCode, string Tipo, string SeccionNombre,
    int TiempoEsperadoSeg, string Enunciado, string? Pasaje, List<Opcion>? Opciones, string? Respuesta,
    string? AudioUrl, int? MaxReproducciones, List<string>? ImageUrls, int? RangoPalabrasMin, int? RangoPalabrasMax);
record Opcion(int Id, string Texto, byte Orden, bool Correcta);
record Respuesta(int? OptionId, string? Texto, byte[]? Audio, int? TiempoRespuestaSeg);
record LoginBody(string? Username, string? Password);
record RefreshBody(string? RefreshToken);
record StartBody(int ExamId, string? Dispositivo, string? SistemaOperativo, string? VersionCliente);
record AnswerBody(int QuestionId, int? OptionId, string? Texto, int? TiempoRespuestaSeg);
record CancelBody(string? Motivo);

class Attempt(int attemptId, string username, Examen exam, string? dispositivo, string? sistemaOperativo, string? versionCliente)
{
    public int AttemptId { get; } = attemptId;
    public string Username { get; } = username;
    public Examen Exam { get; } = exam;
    public string? Dispositivo { get; } = dispositivo;
    public string? SistemaOperativo { get; } = sistemaOperativo;
    public string? VersionCliente { get; } = versionCliente;
    public int Actual { get; set; }
    public string Estado { get; set; } = "en_progreso";
    public string? Motivo { get; set; }
    public Dictionary<int, Respuesta> Respuestas { get; } = new();

    /// <summary>Option questions by their correct option; text ones by the expected text, ignoring case and extra spaces.</summary>
    public bool Correcta(Pregunta q) => Respuestas.TryGetValue(q.QuestionId, out var r) &&
        (q.Opciones is { Count: > 0 } ? q.Opciones.Any(o => o.Correcta && o.Id == r.OptionId) : Normal(r.Texto) == Normal(q.Respuesta));

    private static string Normal(string? s) =>
        string.Join(' ', (s ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
