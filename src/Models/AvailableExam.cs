/*
 * Immutable record carrying an exam id, three strings and a DateTime, compared by value.
 */
namespace ELRANO.Client.Models;

public record AvailableExam(
    int ExamId,
    string Nombre,
    string Descripcion,
    DateTime FechaExpiracion,
    string AssignmentEstado);
