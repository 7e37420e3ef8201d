/*
 * Logs in through ApiClient's JSON POST and stores the returned login in the shared SessionState.
 * A failed login throws before the session is touched, and logout only clears local state without
 * calling the server.
 */
using ELRANO.Client.Models;

namespace ELRANO.Client.Services;

public class AuthService
{
    private readonly ApiClient _api;
    private readonly SessionState _session;

    public AuthService(ApiClient api, SessionState session)
    {
        _api = api;
        _session = session;
    }

    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        var response = await _api.PostAsync<LoginRequest, LoginResponse>(
            "api/v1/auth/login", new LoginRequest(username, password), ct);

        _session.SetFromLogin(response);
        return response;
    }

    public void Logout() => _session.Clear();
}
