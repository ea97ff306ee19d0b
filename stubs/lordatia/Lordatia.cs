/*
 * Stand-in for Lordatia, the desktop app the launcher manages. It keeps its data in
 * %APPDATA%\LordatiaData, logs every start's arguments to launch.log there, runs one instance per
 * data folder (its PID in LordatiaData\lockfile, held while it runs), shows one window titled
 * "Lordatia" and starts one helper child of itself, so the launcher has a process tree to watch.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

[assembly: AssemblyVersion("1.0.0")]
[assembly: AssemblyFileVersion("1.0.0")]

internal static class Lordatia
{
    static FileStream _lock;
    static string _lockPath;

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--helper") return RunHelper(int.Parse(args[1]));

        // Read the variable itself: Mono's GetFolderPath ignores APPDATA.
        string dataDir = Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? ".", "LordatiaData");
        Directory.CreateDirectory(dataDir);
        File.AppendAllText(Path.Combine(dataDir, "launch.log"), string.Join(" ", args) + "\n");

        _lockPath = Path.Combine(dataDir, "lockfile");
        if (!TakeLock()) return 0;   // another instance owns this data folder

        Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location,
            "--helper " + Process.GetCurrentProcess().Id) { UseShellExecute = false });

        Form form = new Form { Text = "Lordatia", ClientSize = new Size(520, 120) };
        form.Controls.Add(new Label { Text = "Data folder: " + dataDir, Location = new Point(12, 16), AutoSize = true });
        form.Controls.Add(new Label { Text = "Arguments: " + string.Join(" ", args), Location = new Point(12, 48), AutoSize = true });
        Application.Run(form);
        ReleaseLock();
        return 0;
    }

    // Mono does not lock files across processes, so the lock is the PID written in the file,
    // and a file whose PID is gone is stale and taken over.
    static bool TakeLock()
    {
        int owner;
        string text = File.Exists(_lockPath) ? File.ReadAllText(_lockPath).Trim() : "";
        if (int.TryParse(text, out owner) && IsAlive(owner)) return false;
        _lock = new FileStream(_lockPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete);
        byte[] pid = Encoding.ASCII.GetBytes(Process.GetCurrentProcess().Id.ToString());
        _lock.Write(pid, 0, pid.Length);
        _lock.Flush();
        return true;
    }

    static void ReleaseLock()
    {
        _lock.Dispose();
        try { File.Delete(_lockPath); } catch (IOException) { }
    }

    static bool IsAlive(int pid)
    {
        try
        {
            using (Process p = Process.GetProcessById(pid)) return !p.HasExited;
        }
        catch (Exception)
        {
            return false;   // GetProcessById throws for a PID that is gone
        }
    }

    // The helper has no window, no log and no lock: it only lives as long as its parent.
    static int RunHelper(int parentPid)
    {
        while (IsAlive(parentPid)) Thread.Sleep(500);
        return 0;
    }
}
