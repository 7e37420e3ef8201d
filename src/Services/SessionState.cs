/*
 * Keeps the tokens and user details of one login in memory; SetFromLogin copies them from a
 * LoginResponse, Clear resets them, and only these two methods can change them.
 */
using ELRANO.Client.Models;

namespace ELRANO.Client.Services;

/// <summary>
/// Holds the current authenticated session (access + refresh tokens and user info).
/// </summary>
public class SessionState
{
    public string? AccessToken { get; private set; }
    public DateTime AccessTokenExpiresAt { get; private set; }
    public string? RefreshToken { get; private set; }
    public string? Username { get; private set; }
    public string? RoleCode { get; private set; }

    /// <summary>
    /// Expiry is compared against UtcNow, so AccessTokenExpiresAt must be in UTC; after Clear, the
    /// default time keeps this false.
    /// </summary>
    public bool IsAuthenticated =>
        !string.IsNullOrEmpty(AccessToken) && DateTime.UtcNow < AccessTokenExpiresAt;

    public void SetFromLogin(LoginResponse login)
    {
        AccessToken = login.AccessToken;
        AccessTokenExpiresAt = login.AccessTokenExpiresAt;
        RefreshToken = login.RefreshToken;
        Username = login.Username;
        RoleCode = login.RoleCode;
    }

    public void Clear()
    {
        AccessToken = null;
        AccessTokenExpiresAt = default;
        RefreshToken = null;
        Username = null;
        RoleCode = null;
    }
}
