using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts the update-service stand-in (stubs/update-service.sh) once over a temporary folder and
/// stops it after the tests.
/// </summary>
public sealed class UpdateServiceFixture : IDisposable
{
    public const int Port = 8444;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-service-" + Guid.NewGuid().ToString("N"));
    private readonly Process service;

    public UpdateServiceFixture()
    {
        Directory.CreateDirectory(Root);
        // Climbs five levels from the test output folder to reach the repository's stubs folder.
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/update-service.sh"));
        service = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\" {2}", script, Root, Port)) { UseShellExecute = false });
        // Tries up to 100 times, 100 ms apart (about 10 s), and stops early if the script has
        // already exited.
        for (int attempt = 0; attempt < 100 && !service.HasExited; attempt++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port)) return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The update-service stand-in did not start.");
    }

    public void Dispose()
    {
        // The script is killed only if it is still running. WaitForExit ensures it has ended
        // before its folder is deleted.
        if (!service.HasExited) service.Kill();
        service.WaitForExit();
        Directory.Delete(Root, true);
    }
}
