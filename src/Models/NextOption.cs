/*
 * Immutable record of an id, a Texto and a byte Orden, so Orden is limited to 0–255.
 */
namespace ELRANO.Client.Models;

public record NextOption(
    int Id,
    string Texto,
    byte Orden);
