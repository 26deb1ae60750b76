using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// SolviTor.exe on a machine folder through stubs/windows. The tests of this class run one at a
/// time, since the run looks at every process named TelrifenClientWindows.
/// </summary>
public class SolviTorTests
{
    private const string Package = "WindowsApps/TelrifenClientWindows_1.0.0.0_x64__abc";
    private const string Installer = "Telrifen VPN Installer";
    private const string Key = "registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/telrifenvpn";
    private const string State = "{\"PackageFullName\": \"TelrifenClientWindows_1.0.0.0_x64__abc\"}";
    private static readonly string Uninstaller = Programs.Root + "stubs/Uninstall/bin/Debug/net48/Uninstall.exe";

    private static int Run(string machine, string arguments, out string output, out string error)
    {
        return Programs.Run(Programs.Windows, Programs.SolviTor + " " + arguments, machine, "", out output, out error);
    }

    /// <summary>
    /// Lays out a legacy installation: the state file, the uninstaller and its registry key.
    /// </summary>
    private static string Legacy(string state, string uninstaller)
    {
        string machine = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(machine, Key));
        string root = Directory.CreateDirectory(Path.Combine(machine, Installer)).FullName;
        File.WriteAllText(Path.Combine(root, "installer-state.json"), state);
        CopyExecutable(uninstaller, Path.Combine(root, "Uninstall.exe"));
        return machine;
    }

    /// <summary>
    /// Mono starts no program without its exec bit.
    /// </summary>
    private static void CopyExecutable(string source, string target)
    {
        File.Copy(source, target);
        File.SetUnixFileMode(target, (UnixFileMode)0b111_101_101);
    }

    [Fact]
    public void NoopLeavesTheMachineAsItIs()
    {
        string machine = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(machine, Package));

        Assert.Equal(0, Run(machine, "/noop", out string output, out string error));
        Assert.Equal("", output + error);
        Assert.True(Directory.Exists(Path.Combine(machine, Package)));
    }

    [Fact]
    public void MsixPackageIsRemovedWithoutLegacyInstallation()
    {
        string machine = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(machine, Package));

        Assert.Equal(0, Run(machine, "", out string output, out string error));
        Assert.Equal("No legacy QA installation found.\n", output);
        Assert.False(Directory.Exists(Path.Combine(machine, Package)));
    }

    [Fact]
    public void LegacyInstallationIsUninstalled()
    {
        string machine = Legacy(State, Uninstaller);
        File.WriteAllText(Path.Combine(machine, Installer, "installer-state.next.json.lock"), "");

        Assert.Equal(0, Run(machine, "", out string output, out string error));
        Assert.Equal("Telrifen QA migration completed.\n", output);
        Assert.False(Directory.Exists(Path.Combine(machine, Key)));
        Assert.False(Directory.Exists(Path.Combine(machine, Installer)));
    }

    [Fact]
    public void FailureIsLoggedOnceAndNeverOverwritten()
    {
        string machine = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(machine, Installer));
        File.WriteAllText(Path.Combine(machine, Installer, "installer-state.json"), State);
        string log = Path.Combine(machine, "f.log");

        Assert.Equal(1, Run(machine, "/log f.log", out _, out string error));
        Assert.Contains("Telrifen QA migration failed", error);
        Assert.Contains("Uninstall.exe", error);
        string logged = File.ReadAllText(log);
        Assert.Contains("Telrifen QA migration failed", logged);
        Assert.Contains("Uninstall.exe", logged);

        Assert.Equal(1, Run(machine, "/log f.log", out _, out error));
        Assert.Contains("Cannot write the QA migration log", error);
        Assert.Equal(logged, File.ReadAllText(log));
    }

    [Fact]
    public void LegacyErrorsAbortTheRun()
    {
        Assert.Equal(1, Run(Legacy("{}", Uninstaller), "", out _, out string error));
        Assert.Contains("no valid package identity", error);

        Assert.Equal(1, Run(Legacy(State, "/bin/false"), "", out _, out error));
        Assert.Contains("uninstaller returned 1", error);

        // A client running from outside the package's folder is not killed: the run stops.
        string machine = Legacy(State, Uninstaller);
        string client = Path.Combine(machine, "TelrifenClientWindows.exe");
        CopyExecutable("/bin/sleep", client);
        using (Process running = Process.Start(client, "60"))
        {
            try
            {
                Assert.Equal(1, Run(machine, "", out _, out error));
                Assert.Contains("outside the installed QA package", error);
                Assert.True(File.Exists(Path.Combine(machine, Installer, "Uninstall.exe")));
            }
            finally
            {
                running.Kill();
            }
        }
    }
}
