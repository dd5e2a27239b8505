using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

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
        if (role.Equals("wp_pet", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length == 0) return RunPet();
            UseConsole();
            return Tools.Run(args[0], args.Skip(1).ToList());
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (role.StartsWith("Desktop Pets Setup", StringComparison.OrdinalIgnoreCase))
            return RunSetup(args);
        return RunManager(args);
    }

    static void UseConsole()
    {
        // A WinExe has no console of its own on Windows; it writes to the terminal that started it.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);
        Console.OutputEncoding = new UTF8Encoding(false);
    }

    /// <summary>The pet: one at a time, under the mutex that Cli.Running looks for.</summary>
    static int RunPet()
    {
        bool first;
        using (var running = new Mutex(true, @"Local\wp_pet.running", out first))
        {
            if (!first) return 0;
            Store.Write(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture), "pid");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Once per launch of the pet.
            Library.SyncInBackground();
            PetLibrary.UpdateInBackground();
            SiteAccount.ShareInBackground();
            var pet = new PetController();
            // Started from inside the loop: a hidden pet with no tray icon quits at once, and its
            // Application.Exit must end a loop that is already running.
            EventHandler start = null;
            start = delegate { Application.Idle -= start; pet.Start(); };
            Application.Idle += start;
            Application.Run();
        }
        return 0;
    }

    /// <summary>The manager: one window at a time; a second launch hands its items on.</summary>
    static int RunManager(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            Setup.Uninstall();
            return 0;
        }
        List<string> items = args.Select(a => a == "--update" ? "desktoppets://update" : a).ToList();
        bool first;
        using (new Mutex(true, @"Local\DesktopPets.app", out first))
        {
            if (!first)
            {
                ManagerForm.Forward(items);
                return 0;
            }
            Application.Run(new ManagerForm(items));
        }
        return 0;
    }

    /// <summary>The setup window, or a quiet install over the running version for an update.</summary>
    static int RunSetup(string[] args)
    {
        int wait = Array.IndexOf(args, "--wait");
        if (args.Contains("--apply-update"))
        {
            int pid;
            Setup.ApplyUpdate(wait >= 0 && wait + 1 < args.Length && int.TryParse(args[wait + 1], out pid) ? pid : 0);
            return 0;
        }
        Application.Run(new SetupForm());
        return 0;
    }
}
