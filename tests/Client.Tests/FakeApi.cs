using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ELRANO.Client.Tests;

/// <summary>
/// Backend de prueba en loopback: responde cada ruta ("POST /api/v1/...") con lo que la prueba dé,
/// guarda cada llamada y deja API_BASE_URL apuntando a sí mismo para la app que se inicie después.
/// </summary>
public sealed class FakeApi : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<string, (int Status, byte[] Body)>> _routes = new();

    public List<string> Calls { get; } = new();

    public FakeApi()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("API_BASE_URL", url);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Responde la ruta con cada cuerpo JSON por turno; el último se repite.</summary>
    public FakeApi On(string route, int status, params string[] bodies)
    {
        var turn = 0;
        return On(route, _ => (status, Encoding.UTF8.GetBytes(bodies[Math.Min(turn++, bodies.Length - 1)])));
    }

    public FakeApi On(string route, Func<string, (int Status, byte[] Body)> respond)
    {
        _routes[route] = respond;
        return this;
    }

    public bool Called(string route, string bodyPart = "") =>
        Calls.Any(c => c.StartsWith(route + " ") && c.Contains(bodyPart));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var ctx = await _listener.GetContextAsync();
            var route = $"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}";
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (Calls) Calls.Add($"{route} {ctx.Request.Headers["Authorization"]} {body}");
            var (status, bytes) = _routes.TryGetValue(route, out var respond) ? respond(body) : (404, Array.Empty<byte>());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
