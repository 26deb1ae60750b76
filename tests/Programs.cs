using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Starts the built programs of this repository as separate processes, the way a person runs them,
/// and collects what they print.
/// </summary>
internal static class Programs
{
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    internal static readonly string Windows = Root + "stubs/windows";
    internal static readonly string SolviTor = "mono \"" + Root + "SolviTor/bin/Debug/net48/SolviTor.exe\"";
    internal static readonly string RapidoVPN = "\"" + Root + "RapidoVPN/bin/Debug/net48/RapidoVPN.exe\"";

    internal static Process Start(string file, string arguments, string directory, string input, string temp = null)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (temp != null)
        {
            info.Environment["TMPDIR"] = temp;
        }
        Process process = Process.Start(info);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        return process;
    }

    internal static int Run(string file, string arguments, string directory, string input, out string output, out string error)
    {
        using (Process process = Start(file, arguments, directory, input))
        {
            var outputRead = process.StandardOutput.ReadToEndAsync();
            var errorRead = process.StandardError.ReadToEndAsync();
            bool exited = process.WaitForExit(150000);
            if (!exited)
            {
                process.Kill(true);
            }
            Assert.True(exited);
            output = outputRead.Result;
            error = errorRead.Result;
            return process.ExitCode;
        }
    }

    internal static string NewFolder()
    {
        return Directory.CreateTempSubdirectory("telrifen-").FullName;
    }
}
