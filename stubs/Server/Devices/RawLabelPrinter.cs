// Stand-in for a network label printer (raw TCP, device id tcp://127.0.0.1:9100): every connection
// is one job, whose bytes are stored as one file in the jobs folder (.zpl, .tspl or .prn by its
// first command). Options: --printer-port (default 9100, 0 = any free port) and --jobs-dir
// (default: printer-jobs under the temp folder).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BelreLia.StandIn.Server.Devices;

public sealed class RawLabelPrinter(IConfiguration configuration) : IHostedService
{
    public const int DefaultPort = 9100;

    /// <summary>A connection that sends nothing for this long is closed and what came is stored.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    private readonly CancellationTokenSource _stopping = new();
    private TcpListener? _listener;
    private Task _accepting = Task.CompletedTask;
    private int _sequence;

    public string JobsDirectory { get; } = configuration["jobs-dir"] is { Length: > 0 } dir
        ? Path.GetFullPath(dir)
        : Path.Combine(Path.GetTempPath(), "printer-jobs");

    /// <summary>The port listened on once started (null: not listening).</summary>
    public int? Port { get; private set; }

    /// <summary>The device id the app's network transport takes.</summary>
    public string? DeviceId => Port is { } port ? $"tcp://127.0.0.1:{port}" : null;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var port = configuration.GetValue("printer-port", DefaultPort);
        Directory.CreateDirectory(JobsDirectory);
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }
        catch (SocketException ex)
        {
            _listener = null;
            Console.WriteLine($"Raw label printer stand-in: can't listen on 127.0.0.1:{port} ({ex.Message}); not started.");
            return Task.CompletedTask;
        }

        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Console.WriteLine($"Raw label printer on {DeviceId}; each job is stored in {JobsDirectory}");
        _accepting = AcceptAsync(_listener, _stopping.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _stopping.CancelAsync();
        _listener?.Stop();
        await _accepting;
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stopping)
    {
        var connections = new List<Task>();
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(stopping);
                connections.Add(ReceiveAsync(client, stopping));
                connections.RemoveAll(t => t.IsCompleted);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }
        }

        await Task.WhenAll(connections);
    }

    /// <summary>Reads until the sender closes (or goes idle) and stores what came as one job.</summary>
    private async Task ReceiveAsync(TcpClient client, CancellationToken stopping)
    {
        using (client)
        {
            var job = new MemoryStream();
            try
            {
                var stream = client.GetStream();
                var buffer = new byte[16 * 1024];
                while (true)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                    idle.CancelAfter(IdleTimeout);
                    int read = await stream.ReadAsync(buffer, idle.Token);
                    if (read == 0)
                    {
                        break;
                    }

                    job.Write(buffer, 0, read);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException)
            {
                // Idle, reset or stopping: what came so far is the job.
            }

            if (job.Length > 0)
            {
                Store(job.ToArray());
            }
        }
    }

    private void Store(byte[] job)
    {
        var start = Encoding.ASCII.GetString(job, 0, Math.Min(job.Length, 64)).TrimStart();
        var extension = start.StartsWith("^XA", StringComparison.Ordinal) || start.StartsWith("~", StringComparison.Ordinal) ? ".zpl"
            : start.StartsWith("SIZE", StringComparison.OrdinalIgnoreCase) || start.StartsWith("CLS", StringComparison.OrdinalIgnoreCase) ? ".tspl"
            : ".prn";
        var name = $"job-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _sequence):0000}{extension}";

        // Written beside it first, so a reader never sees half a job.
        var path = Path.Combine(JobsDirectory, name);
        File.WriteAllBytes(path + ".part", job);
        File.Move(path + ".part", path);
        Console.WriteLine($"Raw label printer: stored {job.Length} bytes as {path}");
    }
}
