/*
 * Runs the built Updater as a child process against zip archives and directories made under a
 * per-test temporary root, then checks its output, the files it leaves and whether the archive
 * survives. Zip builds each archive with the game binary from the stubs folder added last. Start
 * points TMPDIR at a chosen directory so tests can check it is left empty. Output blocks until
 * standard output closes. Error cases go through OutputOfError, which gives the updater a
 * terminal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// One class, so the tests run one after another: the updater waits on every process named as the game.
public class UpdaterTests : IDisposable
{
    const string GamePath = "Vokalize.app/Contents/MacOS/VocalizeKFN";
    static readonly string Updater = Path.Combine(AppContext.BaseDirectory, "Updater");
    static readonly string Game = Path.Combine(AppContext.BaseDirectory, "../../../../stubs", GamePath);
    /// <summary>
    /// xUnit constructs a new instance for each test, so every test gets its own fresh root.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The recursive delete removes every archive, copy and directory the test made under root.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    string Dir(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

    // An update archive holding the stand-in game and the given entries, none with Unix file modes.
    string Zip(params (string Name, byte[] Data)[] entries)
    {
        string zip = Path.Combine(root, "update.zip");
        using var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create);
        // Reading the game from the stubs file lets the test compare the installed copy byte for
        // byte.
        foreach (var (name, data) in entries.Append((GamePath, File.ReadAllBytes(Game))))
            using (var stream = archive.CreateEntry(name).Open())
                stream.Write(data);
        return zip;
    }

    static Process Start(string tmp, string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        // Redirecting TMPDIR makes any temporary files the updater creates land where the test can
        // inspect them.
        psi.Environment["TMPDIR"] = tmp;
        return Process.Start(psi);
    }

    // Everything written to the output, including by the processes the updater starts, once it closes.
    static string Output(Process process)
    {
        // ReadToEnd finishes only when every holder of the pipe closes it, including processes the
        // updater launches; the 20-second cap turns a hang into a failure.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(output.Wait(20000), "the output is still open");
        return output.Result;
    }

    [Fact]
    public void NoArgumentsPrintsUsage() =>
        Assert.Equal("Usage: Updater <update.zip> <targetDir>\n", Output(Start(root, Updater)));

    [Fact]
    public void CopiesEveryFileMakesTheGameExecutableAndRelaunchesIt()
    {
        string tmp = Dir("tmp"), target = Dir("target");
        // The archive also holds old.txt, so this checks that existing files are overwritten.
        File.WriteAllText(Path.Combine(target, "old.txt"), "old");
        (string Name, byte[] Data)[] entries = [("old.txt", [1]), ("data/level.bin", [2]), ("LICENSE", [3])];
        string zip = Zip(entries);
        string output = Output(Start(tmp, Updater, zip, target));
        Assert.Contains("Update completed successfully!", output);
        Assert.Contains("VocalizeKFN stand-in started", output);
        foreach (var (name, data) in entries)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(target, name)));
        Assert.Equal(File.ReadAllBytes(Game), File.ReadAllBytes(Path.Combine(target, GamePath)));
        Assert.True(File.GetUnixFileMode(Path.Combine(target, GamePath)).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.Exists(zip));
        Assert.Empty(Directory.GetFileSystemEntries(tmp));
    }

    [Fact]
    public void SelfUpdatesOnlyWhenTheArchiveHoldsADifferentUpdater()
    {
        string bin = Dir("bin"), tmp = Dir("tmp"), target = Dir("target");
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "Updater*"))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        string updater = Path.Combine(bin, "Updater");

        // This Updater entry is byte-identical to the running copy, so no self-update should
        // happen and the normal install runs.
        string zip = Zip(("Updater", File.ReadAllBytes(updater)), ("data.txt", [1]));
        string output = Output(Start(tmp, updater, zip, target));
        Assert.DoesNotContain("Found new Updater version", output);
        Assert.Contains("Update completed successfully!", output);
        Assert.True(File.Exists(Path.Combine(target, "data.txt")));
        Assert.False(File.Exists(zip));

        target = Dir("target2");
        zip = Zip(("Updater", "#!/bin/sh\necho \"$@\" > \"$0.args\"\n"u8.ToArray()));
        Assert.Contains("Found new Updater version", Output(Start(tmp, updater, zip, target)));
        Assert.Equal($"{zip} {target}\n", File.ReadAllText(updater + ".args"));
        // Control passes to the new updater, so nothing is installed and the archive is kept.
        Assert.Empty(Directory.GetFileSystemEntries(target));
        Assert.True(File.Exists(zip));
        Assert.Empty(Directory.GetFileSystemEntries(tmp));
    }

    [Fact]
    public void WaitsUntilTheGameHasClosed()
    {
        string target = Dir("target");
        // A game process must be running before the updater starts so there is something to wait
        // for.
        var game = Start(root, Game, "30");
        var updater = Start(Dir("tmp"), Updater, Zip(), target);
        try
        {
            // After 2.5 seconds the updater is expected to still be running, with the game not yet
            // copied.
            Assert.False(updater.WaitForExit(2500));
            Assert.False(File.Exists(Path.Combine(target, GamePath)));
        }
        finally
        {
            game.Kill(true);
        }
        Assert.Contains("Update completed successfully!", Output(updater));
    }

    // Runs the updater until it waits for a key after an error; Console.ReadKey needs a terminal:
    // script gives it one and passes on the key.
    string OutputOfError(string zip, string target)
    {
        // script's -c runs the quoted command, -e returns its exit code, -q suppresses script's
        // own messages, and /dev/null discards the typescript.
        var run = Start(Dir("tmp"), "script", "-qec", $"'{Updater}' '{zip}' '{target}'", "/dev/null");
        // The newline is the key that Console.ReadKey consumes after the error.
        run.StandardInput.Write("\n");
        run.StandardInput.Flush();
        string output = Output(run);
        Assert.True(run.WaitForExit(5000));
        // The run is expected to exit with code 0 even after an error.
        Assert.Equal(0, run.ExitCode);
        Assert.True(File.Exists(zip));
        return output;
    }

    [Fact]
    public void BrokenArchiveShowsTheErrorAndIsKept()
    {
        string zip = Path.Combine(root, "update.zip");
        File.WriteAllText(zip, "not a zip");
        Assert.Contains("Error: ", OutputOfError(zip, Dir("target")));
    }

    [Fact]
    public void FileInUseStopsTheUpdateAndKeepsTheArchive()
    {
        string target = Dir("target"), busy = Path.Combine(target, "busy");
        // A running copy of sleep makes busy an executable in use, so the updater's attempt to
        // copy over it fails.
        File.Copy("/bin/sleep", busy);
        var sleep = Start(root, busy, "30");
        try
        {
            string output = OutputOfError(Zip(("busy", [1])), target);
            Assert.Contains("Warning: Could not copy", output);
            Assert.Contains("Error: ", output);
            Assert.DoesNotContain("Update completed successfully!", output);
        }
        finally
        {
            sleep.Kill();
        }
    }
}
