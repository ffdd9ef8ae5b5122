using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Host;

/// <summary>
/// Runs a zensarenBIM script under the kernel of this host. The kernel is its
/// own process, a Python spoken to in JSON Lines, and this sits between it
/// and the front end: it chooses the Python, starts the kernel against the
/// package, sends a run across and forwards what the kernel reports, and
/// ends the process.
///
/// It also keeps the user's scripts folder, the hashes of the scripts the
/// user trusts, and the questions a running script asks the front end.
/// </summary>
public sealed class ScriptHost : IDisposable
{
    /// <param name="enabled">This edition's feature: without scripting,
    /// asking about Python is allowed and every other call says scripts are
    /// not part of the edition.</param>
    /// <param name="userDir">The user's directory: it holds the scripts
    /// folder and the trust file, and the kernel gets it as
    /// $ZENSAREN_USER_DIR; or null: no scripts folder and no trust.</param>
    /// <param name="output">Takes each message for the front end.</param>
    /// <remarks>
    /// The process starts on the first run, not here.
    /// </remarks>
    public ScriptHost(bool enabled, string? userDir,
        Func<JsonObject, Task> output)
    {
        _enabled = enabled;
        _userDir = userDir;
        _output = output;
        PackageDir = FindPackage();
    }

    private bool _enabled;
    private string? _userDir;
    private Func<JsonObject, Task> _output;

    public const string NotInEdition = "Python scripts are not part of this edition.";
    public const string Running = "A script is running: stop it first.";
    public const string NotKernel = "That is not the Script panel's Python: the connection stays its own.";
    /// <summary>
    /// With "-c code arg", sys.argv[0] is "-c" and sys.argv[1] is the first argument after the
    /// code. Start passes PackageDir there, and putting it first on sys.path means lapinbim.kernel
    /// is imported from that directory.
    /// </summary>
    private const string Bootstrap = "import sys; sys.path.insert(0, sys.argv[1]); from lapinbim.kernel import main; main()";
    public const int HeadLength = 4096;
    public const int MaxToolValues = 64;
    public const int MaxToolValuesBytes = 65536;
    public const int MaxFields = 64;

    /// <summary>The port of the host's own endpoint, given to the kernel as
    /// ZENSAREN_PORT. 0 is no port.</summary>
    public int Port
    {
        get;
        set;
    }

    public bool Enabled => _enabled;

    /// <summary>Is the SHA-256 the caller passes trusted?</summary>
    public bool IsTrusted(string sha256) => Trusted().Contains(sha256);

    /// <summary>The directory lapinbim.kernel is imported from, or null.</summary>
    public string? PackageDir
    {
        get;
        set;
    }

    private readonly SemaphoreSlim _lock = new(1, 1);

    private Process? _proc;
    private PythonFound? _python;
    /// <summary>What the preference was when <c>_python</c> was chosen: a
    /// changed preference re-chooses at once.</summary>
    private string? _pythonFor;
    private string? _why;

    /// <summary>The oldest Python the kernel runs under.</summary>
    public static readonly Version Minimum = new(3, 11);

    /// <summary>The Python a script runs under: the command that starts it,
    /// its version and the executable it reports.</summary>
    public sealed record PythonFound(string Command, string[] Args, Version Version, string Executable);

    private sealed record Question(object Owner, bool Kernel,
        TaskCompletionSource<JsonObject> Answer);

    private int _nextRun;
    private int? _running;
    private bool _stopping;
    private volatile string? _killedWhy;
    public int? RunningId => _running;
    /// <summary>The ids the front end last handed over with
    /// <c>script.selected</c> (up to 100000).</summary>
    public IReadOnlyList<string> Selection => _selection;

    /// <summary>Draws the token the running kernel's own calls must carry,
    /// and a new key with it.</summary>
    public string? NewKernelToken()
    {
        // A new object for each kernel. Anything holding the previous KernelKey no longer matches
        // the one that is running.
        KernelKey = new();
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _token = token;
        return token;
    }

