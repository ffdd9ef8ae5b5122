using System.ComponentModel;
using System.Diagnostics;

namespace Zensaren.Host;

/// What lets an application never be stopped by force. Windows releases the image the instant the
/// process leaves; the darwin kernel keeps a process that maps a destroyed file executable, and
/// kills it when it pages in. Starting and removing an application, or a check, leaves exactly
/// that, ten to twenty seconds after, in the middle of a script. Everything destroys and replaces
/// in place, so the error covered the innocent.
public static class ExitGuard
{
    /// What ends a killed engine the same way, and only when there is nothing left to be killed
    /// for: while the image is there, whatever is waited for is draining, a finish, a service or a
    /// check, and not one of those is entitled to say they failed.
    private const string Loop = "while kill -0 \"$1\" 2>/dev/null; do [ -e \"$2\" ] || { kill -9 \"$1\"; exit 0; }; sleep 1; done";

    /// <summary>
    /// Null until Arm runs, so ImageGone stays false and Watch does nothing.
    /// </summary>
    private static string? _image;

    /// The image the watcher asks about. The default, the program's own file, is what a launcher
    /// passes when its directory is where the update is put.
    public static void Arm(string? image = null) => _image = image ?? Environment.ProcessPath;

    /// Whether the image the watcher asks about has been deleted.
    public static bool ImageGone()
    {
        var path = _image;
        return path != null && !File.Exists(path);
    }

    /// Outside Windows only: starts the watcher, which outlives this process by design.
    public static void Watch()
    {
        // Without /bin/sh or an armed image there is nothing to watch with; Windows needs no
        // watcher.
        if (OperatingSystem.IsWindows() || _image == null || !File.Exists("/bin/sh")) return;
        try
        {
            // The name after the script becomes $0, so the loop sees the process id as $1 and
            // the image as $2.
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardInput = false };
            // The loop polls once a second while this process lives and kills it with SIGKILL once
            // the image file is gone.
            foreach (var arg in new[] { "-c", Loop, "zensaren-guard", Environment.ProcessId.ToString(), _image })
                psi.ArgumentList.Add(arg);
            // Only the handle is disposed; the shell keeps running, and a failed start is
            // swallowed so the engine still runs.
            Process.Start(psi)?.Dispose();
        }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
    }
}
