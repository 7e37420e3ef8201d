namespace ELRANO.Client.Models;

public record LoginRequest(string Username, string Password);

/// <summary>
/// Par de tokens del backend; AccessTokenExpiresAt viene en UTC (SessionState lo compara con
/// UtcNow).
/// </summary>
public record LoginResponse(
    string AccessToken,
    DateTime AccessTokenExpiresAt,
    string RefreshToken,
    string Username,
    string RoleCode);

public record RefreshRequest(string RefreshToken);

/// <summary>Cuerpo de error del backend: { "message": "..." }.</summary>
public record ApiError(string? Message);