    /// <summary>Does the token match the running kernel's? Compared in
    /// constant time; false when no kernel is up.</summary>
    public bool IsKernel(string? token)
    {
        // _token is read once. Ended may set it to null on another thread between the checks.
        var k = _token;
        // A drawn token is always 64 hex characters (32 bytes). A token of another length is
        // refused before the constant-time comparison.
        return k != null && !string.IsNullOrEmpty(token)
            && k.Length == token.Length
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(k), Encoding.ASCII.GetBytes(token));
    }

    private volatile string? _token;
    public object KernelKey { get; private set; } = new();
    private string[] _selection = [];

    private readonly ConcurrentDictionary<string, Question> _asks = new();

    /// <summary>The directory holding lapinbim/kernel.py: the one beside the
    /// modules directory named, or found walking up from the executable.
    /// Null when there is none, which is when scripting says so instead of
    /// failing to start a kernel.</summary>
    public static string? FindPackage(string? modulesDir = null)
    {
        bool Has(string dir) => File.Exists(Path.Combine(dir, "lapinbim", "kernel.py"));

        if (modulesDir is not null)
        {
            // TrimEnd makes "/app/modules/" behave like "/app/modules". The parent is then "/app"
            // and the package is looked for in "/app/python", not "/app/modules/python".
            var dir = Path.GetDirectoryName(
                Path.GetFullPath(modulesDir).TrimEnd(Path.DirectorySeparatorChar));
            if (dir is not null && Has(Path.Combine(dir, "python")))
                return Path.Combine(dir, "python");
        }
        // This walks up from the executable's directory to the root. The nearest "python"
        // directory holding lapinbim/kernel.py wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
        {
            var python = Path.Combine(d.FullName, "python");
            if (Has(python))
                return python;
        }
        return null;
    }

    /// <summary>Finds a python the kernel can be started with, or says why
    /// there is none — the first candidate that starts and is new enough.
    /// ZENSAREN_PYTHON names one; then what the operating system normally offers:
    /// the launcher and python3/python on every system, and on Windows the
    /// versions python.org's installer puts in %LocalAppData% (it does not add
    /// them to PATH).</summary>
    public static (PythonFound? Python, string? Why) FindPython(string? preferred)
    {
        // A Python chosen in Preferences that does not stand is said about,
        // not replaced by another.
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            var given = Probe(preferred.Trim(), []);
            if (given is null)
                return (null, $"The Python chosen in Preferences ({preferred.Trim()}) does not start.");
            return given.Version < Minimum
                ? (null, $"The Python chosen in Preferences is {given.Version}; Zensaren needs Python {Minimum} or newer.")
                : (given, null);
        }
        var command = Environment.GetEnvironmentVariable("ZENSAREN_PYTHON");
        var candidates = new List<(string Command, string[] Args)>();
        if (command is { Length: > 0 }) candidates.Add((command, []));
        if (OperatingSystem.IsWindows())
        {
            candidates.Add(("py", ["-3"]));
            candidates.Add(("python", []));
            candidates.Add(("python3", []));
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The newest versions come first, so the first that starts is taken.
            foreach (var minor in new[] { "314", "313", "312", "311" })
                candidates.Add((Path.Combine(local, "Programs", "Python", "Python" + minor, "python.exe"), []));
        }
        else
        {
            candidates.Add(("python3", []));
            candidates.Add(("python", []));
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var path in new[]
            {
                "/opt/homebrew/bin/python3",
                "/usr/local/bin/python3",
                "/Library/Frameworks/Python.framework/Versions/Current/bin/python3",
                Path.Combine(home, ".pyenv/shims/python3"),
                Path.Combine(home, ".local/bin/python3"),
                "/usr/bin/python3",
            }) candidates.Add((path, []));
        }
        PythonFound? old = null;
        foreach (var (cmd, args) in candidates)
        {
            // A named path that is not there is skipped without being
            // started. A bare command searches PATH when started, which is
            // the resolution Process itself does.
            if (Path.IsPathRooted(cmd) && !File.Exists(cmd)) continue;
            var found = Probe(cmd, args);
            if (found is null) continue;
            if (found.Version >= Minimum) return (found, null);
            // Only the first candidate that starts but is too old is kept, for the message when
            // nothing new enough is found.
            old ??= found;
        }
        return (null, old is null
            ? $"Python was not found on this computer. Install Python {Minimum} or newer from python.org, or choose it in Preferences → Developer extras."
            : $"Python {old.Version} was found ({old.Executable}); Zensaren needs Python {Minimum} or newer: install it from python.org, or choose it in Preferences → Developer extras.");
    }

    /// <summary>One candidate: started, its version read and the one the system
    /// knows it by (sys.executable), or null when there is no such command or
    /// it does not act as a Python.</summary>
    private static PythonFound? Probe(string cmd, string[] args)
    {
        try
        {
            var p = new ProcessStartInfo(cmd)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var a in args) p.ArgumentList.Add(a);
            // -I: as the kernel will be started.
            foreach (var a in new[] { "-I", "-c", "import sys; print('%d.%d.%d' % sys.version_info[:3]); print(sys.executable)" })
                p.ArgumentList.Add(a);
            using var proc = Process.Start(p);
            if (proc is null) return null;
            // Reading starts before the wait. A Python that writes more than the pipe holds would
            // otherwise block on the write and never exit within the 5000 ms.
            var reading = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(5000)) { try { proc.Kill(true); } catch (InvalidOperationException) { } return null; }
            // RemoveEmptyEntries and TrimEntries drop the "\r" of Windows line ends. For example,
            // "3.12.4\r\nC:\\Py\\python.exe\r\n" gives ["3.12.4", "C:\\Py\\python.exe"].
            var lines = reading.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Minimum has no build part (-1), so a reported 3.11.0 compares above 3.11 and counts
            // as new enough. When the executable line is absent, the command stands in for it.
            return proc.ExitCode == 0 && lines.Length >= 1 && Version.TryParse(lines[0], out var v)
                ? new PythonFound(cmd, args, v, lines.Length > 1 ? lines[1] : cmd)
                : null;
        }
        // any exception thrown when starting the probe
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Handles one script.* call.</summary>
    public async Task<JsonNode?> Handle(string method, JsonObject p)
    {
        // A refused file access is reported as the call's error, not as a
        // crash.
        try { return await Call(method, p); }
        catch (UnauthorizedAccessException e)
        { throw new CommandException(e.Message); }
    }

    // status does not need scripting's feature: a front end must be able to
    // ask whether there are scripts at all, on any edition.
    private async Task<JsonNode?> Call(string method, JsonObject p)
    {
        if (method == "script.status")
        {
            var preferred = (string?)p["python"] ;
            // Only a JSON true refreshes. A string "true" does not.
            return await Status(preferred, (p["refresh"] as JsonValue)?.TryGetValue<bool>(out var refresh) == true && refresh);
        }
        if (!_enabled) throw new CommandException(NotInEdition);
        switch (method)
        {
            case "script.run": return await Run(p);
            case "script.stop": return await Stop();
            case "script.restart":
                // Ends the process, so the next run starts a new kernel that
                // imports the package anew. Nothing the script did is kept.
                await Kill(null);
                return await Status((string?)p["python"], true);
            case "script.files": return Files();
            case "script.load":
            {
                var path = PathOf(p);
                if (!File.Exists(path)) throw new CommandException($"There is no script „{Path.GetFileName(path)}” in your scripts.");
                return new JsonObject
                {
                    ["name"] = Path.GetFileName(path),
                    ["code"] = await File.ReadAllTextAsync(path),
                    ["modified"] = File.GetLastWriteTimeUtc(path).ToString("O"),
                };
            }
            case "script.save":
            {
                var path = PathOf(p);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Written as UTF-8 without a byte-order mark. A missing code saves an empty file.
                await File.WriteAllTextAsync(path, (string?)p["code"] ?? "", new UTF8Encoding(false));
                return new JsonObject { ["name"] = Path.GetFileName(path), ["modified"] = File.GetLastWriteTimeUtc(path).ToString("O") };
            }
            case "script.delete":
            {
                var path = PathOf(p);
                // A script that is already gone still reports deleted.
                if (File.Exists(path)) File.Delete(path);
                return new JsonObject { ["deleted"] = Path.GetFileName(path) };
            }
            case "script.reveal":
                return Reveal(PathOf(p), (string?)p["editor"]);
            case "script.selected":
                // Entries that are not strings are dropped and at most 100000 are kept. A missing
                // ids array clears the selection.
                _selection = [.. (p["ids"] as JsonArray ?? new JsonArray())
                    .Select(n => n is JsonValue v && v.TryGetValue<string>(out var i) ? i : null).OfType<string>().Take(100000)];
                return new JsonObject { ["count"] = _selection.Length };
            case "script.selection":
                return new JsonObject { ["ids"] = new JsonArray(_selection.Select(i => (JsonNode)i).ToArray()) };
            case "script.trusted":
                return new JsonObject { ["trusted"] = Trusted().Contains(Sha(p)) };
            case "script.trust":
            {
                var sha = Sha(p);
                var set = Trusted();
                // The file is written only when the set changed.
                if (set.Add(sha)) await WriteTrusted(set);
                return new JsonObject { ["trusted"] = true };
            }
            case "script.untrust":
            {
                var sha = Sha(p);
                var set = Trusted();
                if (set.Remove(sha)) await WriteTrusted(set);
                return new JsonObject { ["trusted"] = false };
            }
            case "script.answer": return Answer(p);
            default: throw new CommandException($"Unknown call „{method}”.");
        }
    }

    private async Task<JsonObject> Status(string? preferred, bool refresh)
    {
        await _lock.WaitAsync();
        try
        {
            // Cached until a refresh — FindPython starts processes, and this
            // status is read on every start of the front end and before every
            // script run. A refresh — and a changed preference — look again.
            if (_enabled && (refresh || _pythonFor != (preferred ?? "") || (_python is null && _why is null)))
                Choose(preferred);
            return new JsonObject
            {
                ["enabled"] = _enabled,
                ["ok"] = _enabled && _python is not null && PackageDir is not null,
                ["python"] = _python?.Executable,
                ["version"] = _python?.Version.ToString(),
                ["message"] = !_enabled ? NotInEdition
                    : PackageDir is null ? "The lapinbim package is missing from this installation."
                      : _why,
                ["alive"] = _proc is { HasExited: false },
                ["running"] = _running is not null,
                ["scripts"] = ScriptsDir,
            };
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Choose(string? preferred)
    {
        (_python, _why) = FindPython(preferred);
        // A null preference is stored as "", so null and "" count as the same preference.
        _pythonFor = preferred ?? "";
    }

    private async Task<JsonObject> Run(JsonObject p)
    {
        var code = (string?)p["code"] ?? throw new CommandException("The script's code is missing.");
        var name = ((string?)p["name"])?.Trim();
        name = name is { Length: > 0 } ? name : "Script";
        var console = (p["console"] as JsonValue)?.TryGetValue<bool>(out var c) == true && c;
        var tool = console ? null : ToolOf(p["tool"] as JsonObject);
        var givenSource = ((string?)p["source"])?.Trim();
        var source = givenSource is { Length: > 0 and <= 300 } ? givenSource : null;

        await _lock.WaitAsync();
        int id;
        try
        {
            if (_running is not null) throw new CommandException(Running);
            // One process serves run after run. A new one is started only when there is none or it
            // has exited.
            if (_proc is null || _proc.HasExited)
            {
                var preferred = (string?)p["python"];
                // A chosen Python is reused for each new process unless the preference changed.
                // Only Status with refresh looks again for the same preference.
                if (_python is null || _pythonFor != (preferred ?? "")) Choose(preferred);
                Start();
            }
            // Ids start at 1 and never repeat within this host.
            id = ++_nextRun;
            _running = id;
            _stopping = false;
            // The run is sent while still holding the lock, after _running is set. A Stop waiting
            // on the lock therefore always finds this id and interrupts this run.
            await Send(new JsonObject
            {
                ["op"] = "run", ["id"] = id, ["code"] = code, ["name"] = name,
                ["console"] = console, ["tool"] = tool?.DeepClone(), ["source"] = source,
            });
        }
        finally
        {
            _lock.Release();
        }
        await _output(new JsonObject
            { ["type"] = "start", ["id"] = id, ["name"] = name, ["console"] = console, ["tool"] = tool, ["source"] = source });
        return new JsonObject { ["run"] = id, ["version"] = _python?.Version.ToString() };
    }

    private async Task<JsonObject> Stop()
    {
        int id;
        await _lock.WaitAsync();
        try
        {
            if (_running is not { } cur) return new JsonObject { ["stopping"] = false };
            id = cur;
            _stopping = true;
            // Questions are cancelled before the interrupt is sent. A script waiting on an answer
            // then gets "stopped" back and can reach the next Python statement where the interrupt
            // lands.
            CancelKernelAsks();
            await Send(new JsonObject { ["op"] = "interrupt" });
        }
        finally
        {
            _lock.Release();
        }
        // The interrupt waits for the next Python statement: a script asleep
        // in a C call (time.sleep) may not reach one. After the grace the
        // process is ended — that is what "stop" means — and Ended reports
        // the run as interrupted.
        _ = Task.Run(async () =>
        {
            await Task.Delay(KillAfter);
            // Run ids only grow, so this holds only while the same run is still running. A run
            // that ended, or a later run, is never ended by an old stop's timer.
            if (_running == id) await Kill(
                $"The script did not stop within {KillAfter.TotalSeconds:0} s: its Python process was ended, and nothing it did is kept.");
        });
        return new JsonObject { ["stopping"] = true };
    }

    /// <summary>How long a stopped script has to return to Python before the
    /// process is ended.</summary>
    public static TimeSpan KillAfter { get; set; } = TimeSpan.FromSeconds(2);

    private void Start()
    {
        if (_python is null) throw new CommandException(_why ?? "Python was not found.");
        if (PackageDir is null) throw new CommandException("The lapinbim package is missing from this installation.");
        var info = new ProcessStartInfo(_python.Command)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            // UTF-8 both ways.
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in _python.Args) info.ArgumentList.Add(a);
        // -I runs Python isolated, so PYTHON* variables and the user's site-packages are ignored
        // and the working directory is not put on sys.path. That is why Bootstrap inserts the
        // package directory itself. -B writes no .pyc files into the package. -u unbuffers stdout,
        // so each JSON line reaches Pump as soon as it is printed.
        foreach (var a in new[] { "-I", "-B", "-u", "-c", Bootstrap, PackageDir })
            info.ArgumentList.Add(a);
        // The child's environment starts as a copy of this process's. An inherited ZENSAREN_PORT
        // is removed so that a port of 0 reaches the kernel as no port.
        if (Port > 0)
            info.Environment["ZENSAREN_PORT"] = Port.ToString(CultureInfo.InvariantCulture);
        else
            info.Environment.Remove("ZENSAREN_PORT");
        // The token the kernel's own calls carry (IsKernel): drawn anew for
        // each kernel started.
        info.Environment["ZENSAREN_SCRIPT_KERNEL"] = "1";
        // The token is drawn anew for each process started, and Ended clears it, so an earlier
        // kernel's token never matches.
        info.Environment["ZENSAREN_SCRIPT_TOKEN"] = NewKernelToken();
        if (_userDir is not null) info.Environment["ZENSAREN_USER_DIR"] = _userDir;
        var scripts = ScriptsDir;
        if (scripts is not null)
        {
            Directory.CreateDirectory(scripts);
            info.WorkingDirectory = scripts;
        }

        var proc = Process.Start(info) ?? throw new CommandException($"Python ({_python.Executable}) did not start.");
        _proc = proc;
        _ = Task.Run(() => Pump(proc, proc.StandardOutput, false));
        _ = Task.Run(() => Pump(proc, proc.StandardError, true));
    }

    private async Task Send(JsonObject msg)
    {
        var proc = _proc;
        if (proc is null || proc.HasExited) throw new CommandException("The Python process is not running.");
        try
        {
            await proc.StandardInput.WriteLineAsync(msg.ToJsonString());
            await proc.StandardInput.FlushAsync();
        }
        catch (IOException)
        {
            throw new CommandException("The Python process is not running.");
        }
    }

    private async Task Pump(Process proc, StreamReader reader, bool err)
    {
        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync();
                if (line is null) break;
                JsonObject? m = null;
                if (!err && line.StartsWith('{'))
                    try { m = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { /* a stray print */ }
                // ReadLine drops the line end, and this puts it back for the front end's text.
                m ??= new JsonObject { ["type"] = "err", ["text"] = line + "\n" };

                // A done ends the run running; a straggler from a run
                // already ended is not reported.
                if ((string?)m["type"] == "done" && m["id"] is JsonValue jv
                    && jv.TryGetValue<int>(out var got))
                {
                    // A done whose id is not the running run is dropped. This covers a run that
                    // Ended already reported as failed.
                    if (_running != got) continue;
                    // _stopping is true only after Stop, so a run that finishes after the
                    // interrupt is reported as interrupted.
                    if (_stopping) m["interrupted"] = true;
                    _running = null;
                }
                await _output(m);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        // Only the stdout pump reports the end. The stderr pump returns here, so Ended is not
        // entered a second time from stderr's close.
        if (err) return;
        try { await proc.WaitForExitAsync(); } catch (InvalidOperationException) { }
        await Ended(proc, null);
    }

    private async Task Ended(Process proc, string? why)
    {
        int? cur;
        // Ended can be reached twice for one process, from the stdout pump after exit and from
        // Kill. Under this lock the first call clears _proc and reports; the second finds _proc no
        // longer equal to proc and returns, so a run's done and the exit are reported once.
        lock (this)
        {
            if (_proc != proc) return; // the replaced process, or a duplicate
            _proc = null;
            // The kernel's token dies with it.
            _token = null;
            cur = _running;
            _running = null;
            // An end by Kill reports the reason Kill was given.
            why ??= _killedWhy;
            _killedWhy = null;
        }
        CancelKernelAsks();
        if (cur is { } id)
            await _output(new JsonObject
            {
                ["type"] = "done", ["id"] = id, ["ok"] = false,
                ["interrupted"] = _stopping,
                ["killed"] = why is not null,
                ["error"] = why ?? $"The Python process ended (exit code {(proc.HasExited ? proc.ExitCode : -1)}); nothing the script did is kept.",
            });
        await _output(new JsonObject { ["type"] = "exit", ["code"] = proc.HasExited ? proc.ExitCode : -1 });
    }

    /// <summary>Ends the kernel process: a restart, or a stop that did not
    /// take. Safe when there is none.</summary>
    private async Task Kill(string? why)
    {
        var proc = _proc;
        if (proc is null) return;
        why ??= "Python was restarted; nothing the script did is kept.";
        // This is set before the process is killed so that the pump, which may see the exit first,
        // reports this reason and not a bare exit code.
        _killedWhy = why;
        try { if (!proc.HasExited) proc.Kill(true); } catch (InvalidOperationException) { }
        // The wait is capped at 5 seconds. Ended runs even when the process has not exited, and
        // the exit code is then reported as -1.
        try { await proc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (TimeoutException) { }
        catch (InvalidOperationException) { }
        await Ended(proc, why);
    }

    public void Dispose()
    {
        // The whole process tree is ended, including whatever the script started.
        try { if (_proc is { HasExited: false } p) p.Kill(true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Where the hashes of the trusted scripts are kept, in the
    /// user's directory. Null for a host without one.</summary>
    public string? TrustFile => _userDir is null ? null : Path.Combine(_userDir, "scripting-trust.json");

    private static string Sha(JsonObject p)
    {
        // Trimmed and lower-cased, so upper-case hex is accepted and compared like the stored
        // lower-case form.
        var h = ((string?)p["sha256"])?.Trim().ToLowerInvariant();
        if (h is null || !Hex64.IsMatch(h)) throw new CommandException("A script's SHA-256 is 64 hexadecimal digits.");
        return h;
    }

    /// <summary>The digest a script is trusted by.</summary>
    public static string HashOf(string code) => Hashes.Script(code);

    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex Identifier = new("^[A-Za-z_][A-Za-z0-9_]{0,99}$", RegexOptions.CultureInvariant);
    /// <summary>The kinds of field a question may have.</summary>
    public static readonly HashSet<string> FieldKinds = ["number", "text", "choice", "bool", "element", "storey", "type"];
    /// <summary>A script's file name: no path, not hidden, ending .py.</summary>
    private static readonly Regex Name = new("^[^/\\\\:*?\"<>|\\x00-\\x1f.][^/\\\\:*?\"<>|\\x00-\\x1f]{0,118}\\.py$", RegexOptions.CultureInvariant);

    private HashSet<string> Trusted()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var file = TrustFile;
        if (file is null || !File.Exists(file)) return set;
        try
        {
            // Entries that are not 64 lower-case hex digits are skipped, not refused.
            if (JsonNode.Parse(File.ReadAllText(file))?["trusted"] is JsonArray a)
                foreach (var n in a)
                    if (n is JsonValue v && v.TryGetValue<string>(out var h) && Hex64.IsMatch(h))
                        set.Add(h);
        }
        catch (JsonException) { /* a damaged file trusts nothing */ }
        return set;
    }

    private Task WriteTrusted(HashSet<string> set)
    {
        var file = TrustFile ?? throw new CommandException("Trust is kept by the desktop app.");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Sorting ordinally keeps the file the same for the same set.
        var json = new JsonObject { ["trusted"] = new JsonArray([.. set.Order(StringComparer.Ordinal).Select(s => (JsonNode)s)]) };
        AtomicFile.WriteText(file, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return Task.CompletedTask;
    }

    /// <summary>The start of a script for the list: up to
    /// <see cref="HeadLength"/> characters, cut after a whole line where
    /// there is one.</summary>
    public static string Head(string text)
    {
        if (text.Length <= HeadLength) return text;
        // This searches backwards from index 4095. For a 5000-character text whose last newline
        // before that is at 4000, the head is the first 4001 characters. With no newline, or only
        // one at index 0, the cut is at exactly 4096.
        var cut = text.LastIndexOf('\n', HeadLength - 1);
        return cut <= 0 ? text[..HeadLength] : text[..(cut + 1)];
    }

    /// <summary>The tool a run is made for, checked: its name, the function
    /// of the script it calls, whether it is the main one, its palette and
    /// the values its button gives. Null when there is none.</summary>
    public static JsonObject? ToolOf(JsonObject? t)
    {
        if (t is null) return null;
        var name = ((string?)t["name"])?.Trim();
        if (name is not { Length: > 0 and <= 120 })
            throw new CommandException("A script's tool has a name.");
        var given = (string?)t["call"];
        string? call;
        // A missing or empty call means the tool names no function.
        if (given is not { Length: > 0 })
            call = null;
        else if (!Identifier.IsMatch(given))
            throw new CommandException("A tool calls a function of its script by its name.");
        else
            call = given;
        // main is true only for a JSON true. Strings and numbers give false.
        var main = (t["main"] as JsonValue)?.TryGetValue<bool>(out var m) == true && m;
        var tool = new JsonObject { ["name"] = name, ["call"] = call, ["main"] = main };
        if (t["palette"] is not null)
        {
            var palette = ((string?)t["palette"])?.Trim();
            if (palette is not { Length: > 0 and <= 120 })
                throw new CommandException("A palette's button names its palette.");
            tool["palette"] = palette;
        }
        if (t["values"] is { } values)
        {
            if (values is not JsonObject v)
                throw new CommandException("A palette's values are an object of names and values.");
            if (v.Count > MaxToolValues)
                throw new CommandException($"A palette gives its button at most {MaxToolValues} values.");
            // The values are serialized once to measure their UTF-8 size, then parsed again, so
            // the tool holds its own copy apart from the request.
            var json = v.ToJsonString();
            if (Encoding.UTF8.GetByteCount(json) > MaxToolValuesBytes)
                throw new CommandException($"A palette's values are at most {MaxToolValuesBytes / 1024} KB.");
            tool["values"] = JsonNode.Parse(json);
        }
        return tool;
    }

    /// <summary>The ids of the questions still open.</summary>
    public IReadOnlyCollection<string> Asking => [.. _asks.Keys];

    /// <summary>Puts a running script's question to the front end and
    /// returns its answer: the values, or cancelled.</summary>
    public Task<JsonObject> Ask(JsonObject p, object owner, bool kernel)
    {
        if (!_enabled) throw new CommandException(NotInEdition);
        var title = ((string?)p["title"])?.Trim();
        // The title is cut to 200 characters, the text to 2000 and the button to 40.
        title = title is { Length: > 0 } ? title[..Math.Min(title.Length, 200)] : "Script";
        var fields = p["fields"] as JsonArray ?? throw new CommandException("A question has its fields.");
        if (fields.Count == 0) throw new CommandException("A question has its fields.");
        if (fields.Count > MaxFields) throw new CommandException($"A question has at most {MaxFields} fields.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in fields)
        {
            if (node is not JsonObject field || ((string?)field["key"])?.Trim() is not { Length: > 0 and <= 64 } key)
                throw new CommandException("Each field of a question has a key.");
            if (!keys.Add(key))
                throw new CommandException($"The field „{key}” is in the question twice.");
            var kind = (string?)field["kind"];
            if (kind is null || !FieldKinds.Contains(kind))
                throw new CommandException($"The field „{key}” is of no kind a question has.");
        }
        // 8 random bytes give a 16-character hex id.
        var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        // Continuations run asynchronously, so TrySetResult in Answer or Cancel does not run the
        // asking script's code on the caller's thread.
        var q = new Question(owner, kernel, new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously));
        _asks[id] = q;
        var msg = new JsonObject { ["type"] = "ask", ["ask"] = id, ["title"] = title, ["fields"] = fields.DeepClone() };
        var text = ((string?)p["text"])?.Trim();
        if (text is { Length: > 0 }) msg["text"] = text[..Math.Min(text.Length, 2000)];
        var ok = ((string?)p["ok"])?.Trim();
        if (ok is { Length: > 0 }) msg["ok"] = ok[..Math.Min(ok.Length, 40)];
        _ = _output(msg);
        return q.Answer.Task;
    }

    private JsonObject Answer(JsonObject p)
    {
        var id = (string?)p["ask"] ?? "";
        // TryRemove lets only one answer complete a question. A second answer, or an unknown or
        // missing id, gets answered false.
        if (!_asks.TryRemove(id, out var q)) return new JsonObject { ["answered"] = false };
        var cancel = (p["cancel"] as JsonValue)?.TryGetValue<bool>(out var c) == true && c;
        // An answer without a values object counts as cancelled, as does cancel set to true.
        q.Answer.TrySetResult(!cancel && p["values"] is JsonObject values
            ? new JsonObject { ["values"] = values.DeepClone() }
            : new JsonObject { ["cancelled"] = true });
        _ = _output(new JsonObject { ["type"] = "asked", ["ask"] = id });
        return new JsonObject { ["answered"] = true };
    }

    /// <summary>Cancels the questions the owner asked.</summary>
    public void Forget(object owner) => Cancel(q => q.Owner == owner, false);

    private void Cancel(Func<Question, bool> match, bool stopped)
    {
        // This works on a snapshot. TryRemove decides between this and a concurrent Answer, so a
        // question is never completed twice.
        foreach (var (id, q) in _asks.ToArray())
            if (match(q) && _asks.TryRemove(id, out _))
            {
                var answer = new JsonObject { ["cancelled"] = true };
                if (stopped) answer["stopped"] = true;
                q.Answer.TrySetResult(answer);
                _ = _output(new JsonObject { ["type"] = "asked", ["ask"] = id });
            }
    }

    /// <summary>Cancels every question the kernel's script asked, as
    /// stopped.</summary>
    public void CancelKernelAsks() => Cancel(q => q.Kernel, true);

    /// <summary>The user's scripts folder, or null.</summary>
    public string? ScriptsDir => _userDir is null ? null : Path.Combine(_userDir, "scripts");

    private string PathOf(JsonObject p)
    {
        var dir = ScriptsDir ?? throw new CommandException("Your scripts are kept by the desktop app.");
        var name = ((string?)p["name"])?.Trim() ?? throw new CommandException("Which script?");
        if (!Name.IsMatch(name))
            throw new CommandException($"„{name}” is not a script's name: letters, digits and spaces, ending .py.");
        return Path.Combine(dir, name);
    }

    private JsonObject Files()
    {
        var files = new JsonArray();
        var dir = ScriptsDir;
        if (dir is not null && Directory.Exists(dir))
            foreach (var path in Directory.GetFiles(dir, "*.py").Order(StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(path);
                // Files whose names PathOf would refuse are left out, so every listed name can be
                // loaded.
                if (!Name.IsMatch(info.Name)) continue;
                var entry = new JsonObject
                {
                    ["name"] = info.Name,
                    ["modified"] = info.LastWriteTimeUtc.ToString("O"),
                    ["bytes"] = info.Length,
                };
                // Files over 4 MB are listed without head and hash.
                if (info.Length <= 4 * 1024 * 1024)
                    try
                    {
                        var code = File.ReadAllText(path);
                        entry["head"] = Head(code);
                        entry["sha256"] = HashOf(code);
                    }
                    catch (IOException) { }
                files.Add(entry);
            }
        return new JsonObject { ["dir"] = ScriptsDir, ["files"] = files };
    }

    /// <summary>Opens a saved script in the editor named, or in the system's
    /// text editor.</summary>
    private static JsonObject Reveal(string path, string? editor)
    {
        if (!File.Exists(path))
            throw new CommandException($"There is no script „{Path.GetFileName(path)}” in your scripts: save it first.");
        ProcessStartInfo info;
        if (!string.IsNullOrWhiteSpace(editor))
        {
            info = new ProcessStartInfo(editor.Trim()) { UseShellExecute = false };
            info.ArgumentList.Add(path);
        }
        else if (OperatingSystem.IsMacOS())
        {
            info = new ProcessStartInfo("open") { UseShellExecute = false };
            info.ArgumentList.Add("-t");
            info.ArgumentList.Add(path);
        }
        else if (OperatingSystem.IsWindows())
        {
            info = new ProcessStartInfo("notepad.exe") { UseShellExecute = false };
            info.ArgumentList.Add(path);
        }
        else
        {
            info = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            info.ArgumentList.Add(path);
        }
        // Disposing releases only this process handle. The editor keeps running.
        try { Process.Start(info)?.Dispose(); }
        catch (Win32Exception)
        {
            throw new CommandException($"The editor „{info.FileName}” did not start.");
        }
        return new JsonObject { ["path"] = path };
    }
}
