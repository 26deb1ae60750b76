// Stand-in for the Rapido VPN setup bundle that RapidoVPN.exe embeds and runs; it installs nothing.
using System;
using System.Reflection;

/// <summary>
/// Asks on the console whether to install. Exit code 0 means yes, 1602 (cancelled by the user)
/// means any other answer or none.
/// </summary>
internal static class Burn
{
    private static int Main()
    {
        Console.WriteLine("RapidoVPN setup bundle stand-in running from " + Assembly.GetEntryAssembly().Location);
        Console.Write("Install RapidoVPN 1.0.4.5? [y/N] ");
        return string.Equals(Console.ReadLine(), "y", StringComparison.OrdinalIgnoreCase) ? 0 : 1602;
    }
}
