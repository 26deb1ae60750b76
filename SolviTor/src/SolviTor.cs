/*
 * Moves a machine off a legacy QA installation. It first removes any installed MSIX package named
 * TelrifenClientWindows through Windows PowerShell. Then, if the legacy installer directory under
 * Program Files still holds its state file or uninstaller, it stops the client process named by
 * that state file and runs the uninstaller silently. Finally it polls until the uninstall registry
 * key is gone and the directory is empty. Each step throws on failure, which stops all later
 * steps, and Main turns any exception into exit code 1.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

internal static class SolviTor
{
    private const string InstallerDirectoryName = "Telrifen VPN Installer";
    private const string UninstallRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelrifenVPN";
    /// <summary>
    /// One limit of 120 seconds, used for the PowerShell wait, the uninstaller wait and the
    /// registry and directory polling loop.
    /// </summary>
    private const int CompletionTimeoutMs = 120000;

    private static int Main(string[] args)
    {
        // "/noop" as the only argument exits 0 without doing anything; any other argument shape
        // runs the migration.
        if (args.Length == 1 && string.Equals(args[0], "/noop", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        try
        {
            Run();
            return 0;
        }
        catch (Exception exception)
        {
            string failure = "Telrifen QA migration failed: " + exception;
            Console.Error.WriteLine(failure);
            // The failure is logged only for exactly two arguments, "/log" and a path; "/log"
            // alone or with extra arguments still runs but writes no log.
            if (args.Length == 2 && string.Equals(args[0], "/log", StringComparison.OrdinalIgnoreCase))
            {
                WriteFailureLog(args[1], failure);
            }
            return 1;
        }
    }

    private static void WriteFailureLog(string path, string failure)
    {
        try
        {
            // CreateNew throws IOException if the file already exists, so an existing log is never
            // overwritten; that case is only reported on stderr and the exit code stays 1.
            using (var log = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(log))
            {
                writer.WriteLine(failure);
            }
        }
        catch (IOException exception)
        {
            Console.Error.WriteLine("Cannot write the QA migration log: " + exception.Message);
        }
        catch (UnauthorizedAccessException exception)
        {
            Console.Error.WriteLine("Cannot write the QA migration log: " + exception.Message);
        }
    }

    private static void Run()
    {
        // MSIX removal runs before the legacy check, so it happens even when no legacy
        // installation is found.
        RemoveCurrentMsixPackage();
        string root = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            InstallerDirectoryName));
        string statePath = Path.Combine(root, "installer-state.json");
        string uninstallPath = Path.Combine(root, "Uninstall.exe");

        // Only the absence of both files counts as "nothing to do"; if just one exists,
        // RequireRegularFile throws FileNotFoundException for the other.
        if (!File.Exists(statePath) && !File.Exists(uninstallPath))
        {
            Console.WriteLine("No legacy QA installation found.");
            return;
        }

        RequireRegularFile(statePath);
        RequireRegularFile(uninstallPath);
        // The client is stopped before the uninstaller runs, and a failure here means the
        // uninstaller is never started.
        StopInstalledClient(statePath);

        var startInfo = new ProcessStartInfo
        {
            FileName = uninstallPath,
            Arguments = "/S",
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (Process process = Process.Start(startInfo))
        {
            if (process == null)
            {
                throw new InvalidOperationException("The retained QA uninstaller could not be started.");
            }

            // On timeout the process is killed and given 15 more seconds; both branches throw, so
            // a timeout always fails the run, and the message only tells whether the kill took
            // effect.
            if (!process.WaitForExit(CompletionTimeoutMs))
            {
                try
                {
                    // The process may exit between the timed-out wait and Kill, which then throws
                    // InvalidOperationException; that case is ignored.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                if (!process.WaitForExit(15000))
                {
                    throw new TimeoutException(
                        "The retained QA uninstaller could not be stopped after its 120-second timeout.");
                }
                throw new TimeoutException(
                    "The retained QA uninstaller exceeded 120 seconds; setup did not continue.");
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "The retained QA uninstaller returned " + process.ExitCode + ".");
            }
        }

        // A zero exit code does not mean cleanup is done, so the loop polls every 500 ms, about
        // 240 times in 120 seconds, until the uninstall key is missing and the directory is
        // removed.
        var completion = Stopwatch.StartNew();
        while (completion.ElapsedMilliseconds < CompletionTimeoutMs)
        {
            using (RegistryKey remaining = Registry.LocalMachine.OpenSubKey(UninstallRegistryPath, false))
            {
                // The key is opened read-only and null means it is absent; because &&
                // short-circuits, the directory is examined only after the key is gone.
                if (remaining == null && TryFinishCleanup(root))
                {
                    Console.WriteLine("Telrifen QA migration completed.");
                    return;
                }
            }
            Thread.Sleep(500);
        }

        throw new TimeoutException(
            "The retained QA uninstaller did not finish its cleanup within 120 seconds.");
    }

    private static void RemoveCurrentMsixPackage()
    {
        // The script stops running app processes only when the package exists, then removes it;
        // $ErrorActionPreference 'Stop' turns errors into terminating ones, so they surface as a
        // nonzero exit code.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            Arguments =
                "-NoLogo -NoProfile -NonInteractive -Command \"" +
                "$ErrorActionPreference = 'Stop'; " +
                "$package = Get-AppxPackage -Name TelrifenClientWindows; " +
                "if ($package) { " +
                "Get-Process TelrifenClientWindows -ErrorAction SilentlyContinue | Stop-Process -Force; " +
                "$package | Remove-AppxPackage -ErrorAction Stop }\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (Process process = Process.Start(startInfo))
        {
            if (process == null)
            {
                throw new InvalidOperationException(
                    "Windows PowerShell could not be started for MSIX migration.");
            }
            // Standard error is drained asynchronously before waiting, so a full pipe cannot block
            // PowerShell and turn into a false timeout.
            Task<string> standardError = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(CompletionTimeoutMs))
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
                if (!process.WaitForExit(15000))
                {
                    throw new TimeoutException(
                        "MSIX migration could not be stopped after its 120-second timeout.");
                }
                throw new TimeoutException("MSIX migration exceeded 120 seconds; setup did not continue.");
            }
            if (process.ExitCode != 0)
            {
                // If stderr is not fully read within 15 seconds, the exception carries only the
                // exit code.
                string detail = standardError.Wait(15000) ? standardError.Result.Trim() : "";
                throw new InvalidOperationException(
                    "MSIX migration returned " + process.ExitCode + ". " + detail);
            }
        }
    }

    private static void StopInstalledClient(string statePath)
    {
        string state = File.ReadAllText(statePath);
        // The first PackageFullName value is taken, limited to letters, digits, underscore, dot
        // and hyphen, so it cannot hold path separators; it must also start with the package name
        // and an underscore.
        Match match = Regex.Match(state, "\"PackageFullName\"\\s*:\\s*\"([A-Za-z0-9_.-]+)\"");
        if (!match.Success || !match.Groups[1].Value.StartsWith("TelrifenClientWindows_", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The QA installer state has no valid package identity.");
        }

        // For a package "TelrifenClientWindows_x" the expected image is
        // ProgramFiles\WindowsApps\TelrifenClientWindows_x\TelrifenClientWindows\TelrifenClientWindows.exe.
        string expectedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WindowsApps",
            match.Groups[1].Value,
            "TelrifenClientWindows",
            "TelrifenClientWindows.exe");
        foreach (Process process in Process.GetProcessesByName("TelrifenClientWindows"))
        {
            using (process)
            {
                string actualPath;
                // Processes whose main module cannot be read, because they exited or access is
                // denied, are skipped rather than killed.
                try
                {
                    actualPath = process.MainModule.FileName;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                catch (Win32Exception)
                {
                    continue;
                }
                // A same-named process at any other path aborts the migration, while processes
                // already killed earlier in the loop stay stopped.
                if (!string.Equals(
                    Path.GetFullPath(actualPath),
                    expectedPath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "A Telrifen process outside the installed QA package is running.");
                }
                process.Kill();
                if (!process.WaitForExit(15000))
                {
                    throw new TimeoutException("The installed QA client did not exit within 15 seconds.");
                }
            }
        }
    }

    private static bool TryFinishCleanup(string root)
    {
        // A missing directory counts as finished cleanup.
        if (!Directory.Exists(root))
        {
            return true;
        }
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("The QA installer directory cannot be a reparse point.");
        }

        string[] entries = Directory.GetFileSystemEntries(root);
        string nextLock = Path.Combine(root, "installer-state.next.json.lock");
        // The only leftover tolerated is the next-state lock file as the sole entry; it is deleted
        // only if it is empty and not a reparse point.
        if (entries.Length == 1 && string.Equals(entries[0], nextLock, StringComparison.OrdinalIgnoreCase))
        {
            var lockFile = new FileInfo(nextLock);
            if ((lockFile.Attributes & FileAttributes.ReparsePoint) == 0 && lockFile.Length == 0)
            {
                File.Delete(nextLock);
            }
        }
        // Entries are listed again after the possible delete; the non-recursive Delete runs only
        // on an empty directory, otherwise false makes the caller keep polling.
        if (Directory.GetFileSystemEntries(root).Length == 0)
        {
            Directory.Delete(root, false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Throws unless the path is an existing file that is not a reparse point.
    /// </summary>
    private static void RequireRegularFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("A required QA migration file is missing.", path);
        }
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidOperationException("QA migration files cannot be reparse points: " + path);
        }
    }
}
