/*
 * Runs the launcher end to end, one test at a time. Each test gets a fresh install made by
 * layout.sh under its own temporary folder. It then removes or rearranges files or stages an
 * update, runs the launcher under mono through Run, and checks the exit code, the lines in
 * app/started.txt and the launcher's entries in app/interpreter.log. Stage and StageSetup put an
 * update under update/ and create update/ready, which the tests check to see whether an update is
 * still pending. Run reads blocks on every call, so lowering it affects only the runs that follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// The jobs of ../shared/JOBS.md, each through `mono Digame.exe` in an install laid out by
/// stubs/layout.sh. One class, so the tests (and their message boxes) take turns.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Found by Repo, which walks up from the test binary's folder to the first one that holds
    /// stubs.
    /// </summary>
    private static readonly string Stubs = Path.Combine(Repo(), "stubs");

    // Kept in a folder of its own, so that a name pointing outside the install stays ours.
    private readonly string top = Directory.CreateTempSubdirectory("digame-").FullName;
    /// <summary>
    /// The constructor fills both: dir is top/install, which layout.sh creates, and temp becomes
    /// TMPDIR for the launcher, so the installer log lands where the tests can read it.
    /// </summary>
    private readonly string dir, temp;
    /// <summary>
    /// Passed to ulimit -f, which counts in the shell's blocks, not bytes. Either way "1000" allows
    /// at most about 1,024,000 bytes, less than the 2,000,000-character launcher staged in
    /// FailedUpdateStaysStagedForTheNextStart.
    /// </summary>
    private string blocks = "unlimited";   // the largest file the launcher may write, as on a full disk

    public LauncherTests()
    {
        dir = Path.Combine(top, "install");
        temp = Directory.CreateDirectory(Path.Combine(top, "tmp")).FullName;
        // Waited for, so the install is complete before any test body touches it.
        Process.Start("sh", new[] { Path.Combine(Stubs, "layout.sh"), dir }).WaitForExit();
    }

    public void Dispose()
    {
        // Recursive, so it also removes anything a test put beside the install, such as outside
        // and victim.txt.
        Directory.Delete(top, true);
    }

    [Fact]
    public void StartsPythonwWithTheArgumentsAndRemovesUpdateOld()
    {
        // With python.exe gone, a start can only succeed through pythonw.exe, which a run without
        // --console is expected to use.
        File.Delete(At("python/python.exe"));
        Directory.CreateDirectory(At("update.old/app"));
        Assert.Equal(0, Run("a", "b c"));
        Assert.Equal(new[] { "args: [\"a\", \"b c\"]", "cwd: " + At("app"), "HF_HUB_CACHE=" + At("app/models/hf"),
            "HF_HUB_DISABLE_TELEMETRY=1", "INTERPRETER_PREFETCH=0", "PYTHONNOUSERSITE=1" }, Started());
        Assert.False(Directory.Exists(At("update.old")));
    }

    [Fact]
    public void ConsoleWaitsForPythonAndHandsBackItsExitCode()
    {
        // The reverse case: with --console only python.exe is left to start.
        File.Delete(At("python/pythonw.exe"));
        Assert.Equal(3, Run("--console", "x", "--exit", "3"));
        // --console is taken by the launcher and is not passed on to the app.
        Assert.Equal("args: [\"x\", \"--exit\", \"3\"]", Started()[0]);
    }

    [Fact]
    public void IncompleteOrUnstartableInstallSaysSoAndExits1()
    {
        File.Delete(At("app/interpreter.py"));
        Assert.Equal(1, Run());
        File.Copy(Path.Combine(Stubs, "app/interpreter.py"), At("app/interpreter.py"));
        // Without its execute bit, pythonw.exe exists but cannot be started. The empty Started
        // then shows that neither failing run reached the app.
        Process.Start("chmod", new[] { "-x", At("python/pythonw.exe") }).WaitForExit();
        Assert.Equal(1, Run());
        Assert.Empty(Started());
    }

    [Fact]
    public void StagedUpdateIsSwappedCopiedAndRemovedBeforeTheStart()
    {
        // Restaged with its current text, so app/interpreter.py still exists after app is swapped.
        // Otherwise the start would fail as an incomplete install.
        Stage("app/interpreter.py", File.ReadAllText(At("app/interpreter.py")));
        Stage("app/new.txt", "new");
        Stage("docs/readme.txt", "doc");
        File.Copy(At("Digame.exe"), At("update/staged/Digame.exe"));
        // Both lists hold one install-relative name per line.
        File.WriteAllText(At("update/swap.txt"), "app\n");
        File.WriteAllText(At("update/remove.txt"), "old.txt\n");
        File.WriteAllText(At("old.txt"), "");
        Assert.Equal(0, Run("--console"));
        Assert.True(File.Exists(At("app/new.txt")));
        Assert.Equal("doc", File.ReadAllText(At("docs/readme.txt")));
        Assert.False(File.Exists(At("old.txt")));
        Assert.True(File.Exists(At("Digame.exe.old")));   // it renamed itself aside
        Assert.False(Directory.Exists(At("update")) || Directory.Exists(At("update.old")));
        Assert.Contains("INFO launcher: update installed\r\n", Log());
        Assert.NotEmpty(Started());
    }

    [Fact]
    public void NamesOutsideTheInstallAreLeftAlone()
    {
        Stage("docs/readme.txt", "doc");
        Directory.CreateDirectory(At("update/outside"));
        // Both names climb out of the install with ../. update/outside exists, so only the name's
        // direction can stop the swap.
        File.WriteAllText(At("update/swap.txt"), "../outside\n");
        File.WriteAllText(At("update/remove.txt"), "../victim.txt\n");
        Directory.CreateDirectory(Path.Combine(top, "outside"));
        File.WriteAllText(Path.Combine(top, "victim.txt"), "");
        Assert.Equal(0, Run("--console"));
        Assert.Contains("INFO launcher: update installed\r\n", Log());
        Assert.True(Directory.Exists(Path.Combine(top, "outside")));
        Assert.True(File.Exists(Path.Combine(top, "victim.txt")));
    }

    [Fact]
    public void FailedUpdateStaysStagedForTheNextStart()
    {
        // Puts a folder where the install has a file, so applying the update fails.
        Stage("app/interpreter.py/readme.txt", "under a name that is a file in the install");
        Assert.Equal(0, Run("--console"));
        Assert.Contains("INFO launcher: update not installed yet: ", Log());
        Assert.True(File.Exists(At("update/ready")));

        // The disk fills up while the new launcher is copied in: ours goes back.
        byte[] launcher = File.ReadAllBytes(At("Digame.exe"));
        // Clears the first staging, so that only the oversized launcher is pending.
        Directory.Delete(At("update/staged"), true);
        Stage("Digame.exe", new string('x', 2000000));
        blocks = "1000";
        Assert.Equal(0, Run("--console"));
        // Byte-for-byte the launcher from before the failed copy.
        Assert.Equal(launcher, File.ReadAllBytes(At("Digame.exe")));
        Assert.True(File.Exists(At("update/ready")));
    }

    [Fact]
    public void NothingIsAppliedWhileThisInstallsInterpreterRuns()
    {
        Stage("docs/readme.txt", "doc");
        // Uses this install's own pythonw.exe, so the launcher sees its interpreter running. Three
        // seconds outlast the run.
        using (var python = Sleep(3))
        {
            Assert.Equal(0, Run("--console"));
            Assert.False(python.HasExited);
            // Killed inside the using block, so it does not linger after the test.
            python.Kill();
        }
        Assert.False(File.Exists(At("docs/readme.txt")));
        Assert.True(File.Exists(At("update/ready")));
    }

    [Fact]
    public void InstallerRunsSilentlyThenTheLauncherStartsAgain()
    {
        StageSetup();
        // 4 is the app's exit code after the installer ran and the launcher started again.
        Assert.Equal(4, Run("--console", "a", "--exit", "4"));
        // The installer's command line is read back from Digame-update.log in TMPDIR. Newlines
        // become spaces, so the arguments compare as one string.
        string setup = File.ReadAllText(Path.Combine(temp, "Digame-update.log")).Replace('\n', ' ');
        Assert.StartsWith("/SILENT /SUPPRESSMSGBOXES /NORESTART /SP- /NOCANCEL /DIR=" + dir, setup);
        Assert.Contains("/LOG=" + Path.Combine(temp, "Digame-update.log"), setup);
        Assert.False(Directory.Exists(At("update")));
        Assert.True(File.Exists(At("Digame.exe")));   // put back: the stand-in writes none
        Assert.Contains("INFO launcher: update installed (installer)\r\n", Log());
        Assert.Equal("args: [\"a\", \"--exit\", \"4\"]", Started()[0]);
    }

    [Fact]
    public void AfterWaitsForTheAppThenInstallsQuietlyWithNoBrowser()
    {
        StageSetup();
        using (var python = Sleep(3))
        {
            // --after gives the pid to wait for. HasExited being true shows the launcher waited
            // out the three seconds.
            Assert.Equal(0, Run("--console", "--after", python.Id.ToString()));
            Assert.True(python.HasExited);
        }
        Assert.StartsWith("/VERYSILENT ", File.ReadAllText(Path.Combine(temp, "Digame-update.log")).Replace('\n', ' '));
        Assert.Equal("args: [\"--no-browser\"]", Started()[0]);
    }

    [Fact]
    public void OldNameIsBroughtUpToDate()
    {
        // A file under the old launcher name. After the run its bytes must match Digame.exe.
        File.WriteAllText(At("Live Interpreter.exe"), "the launcher before the rename");
        Assert.Equal(0, Run());
        Assert.Equal(File.ReadAllBytes(At("Digame.exe")), File.ReadAllBytes(At("Live Interpreter.exe")));
        Assert.Contains("INFO launcher: Live Interpreter.exe brought up to date\r\n", Log());
    }

    [Fact]
    public void CopiesLeftByASwapAreDeletedAtStart()
    {
        File.WriteAllText(At("Digame.exe.old"), "");
        File.WriteAllText(At("Live Interpreter.exe.old"), "");
        Assert.Equal(0, Run());
        Assert.False(File.Exists(At("Digame.exe.old")) || File.Exists(At("Live Interpreter.exe.old")));
    }

    private string At(string path)
    {
        return Path.Combine(dir, path);
    }

    private void Stage(string path, string text)
    {
        // path is relative to the staged tree, which mirrors the install.
        string to = At("update/staged/" + path);
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        File.WriteAllText(to, text);
        // Rewritten on every call and left empty; only its existence marks the update as ready.
        File.WriteAllText(At("update/ready"), "");
    }

    private void StageSetup()
    {
        Directory.CreateDirectory(At("update"));
        // An installer update sits directly in update/, not in update/staged.
        File.Copy(Path.Combine(Stubs, "setup.exe"), At("update/setup.exe"));
        File.WriteAllText(At("update/ready"), "");
    }

    /// <summary>An interpreter of this install's own, as the app runs it.</summary>
    private Process Sleep(int seconds)
    {
        // Runs a one-line script that only sleeps, so the process stays alive for the given number
        // of seconds.
        return Process.Start(At("python/pythonw.exe"), new[] { "-c", "import time; time.sleep(" + seconds + ")" });
    }

    /// <summary>
    /// Runs `mono Digame.exe args` in the install, pressing OK on any message box so that no
    /// test hangs, and returns its exit code once it and the app it started have finished.
    /// </summary>
    private int Run(params string[] args)
    {
        var psi = new ProcessStartInfo("sh") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // trap '' XFSZ makes a write past the ulimit fail with an error instead of killing mono.
        // exec keeps the limit for mono. "sh" fills $0, so "$@" is Digame.exe followed by the
        // test's arguments.
        foreach (var a in new[] { "-c", "trap '' XFSZ; ulimit -f " + blocks + "; exec mono \"$@\"", "sh", "Digame.exe" })
            psi.ArgumentList.Add(a);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = temp;
        using (var p = Process.Start(psi))
        {
            // Polls every 500 ms. Each time, xdotool presses Return in any visible window whose
            // name matches "game", closing message boxes that would block the run.
            while (!p.WaitForExit(500))
                Process.Start("xdotool", "search --onlyvisible --name game windowfocus key Return").WaitForExit();
            p.StandardOutput.ReadToEnd();   // closed when the app, which shares it, is done too
            return p.ExitCode;
        }
    }

    private string[] Started()
    {
        string path = At("app/started.txt");
        // A missing file means nothing was started, so an empty array is returned.
        return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
    }

    private string Log()
    {
        // Reads the whole log, so Contains can match an entry anywhere in it, with its \r\n line
        // ending.
        return File.ReadAllText(At("app/interpreter.log"));
    }

    private static string Repo()
    {
        string path = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(path, "stubs"))) path = Path.GetDirectoryName(path);
        return path;
    }
}
