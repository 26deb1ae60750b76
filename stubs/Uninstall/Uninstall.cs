// Stand-in for the legacy Telrifen VPN uninstaller (Uninstall.exe) that SolviTor.exe runs with /S.
using System;
using System.IO;
using Microsoft.Win32;

/// <summary>
/// Removes what the legacy installer left: its uninstall registry key and the files beside this
/// program that it installed. Anything else in the folder stays. Exit code 0.
/// </summary>
internal static class Uninstall
{
    private static int Main()
    {
        Registry.LocalMachine.DeleteSubKeyTree(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelrifenVPN", false);
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        File.Delete(Path.Combine(folder, "installer-state.json"));
        File.Delete(Path.Combine(folder, "Uninstall.exe"));
        return 0;
    }
}
