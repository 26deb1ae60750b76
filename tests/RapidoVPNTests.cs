using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// RapidoVPN.exe with the setup bundle's stand-in embedded.
/// </summary>
public class RapidoVPNTests
{
    [Fact]
    public void InstallerRunsFromANewFolderAndItsExitCodeIsReturned()
    {
        string folder = Programs.NewFolder();
        Assert.Equal(0, Programs.Run("mono", Programs.RapidoVPN, folder, "y\n", out string yes, out _));
        Assert.Equal(66, Programs.Run("mono", Programs.RapidoVPN, folder, "n\n", out string no, out _));

        var path = new Regex("/RapidoVPN-Burn-[0-9a-f]{32}/RapidoVPN-1.0.4.5-x64-Setup.exe$", RegexOptions.Multiline);
        Assert.Matches(path, yes);
        Assert.Matches(path, no);
        Assert.NotEqual(path.Match(yes).Value, path.Match(no).Value);
    }

    /// <summary>
    /// Needs an X display in DISPLAY and xdotool.
    /// </summary>
    [Fact]
    public void FailureShowsAnErrorBoxAndReturnsOne()
    {
        using (Process setup = Programs.Start("mono", Programs.RapidoVPN, Programs.NewFolder(), "", "/proc/none"))
        {
            try
            {
                Assert.Equal(0, Programs.Run("xdotool", "search --sync --name \"Rapido VPN Setup\" key Return", "/", "", out _, out _));
                Assert.True(setup.WaitForExit(30000));
                Assert.Equal(1, setup.ExitCode);
            }
            finally
            {
                setup.Kill();
            }
        }
    }
}
