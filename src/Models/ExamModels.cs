/*
 * Records describing an exam attempt as plain data: a status that may carry the next question, a
 * request to submit an answer, a request to cancel with a reason, and a result with global and
 * per-skill scores.
 */
using System.Collections.Generic;
using ELRANO.Client.Services;

namespace ELRANO.Client.Models;

/// <summary>
/// The last three parameters default to null, so positional construction may omit them.
/// </summary>
public record NextQuestion(
    int QuestionId,
    string SkillCode,
    string CefrLevelCode,
    string Tipo,
    string Enunciado,
    string? Pasaje,
    IReadOnlyList<NextOption> Opciones,
    int TiempoEsperadoSeg,
    int? SegundosRestantesSeccion,
    string SeccionNombre,
    string? AudioUrl,
    int? MaxReproducciones,
    IReadOnlyList<string>? ImageUrls = null,
    int? RangoPalabrasMin = null,
    int? RangoPalabrasMax = null);

/// <summary>
/// Siguiente is nullable, so callers must check it before reading a question.
/// </summary>
public record AttemptStatus(
    int AttemptId,
    bool Finalizado,
    NextQuestion? Siguiente,
    string Mensaje);

public record SubmitAnswerRequest(int QuestionId, int? OptionId, string? Texto, int? TiempoRespuestaSeg);

public record CancelAttemptRequest(string Motivo);

public record ResultSkill(string SkillCode, string NivelConfirmadoCode, string Estado, decimal? Puntaje);

public record AttemptResult(
    string? NivelGlobalCode,
    decimal? PuntajeGlobal,
    IReadOnlyList<ResultSkill> Habilidades,
    IReadOnlyList<string> PendientesEvaluacionHumana);
