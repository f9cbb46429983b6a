/*
 * Runs the built service as a separate dotnet process, and checks the update check against a local
 * HTTP listener. The first test writes a configuration on free ports and points discovery at free
 * UDP ports through environment variables. It then expects HTTP answers, a WebSocket welcome, a
 * discovery reply and a zero exit on SIGTERM, and it gathers the process output for failure
 * messages. The second test writes a runtime file beside the test assembly to aim VersionChecker
 * at the listener. It serves one canned reply and checks which messages survive filtering.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol.Discovery;

namespace LORVOLIA.Tests.Service;

/// <summary>The service as its start command runs it, and its update check.</summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// Holds this test's configuration file and is removed on dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lorvolia-service-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Binds port 0 on loopback so the OS picks an unused port, then returns it as the socket is
    /// disposed. Stream sockets use TCP and datagram sockets use UDP.
    /// </summary>
    private static int FreePort(SocketType type = SocketType.Stream)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Sends a POSIX signal to a process and returns 0 on success.
    /// </summary>
    [DllImport("libc", SetLastError = true)] private static extern int kill(int pid, int signal);

    [Fact]
    public async Task Service_starts_from_a_config_answers_http_websocket_and_discovery_then_stops_on_sigterm()
    {
        var config = new LorvoLiaConfiguration();
        config.Hub.ManagementPort = FreePort();
        config.Hub.AutoStartWebPageMonitor = false;
        config.CheckForUpdates = false;
        config.Groups.Add(new GroupConfiguration { Id = "g1", Name = "Group", ControlPort = FreePort() });
        var configPath = Path.Combine(_root, "LORVOLIA.json");
        File.WriteAllText(configPath, JsonSerializer.Serialize(config));
        // Kept so the test can send its discovery request to this port later.
        var requestPort = FreePort(SocketType.Dgram);

        var service = Path.Combine(AppContext.BaseDirectory, "LORVOLIA.dll");
        // Runs LORVOLIA.dll with the configuration path as its only argument. Output is redirected
        // for the failure messages.
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { service, configPath }, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["LORVOLIA_DISCOVERY_REQUEST_PORT"] = requestPort.ToString();
        start.Environment["LORVOLIA_DISCOVERY_PORT"] = FreePort(SocketType.Dgram).ToString();
        using var process = Process.Start(start)!;
        var output = new StringBuilder();
        // The two handlers can fire on different threads, so both append under a lock on the
        // shared builder.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{config.Hub.ManagementPort}/") };
            string? version = null;
            // Retries every 200 ms for up to 30 seconds. Connection failures while the service is
            // still starting are swallowed.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); version is null && DateTime.UtcNow < deadline; await Task.Delay(200))
            {
                try { version = await http.GetStringAsync("api/version"); }
                catch (HttpRequestException) { }
            }
            Assert.True(version is not null, "no /api/version: " + output);
            Assert.Contains("\"version\"", version);
            Assert.Contains("<title>", await http.GetStringAsync("/"));

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{config.Hub.ManagementPort}/"), CancellationToken.None);
            // Raw JSON, so this hello does not depend on the test's message classes.
            var hello = """{"type":"hello","protocolVersion":"1.0.0","client":"tests","clientVersion":"1.0"}""";
            await ws.SendAsync(Encoding.UTF8.GetBytes(hello), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[65536];
            // A single receive must hold the whole welcome, and only the received.Count bytes are
            // parsed.
            var received = await ws.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            using (var welcome = JsonDocument.Parse(buffer.AsMemory(0, received.Count)))
                Assert.Equal("welcome", welcome.RootElement.GetProperty("type").GetString());

            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The reply must carry the configured management port and the single group g1.
            await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new DiscoveryRequest()), new IPEndPoint(IPAddress.Loopback, requestPort));
            var answer = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var beacon = JsonSerializer.Deserialize<DiscoveryBeacon>(answer.Buffer)!;
            Assert.Equal(config.Hub.ManagementPort, beacon.ManagementPort);
            Assert.Equal("g1", Assert.Single(beacon.Groups).Id);

            // Signal 15 is SIGTERM, which the service has to handle by shutting down on its own.
            Assert.Equal(0, kill(process.Id, 15));
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // A zero exit code after SIGTERM shows the shutdown finished cleanly.
            Assert.True(process.ExitCode == 0, "exit code " + process.ExitCode + ": " + output);
        }
        finally
        {
            // Reached when an assertion failed first, so no service process outlives the test.
            if (!process.HasExited) process.Kill();
        }
    }

    [Fact]
    public async Task Update_check_flags_a_newer_version_and_keeps_only_messages_in_force()
    {
        using var server = new HttpListener();
        var port = FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // VersionChecker reads updateCheckUrl from this file beside the assembly. The finally
        // block deletes it so later runs do not reuse it.
        var runtimeFile = Path.Combine(AppContext.BaseDirectory, "lorvolia.runtime.json");
        File.WriteAllText(runtimeFile, $$"""{"updateCheckUrl":"http://127.0.0.1:{{port}}/check"}""");
        try
        {
            // Serves exactly one request and checks that the query carries version=1.0.0, the
            // version given to VersionChecker.
            var serving = Task.Run(async () =>
            {
                var context = await server.GetContextAsync();
                Assert.Contains("version=1.0.0", context.Request.Url!.Query);
                var now = DateTime.UtcNow;
                // The three messages are one in force now, one that ended yesterday, and one
                // limited to versions 2.0 through 3.0, which excludes 1.0.0.
                var body = JsonSerializer.Serialize(new
                {
                    serverVersion = "9.9.9",
                    messages = new object[]
                    {
                        new { id = "now", title = "t", dateFrom = now.AddDays(-1), dateTo = now.AddDays(1) },
                        new { id = "expired", title = "t", dateFrom = now.AddDays(-9), dateTo = now.AddDays(-1) },
                        new { id = "other-versions", title = "t", minVersion = "2.0", maxVersion = "3.0" },
                    },
                });
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            });

            var checker = new VersionChecker(new LorvoLiaConfiguration(), "1.0.0");
            await checker.CheckAndNotifyAsync();
            // Awaiting the serving task surfaces any assertion that failed inside it.
            await serving.WaitAsync(TimeSpan.FromSeconds(10));

            // 9.9.9 is newer than 1.0.0, so an update is flagged. Only "now" passes both the date
            // and the version filters.
            Assert.True(checker.State.UpdateAvailable);
            Assert.Equal("9.9.9", checker.State.LatestVersion);
            Assert.Equal("now", Assert.Single(checker.SystemMessages).Id);
        }
        finally
        {
            File.Delete(runtimeFile);
        }
    }
}
