using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Dígame's launcher. It runs Python from the folder next to it -- that's what makes the
/// install fully self-contained -- and, when the interpreter has installed a staged update,
/// swaps the new files in first so a new version simply starts.
/// </summary>
internal static class Launcher
{
    public const string Name = "Dígame";

    private const string Exe = "Digame.exe";

    // The name we were before we called ourselves Dígame. A copy of the previous launcher is
    // kept alive under this name (see KeepOldName) so shortcuts and anything that still
    // launches that file keep working.
    private const string OldExe = "Live Interpreter.exe";

    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        bool console = args.Contains("--console");
        int after = 0;
        List<string> kept = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--console") continue;
            // A non-numeric value leaves after at 0; a trailing --after with no value is passed on
            // as an ordinary argument.
            if (args[i] == "--after" && i + 1 < args.Length) { int.TryParse(args[++i], out after); }
            else kept.Add(args[i]);
        }
        // A start that waited on a previous process passes --no-browser to the interpreter.
        if (after > 0) kept.Add("--no-browser");
        args = kept.ToArray();

        // Housekeeping: our own copies left by the swap.
        TryDelete(Path.Combine(root, Exe + ".old"));
        // Launched by the old name, Self is that file, so the swap may leave its .old too.
        TryDelete(Path.Combine(root, OldExe + ".old"));

        // Waits up to 30 s for that process, then up to 5 s (50 × 100 ms) for this install's
        // interpreter; an unknown pid is ignored.
        if (after > 0) WaitFor(root, after);

        // An installer waits for us to quit. Run it from a copy so it may replace us.
        if (!Running(root))
        {
            // Once the installer ran, the launcher on disk may be new, so start that one rather
            // than carry on in this old process.
            if (RunInstaller(root, after > 0))
                return Relaunch(root, args, console);
            ApplyUpdate(root);
            KeepOldName(root);
        }

        // The console build uses python.exe (with a window); the normal build pythonw.exe.
        string python = Path.Combine(root, "python", console ? "python.exe" : "pythonw.exe");
        string script = Path.Combine(root, "app", "interpreter.py");
        if (!File.Exists(python) || !File.Exists(script))
        {
            MessageBox.Show("This copy of Dígame is incomplete: the python and app folders " +
                "must stay next to this program. Install it again.",
                Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        var psi = new ProcessStartInfo(python)
        {
            Arguments = string.Join(" ", new[] { script }.Concat(args).Select(Quote)),
            WorkingDirectory = Path.Combine(root, "app"),
            UseShellExecute = false,
        };
        // Keeps the model cache inside the install.
        psi.EnvironmentVariables["HF_HUB_CACHE"] = Path.Combine(root, "app", "models", "hf");
        psi.EnvironmentVariables["HF_HUB_DISABLE_TELEMETRY"] = "1";
        psi.EnvironmentVariables["INTERPRETER_PREFETCH"] = "0";
        // Keeps the user's own site-packages out of this interpreter.
        psi.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
        try
        {
            var p = Process.Start(psi);
            // Python removes its own update.old, but if it is killed on the way out
            // (updating from the command line, say) it can be left behind whole.
            try
            {
                string stale = Path.Combine(root, "update.old");
                if (Directory.Exists(stale)) Directory.Delete(stale, true);
            }
            catch { }
            // The normal build returns 0 at once without waiting for Python.
            if (console) { p.WaitForExit(); return p.ExitCode; }   // the console build keeps the window
        }
        catch (Exception e)
        {
            MessageBox.Show("Dígame couldn't start: " + e.Message, Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    private static string Self()
    {
        return Path.GetFullPath(Assembly.GetEntryAssembly().Location);
    }

    /// <summary>
    /// Keep a copy of this launcher alive under its old name, "Live Interpreter.exe", so that
    /// shortcuts made before the rename (and anything else that still launches that file) keep
    /// working. Best-effort.
    /// </summary>
    private static void KeepOldName(string root)
    {
        string self = Self();
        string old = Path.Combine(root, OldExe);
        // Only the launcher running as Digame.exe refreshes the old name, and only when that file
        // already exists, so it is never created.
        if (!string.Equals(Path.GetFileName(self), Exe, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(old))
            return;
        try
        {
            // Comparing bytes avoids rewriting the file on every launch.
            if (File.ReadAllBytes(self).SequenceEqual(File.ReadAllBytes(old))) return;   // already up to date
            File.Copy(self, old, true);
            Log(root, "Live Interpreter.exe brought up to date");
        }
        catch (Exception ex) { Log(root, "Live Interpreter.exe not brought up to date yet: " + ex.Message); }
    }

    /// <summary>Is the interpreter (this install's pythonw.exe) running?</summary>
    private static bool Running(string root)
    {
        // The trailing separator keeps a sibling such as "python2" from counting as this install's
        // interpreter.
        string path = Path.Combine(Path.GetFullPath(root), "python") + Path.DirectorySeparatorChar;
        foreach (var name in new[] { "pythonw", "python" })
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    // MainModule throws for processes we may not inspect, so only a readable path
                    // under this install counts.
                    if (process.MainModule.FileName.StartsWith(path, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }   // not ours / access denied
                finally { process.Dispose(); }
            }
        return false;
    }

    private static void WaitFor(string root, int pid)
    {
        try { Process.GetProcessById(pid).WaitForExit(30000); }
        catch (ArgumentException) { }
        for (int i = 0; i < 50 && Running(root); i++) Thread.Sleep(100);
    }

    /// <summary>
    /// Run the installer the interpreter downloaded, instead of the file swap. Returns
    /// true when it ran.
    /// </summary>
    private static bool RunInstaller(string root, bool quiet)
    {
        string dir = Path.Combine(root, "update");
        string setup = Path.Combine(dir, "setup.exe");
        if (!File.Exists(Path.Combine(dir, "ready")) || !File.Exists(setup)) return false;

        // The installer may replace us, so let it work on a copy; ours goes back.
        string runner = Path.Combine(Path.GetTempPath(), "Digame-update-setup.exe");
        string me = Self();
        try
        {
            TryDelete(runner);
            // setup.exe is moved out before the update folder goes, so the installer is attempted
            // once, whatever its result.
            File.Move(setup, runner);
            Directory.Delete(dir, true);
        }
        catch (Exception ex) { Log(root, "update installer not run: " + ex.Message); return false; }

        int code = -1;
        try
        {
            // The running file is locked, but a rename is not: set it aside so the
            // installer can write a fresh launcher in its place.
            TryDelete(me + ".old");
            File.Move(me, me + ".old");
            var psi = new ProcessStartInfo(runner,
                (quiet ? "/VERYSILENT" : "/SILENT") +
                " /SUPPRESSMSGBOXES /NORESTART /SP- /NOCANCEL /DIR=" + Quote(root.TrimEnd('\\')) +
                " /LOG=" + Quote(Path.Combine(Path.GetTempPath(), "Digame-update.log")))
            { UseShellExecute = false };
            var p = Process.Start(psi);
            p.WaitForExit();
            code = p.ExitCode;
        }
        catch (Exception ex) { Log(root, "update installer failed: " + ex.Message); }
        // If the installer did not put this launcher back, put it back ourselves.
        try { if (!File.Exists(me) && File.Exists(me + ".old")) File.Move(me + ".old", me); } catch { }

        TryDelete(runner);
        Log(root, code == 0 ? "update installed (installer)" : "update installer exited with " + code);
        // True once setup.exe has been moved out, even if the installer failed to start or exited
        // non-zero.
        return true;
    }

    private static int Relaunch(string root, string[] args, bool console)
    {
        // Main stripped --console from args, so it is added back for the new launcher.
        var rest = console ? new[] { "--console" }.Concat(args) : args;
        // Start the name the launcher goes by now, with the copy we are on as the fallback.
        string now = Path.Combine(root, Exe);
        if (!File.Exists(now)) now = Self();
        try
        {
            var p = Process.Start(new ProcessStartInfo(now, string.Join(" ", rest.Select(Quote)))
            { UseShellExecute = false, WorkingDirectory = root });
            if (console) { p.WaitForExit(); return p.ExitCode; }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Dígame couldn't start: " + ex.Message, Name,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Put a staged update in place. Each folder is renamed out first and the new one
    /// renamed in, so a failure part-way leaves the old folder restored -- never a half-new
    /// program. On any failure the staging folder stays and we try again next launch.
    /// </summary>
    private static void ApplyUpdate(string root)
    {
        string dir = Path.Combine(root, "update");
        string staged = Path.Combine(dir, "staged");
        if (!File.Exists(Path.Combine(dir, "ready")) || !Directory.Exists(staged)) return;
        try
        {
            foreach (var name in Lines(Path.Combine(dir, "swap.txt")))
            {
                string from = Path.Combine(staged, name), to = Path.Combine(root, name);
                // Inside rejects names that would land outside root; names missing from staged are
                // skipped.
                if (!Inside(root, to) || !Directory.Exists(from)) continue;
                // The old folder lives inside the update folder, so it leaves with it when the
                // update is parked.
                string old = Path.Combine(dir, "old-" + name);
                if (Directory.Exists(old)) Directory.Delete(old, true);
                if (Directory.Exists(to)) Directory.Move(to, old);
                try { Directory.Move(from, to); }
                catch
                {
                    // Restore only when the move left no folder at the target.
                    if (Directory.Exists(old) && !Directory.Exists(to)) Directory.Move(old, to);
                    throw;
                }
            }
            // Individual files (the launcher may be locked briefly, hence the retries).
            string me = Self();
            // Swapped folders have already left staged, so only loose files remain to be copied.
            foreach (var file in Directory.GetFiles(staged, "*", SearchOption.AllDirectories))
            {
                // Skips the separator after staged: "...\staged\app\x.py" becomes "app\x.py".
                string to = Path.Combine(root, file.Substring(staged.Length + 1));
                if (!Inside(root, to)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (string.Equals(Path.GetFullPath(to), me, StringComparison.OrdinalIgnoreCase) && File.Exists(me))
                {
                    // Rename ourselves out first: the running copy is locked, but the rename is not.
                    TryDelete(me + ".old");
                    File.Move(me, me + ".old");
                }
                try { File.Copy(file, to, true); }
                catch
                {
                    // A copy over us that failed part-way: put ours back, or the next start by our name fails.
                    if (string.Equals(Path.GetFullPath(to), me, StringComparison.OrdinalIgnoreCase) && File.Exists(me + ".old"))
                    {
                        TryDelete(me);
                        File.Move(me + ".old", me);
                    }
                    throw;
                }
            }
            foreach (var name in Lines(Path.Combine(dir, "remove.txt")))
            {
                // remove.txt uses '/' separators; TryDelete removes only files, never folders.
                string path = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
                if (Inside(root, path)) TryDelete(path);
            }
            // The spent update folder is parked as update.old for Python to remove; if the move
            // fails it is deleted here.
            string parked = Path.Combine(root, "update.old");
            try
            {
                if (Directory.Exists(parked)) Directory.Delete(parked, true);
                Directory.Move(dir, parked);
            }
            catch (Exception) { Directory.Delete(dir, true); }
            Log(root, "update installed");
        }
        catch (Exception ex) { Log(root, "update not installed yet: " + ex.Message); }
    }

    private static string[] Lines(string path)
    {
        // A missing file gives no names; lines are trimmed and blank ones dropped.
        return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() : new string[0];
    }

    private static bool Inside(string root, string path)
    {
        // Adding the separator stops "C:\App" from accepting "C:\App2\x"; root itself does not
        // count as inside.
        string full = Path.GetFullPath(path), rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void Log(string root, string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(root, "app", "interpreter.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " INFO launcher: " + msg + "\r\n");
        }
        catch { }
    }

    private static string Quote(string a)
    {
        // An empty argument is still quoted so it survives as "".
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        // Backslashes before a quote are doubled, then quotes escaped: a"b becomes "a\"b".
        return "\"" + a.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"") + "\"";
    }
}
