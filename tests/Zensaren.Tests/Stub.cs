/*
 * Runs a Python script from a stubs folder as a child process and learns its port from the first
 * line the script prints; Dispose kills the process.
 */
using System.Diagnostics;

namespace Zensaren.Tests;

/// One of the stand-ins in stubs/, started on a loopback port of its own for a test.
public sealed class Stub : IDisposable
{
    private readonly Process _p;
    public int Port { get; }

    public Stub(string script, params string[] args)
    {
        // Walks up from the test output folder until it finds a stubs folder that holds the
        // script.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", script))) dir = dir.Parent!;
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("ZENSAREN_PYTHON") ?? "python3") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(dir.FullName, "stubs", script) }.Concat(args)) info.ArgumentList.Add(a);
        _p = Process.Start(info)!;
        // Blocks until the script prints its first line; the port is the line's second
        // space-separated word, so "x 8123" gives 8123.
        var ready = _p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        Port = int.Parse(ready.Split(' ')[1]);
    }

    public void Dispose() { _p.Kill(); _p.Dispose(); }
}
