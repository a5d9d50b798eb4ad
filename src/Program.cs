/*
 * Waits for the game process to exit, unpacks the update archive into a fresh temporary folder,
 * then takes one of two paths. If the archive carries a different build of this updater, a shell
 * script replaces the running executable and starts it again with the same arguments; otherwise
 * the extracted tree is copied over the target directory, the macOS app binaries are marked
 * executable, the temporary folder and archive are deleted, and the game is relaunched. Any
 * exception prints its message and waits for a key, without launching.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Diagnostics;

class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: Updater <update.zip> <targetDir>");
            return;
        }
        string updatePath = args[0];
        string targetDir = args[1];
        Console.WriteLine("Target directory: " + targetDir);
        Console.WriteLine("Waiting for the game to close...");
        string processName = "VocalizeKFN";
        // Polls once a second with no timeout, so the updater waits for as long as any process
        // with this name is running.
        while (Process.GetProcessesByName(processName).Any())
        {
            Thread.Sleep(1000);
        }
        Console.WriteLine("Extracting files...");
        try
        {
            // A GUID-named folder keeps each run's extraction apart from earlier runs.
            string tempExtractPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempExtractPath);
            ZipFile.ExtractToDirectory(updatePath, tempExtractPath, overwriteFiles: true);
            
            // Update the Updater itself, if needed.
            string currentExePath = Process.GetCurrentProcess().MainModule.FileName;
            string updaterExtractedPath = Path.Combine(tempExtractPath, Path.GetFileName(currentExePath));
            // Byte-for-byte comparison: when the archive has no file named like this executable,
            // or its bytes are identical, the update goes straight to copying.
            if (File.Exists(updaterExtractedPath) && !File.ReadAllBytes(updaterExtractedPath).SequenceEqual(File.ReadAllBytes(currentExePath)))
            {
                Console.WriteLine("Found new Updater version, performing self-update...");
                string updateScript = CreateUpdateScript(currentExePath, updaterExtractedPath, targetDir, updatePath, tempExtractPath);
                Process.Start(new ProcessStartInfo
                {
                    FileName = updateScript,
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
                // Returns without copying, cleanup or launch. The script reruns this updater,
                // which extracts the archive again and now finds a matching updater.
                return;
            }
            else
            {
                CopyFilesRecursively(tempExtractPath, targetDir);
                
                SetMacOSPermissions(Path.Combine(targetDir, "Vokalize.app"));

                Directory.Delete(tempExtractPath, true);
                // Reached only after every file copied, so a failed copy leaves the archive in
                // place.
                File.Delete(updatePath);
                Console.WriteLine("Update completed successfully!");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
            Console.ReadKey();
            return;
        }
        LaunchGame(targetDir);
    }


    static string CreateUpdateScript(string currentPath, string newPath, string targetDir, string updateZip, string tempExtractPath)
    {
        // The script sleeps a second so this process has exited, swaps in the new updater, deletes
        // the temporary folder, reruns the update and finally deletes itself.
        string scriptPath = Path.Combine(Path.GetTempPath(), "update_script.sh");
        
        string scriptContent = $@"
#!/bin/bash
sleep 1
rm -f {ShellQuote(currentPath)}
cp {ShellQuote(newPath)} {ShellQuote(currentPath)}
chmod +x {ShellQuote(currentPath)}
rm -rf {ShellQuote(tempExtractPath)}
{ShellQuote(currentPath)} {ShellQuote(updateZip)} {ShellQuote(targetDir)}
rm -f {ShellQuote(scriptPath)}
";
        // TrimStart puts the shebang on the first line, and CRLF becomes LF so bash reads the
        // lines cleanly.
        File.WriteAllText(scriptPath, scriptContent.TrimStart().Replace("\r\n", "\n"));
        Process.Start("/bin/chmod", new[] { "+x", scriptPath }).WaitForExit();
        
        return scriptPath;
    }

    static string ShellQuote(string value)
    {
        // Wraps the value in single quotes and turns each embedded quote into '\'', so a'b becomes
        // 'a'\''b'.
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    static void SetMacOSPermissions(string appPath)
    {
        // An example for macOS, processing Contents/MacOS
        string macOSDir = Path.Combine(appPath, "Contents/MacOS");
        if (Directory.Exists(macOSDir))
        {
            Console.WriteLine("Setting executable permissions for macOS...");
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/chmod",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("+x");
            // Only files directly inside Contents/MacOS are passed, all in one chmod call.
            foreach (string file in Directory.GetFiles(macOSDir))
                startInfo.ArgumentList.Add(file);
            
            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // Stderr is read only when chmod exits nonzero.
                    string error = process.StandardError.ReadToEnd();
                    Console.WriteLine($"Error setting permissions: {error}");
                }
            }
        }
    }

    static void LaunchGame(string targetDir)
    {
        // Launch .app for macOs
        string gameExe = Path.Combine(targetDir, "Vokalize.app/Contents/MacOS/VocalizeKFN");
        var psi = new ProcessStartInfo
        {
            FileName = gameExe,
            UseShellExecute = true
        };
        Process.Start(psi);
    }

    static void CopyFilesRecursively(string sourcePath, string targetPath)
    {
        foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

        foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            string destPath = filePath.Replace(sourcePath, targetPath);
            try {
                // A file that fails to copy stops the update, so the archive is kept for a retry.
                File.Copy(filePath, destPath, true);
            } catch (IOException ex) {
                Console.WriteLine($"Warning: Could not copy {filePath} - {ex.Message}");
                // Rethrowing reaches Main's catch, which skips the cleanup and launch.
                throw;
            }
        }
    }
}
