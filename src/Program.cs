using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

[assembly: InternalsVisibleTo("DesktopPets.Tests")]

/// <summary>The one start of the four programs: the role comes from the exe's own file name.</summary>
internal static class Program
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    [STAThread]
    static int Main(string[] args)
    {
        string role = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        if (role.Equals("pet_wp", StringComparison.OrdinalIgnoreCase))
        {
            UseConsole();
            return Cli.Run(args);
        }
        if (role.Equals("wp_pet", StringComparison.OrdinalIgnoreCase) && args.Length > 0)
        {
            UseConsole();
            return Tools.Run(args[0], args.Skip(1).ToList());
        }
        return 0;
    }

    static void UseConsole()
    {
        // A WinExe has no console of its own on Windows; it writes to the terminal that started it.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);
        Console.OutputEncoding = new UTF8Encoding(false);
    }
}
