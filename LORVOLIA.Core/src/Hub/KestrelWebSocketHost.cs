/*
 * Runs one Kestrel listener on a single address and port and sorts each request. Peers that the
 * allow check refuses get 403, WebSocket upgrades are accepted and handed to the client callback,
 * and other requests go to the plain handler or get 404. StartAsync runs once per instance and
 * records the port actually bound. StopAsync cancels a shared token, so every open socket callback
 * ends, then gives Kestrel five seconds to stop. Each callback receives that token linked to its
 * request's abort token.
 */
using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LORVOLIA.Core.Hub;

/// <summary>
/// A small Kestrel server on one address and port: WebSocket upgrades go to onClientAsync, other
/// requests to onPlainRequest (404 when absent); peers that isAllowed refuses get 403.
/// </summary>
public sealed class KestrelWebSocketHost : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly int _port;
    private readonly IPAddress _bindAddress;
    private readonly Func<WebSocket, HttpContext, CancellationToken, Task> _onClientAsync;
    private readonly Func<HttpContext, CancellationToken, Task>? _onPlainRequest;
    private readonly Func<IPAddress, bool> _isAllowed;
    /// <summary>
    /// Cancelled by StopAsync and linked into each request's token, so long-running client
    /// callbacks end when the host stops.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Null before start and after stop; it also serves as the started flag.
    /// </summary>
    private WebApplication? _app;

    public KestrelWebSocketHost(
        ILogger logger,
        int port,
        IPAddress bindAddress,
        Func<WebSocket, HttpContext, CancellationToken, Task> onClientAsync,
        Func<HttpContext, CancellationToken, Task>? onPlainRequest,
        Func<IPAddress, bool> isAllowed)
    {
        _logger = logger;
        _port = port;
        _bindAddress = bindAddress;
        _onClientAsync = onClientAsync;
        _onPlainRequest = onPlainRequest;
        _isAllowed = isAllowed;
    }

    /// <summary>The port actually bound (the requested one, or the one picked for port 0); 0 until started.</summary>
    public int Port { get; private set; }

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_app is not null)
            throw new InvalidOperationException("Host already started");
        // Passes empty args and uses the application's base directory as the content root, so the
        // process's command line is not read as host configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
        // Kestrel's own logging providers are removed; this class logs only through the injected
        // logger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(_bindAddress, _port));
        var app = builder.Build();
        app.UseWebSockets();
        // One terminal handler takes every path and method; there is no routing.
        app.Run(HandleAsync);
        try
        {
            await app.StartAsync(ct);
        }
        catch
        {
            // A failed start disposes the app and rethrows, leaving _app null so StartAsync can be
            // called again.
            await app.DisposeAsync();
            throw;
        }

        _app = app;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        Port = address is not null && Uri.TryCreate(address.Replace("[::]", "localhost"), UriKind.Absolute, out var uri) ? uri.Port : _port;
        _logger.LogDebug("WebSocket host listening on {Address}:{Port}", _bindAddress, Port);
    }

    private async Task HandleAsync(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        // A request without a remote address is refused in the same way as a disallowed peer.
        if (remote is null || !_isAllowed(remote))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Callbacks see cancellation when the host stops or the client drops, whichever comes
        // first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token, context.RequestAborted);
        if (context.WebSockets.IsWebSocketRequest)
        {
            // The socket is disposed when the callback returns, so the callback must finish using
            // it before it completes.
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await _onClientAsync(socket, context, linked.Token);
        }
        else if (_onPlainRequest is not null)
            await _onPlainRequest(context, linked.Token);
        else
            context.Response.StatusCode = StatusCodes.Status404NotFound;
    }

    public async Task StopAsync()
    {
        // Taking and clearing _app first makes a second StopAsync, including the one in
        // DisposeAsync, return at once.
        var app = _app;
        _app = null;
        if (app is null)
            return;
        // Open sockets end when their token is cancelled, so Kestrel does not wait out its timeout.
        _stopping.Cancel();
        // StopAsync waits at most five seconds for Kestrel to drain; the app is disposed in either
        // case.
        using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await app.StopAsync(grace.Token);
        }
        finally
        {
            await app.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        // Disposed only after StopAsync, so the Cancel call there never runs on a disposed source.
        _stopping.Dispose();
    }
}
