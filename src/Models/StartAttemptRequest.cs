/*
 * Immutable record bundling an exam id with three strings, compared by value rather than by
 * reference.
 */
namespace ELRANO.Client.Models;

public record StartAttemptRequest(
    int ExamId,
    string Dispositivo,
    string SistemaOperativo,
    string VersionCliente);
