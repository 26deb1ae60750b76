using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        try
        {
            // A new GUID-named folder per run keeps repeated or concurrent runs from overwriting
            // each other's installer.
            string temp = Path.Combine(Path.GetTempPath(), "RapidoVPN-Burn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);

            string path = Path.Combine(temp, "RapidoVPN-1.0.4.5-x64-Setup.exe");
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("RapidoVPN.Burn.exe"))
            using (FileStream target = File.Create(path))
            {
                // The copy finishes inside these using blocks so the file is closed before the
                // installer is launched.
                source.CopyTo(target);
            }

            ProcessStartInfo info = new ProcessStartInfo(path);
            info.UseShellExecute = true;
            info.WorkingDirectory = temp;

            using (Process process = Process.Start(info))
            {
                // Waiting here lets the installer's exit code become this program's exit code.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Rapido VPN Setup",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );

            return 1;
        }
    }
}
