/*
 * Test helpers: a throwaway portable folder with the Lordatia stand-in in App/, a manager window
 * over it, waiting while the UI thread pumps messages, private member access, and answering modal
 * windows from a timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one display, one registry and one set of stand-in processes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class T
{
    /// <summary>
    /// These flags reach members of any visibility, both static and instance, for the reflection
    /// helpers below.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static readonly string Repo = FindRepo();

    /// <summary>
    /// This walks up from the test's base directory to the first folder that has stubs, and
    /// Lordatia.exe is then copied from its build/lordatia; if no folder has stubs, dir becomes
    /// null at the file system root and Path.Combine throws.
    /// </summary>
    static string FindRepo()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string NewRoot(bool withApp)
    {
        // A GUID in N format gives each call its own folder, so roots are never shared between
        // tests.
        string root = Path.Combine(Path.GetTempPath(), "lordatia-test-" + Guid.NewGuid().ToString("N"));
        // App is always created, and it stays empty unless withApp copies Lordatia.exe into it.
        Directory.CreateDirectory(Path.Combine(root, "App"));
        if (withApp) File.Copy(Path.Combine(Repo, "build", "lordatia", "Lordatia.exe"), Path.Combine(root, "App", "Lordatia.exe"));
        return root;
    }

    public static ProfileItem Profile(string id, bool autoStart)
    {
        return new ProfileItem { Id = id, Name = id, Color = "#0068FF", AutoStart = autoStart };
    }

    public static string Data(string root, string id, string file)
    {
        // This is where Lordatia writes its log and lockfile when APPDATA is the profile's Roaming
        // folder.
        return Path.Combine(root, "Profiles", id, "Roaming", "LordatiaData", file);
    }

    /// <summary>
    /// This polls every 50 ms while pumping messages, so handlers and timers on this UI thread keep
    /// running; it returns false once more than ms milliseconds have passed, about 400 polls at the
    /// default 20000.
    /// </summary>
    public static bool WaitFor(Func<bool> done, int ms = 20000)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!done())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    public static object Call(object target, string name, params object[] args)
    {
        // A Type as target calls a static method on that type, and anything else calls an instance
        // method on the target's own type; an overloaded name makes GetMethod throw
        // AmbiguousMatchException.
        Type type = target as Type ?? target.GetType();
        return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
    }

    public static TValue Get<TValue>(object target, string name)
    {
        // This reads a field of any visibility by name, and a wrong TValue throws
        // InvalidCastException.
        return (TValue)target.GetType().GetField(name, Any).GetValue(target);
    }

    /// <summary>
    /// A timer on this thread hands the next modal window to act, which answers it.
    /// </summary>
    public static void AnswerModal(Action<Form> act)
    {
        // A Windows Forms timer ticks through the message loop of the thread that made it, so act
        // runs inside the modal dialog's own loop while ShowDialog is still blocking.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
            {
                if (!f.Modal) continue;
                // The timer is stopped before act, so a second modal window that act opens is not
                // handled by this same timer.
                timer.Stop();
                act(f);
                return;
            }
        };
        timer.Start();
    }

    public static TControl Find<TControl>(Control parent, string text) where TControl : Control
    {
        foreach (Control c in parent.Controls)
        {
            // The search is depth-first; the "&" that marks a mnemonic is removed before
            // comparing, and null text matches the first control of the type.
            if (c is TControl && (text == null || c.Text.Replace("&", "") == text)) return (TControl)c;
            TControl inner = Find<TControl>(c, text);
            if (inner != null) return inner;
        }
        return null;
    }

    public static void Click(Form form, string text)
    {
        Find<Button>(form, text).PerformClick();
    }

    /// <summary>
    /// Ends every stand-in still holding a profile's lockfile (its helper child follows it).
    /// </summary>
    public static void KillStandIns(string root)
    {
        string profiles = Path.Combine(root, "Profiles");
        if (!Directory.Exists(profiles)) return;
        foreach (string dir in Directory.GetDirectories(profiles))
        {
            // This kills the process whose id Lordatia wrote to each profile's lockfile; a missing
            // or empty lockfile, or a process already gone, throws and is skipped, and the helper
            // child exits within half a second after its parent is gone.
            try { Process.GetProcessById(int.Parse(File.ReadAllText(Data(root, Path.GetFileName(dir), "lockfile")))).Kill(); }
            catch { }
        }
    }
}

/// <summary>
/// A manager window shown over a fresh portable folder whose store holds the given profiles, the
/// first as default.
/// </summary>
internal sealed class Manager : IDisposable
{
    public readonly string Root;
    public readonly ManagerForm Form;

    /// <summary>
    /// By default the root has Lordatia.exe installed and the form is not started to the tray.
    /// </summary>
    public Manager(params ProfileItem[] profiles) : this(T.NewRoot(true), false, profiles) { }

    public Manager(string root, bool tray, params ProfileItem[] profiles)
    {
        Root = root;
        ProfileStore store = new ProfileStore();
        store.Profiles.AddRange(profiles);
        // The first profile given becomes the default, and with no profiles the default is empty.
        store.DefaultProfileId = profiles.Length > 0 ? profiles[0].Id : "";
        store.Save(Path.Combine(root, "Profiles", "profiles.json"));
        Form = new ManagerForm(root, Path.Combine(root, "Lordatia.Launcher.exe"), tray);
        Form.Show();
        // Messages are pumped for about 300 ms so the form's pending messages are handled before
        // the test acts.
        T.WaitFor(() => false, 300);
    }

    /// <summary>
    /// Store is the form's live in-memory store, while Saved reloads the file and so shows only
    /// what has been written to disk.
    /// </summary>
    public ProfileStore Store { get { return T.Get<ProfileStore>(Form, "_store"); } }
    public ProfileStore Saved { get { return ProfileStore.Load(Path.Combine(Root, "Profiles", "profiles.json")); } }
    public ProfileItem this[string id] { get { return Store.FindById(id); } }

    public object Call(string name, params object[] args)
    {
        return T.Call(Form, name, args);
    }

    public bool Running(string id)
    {
        return (bool)Call("IsProfileRunning", id);
    }

    public string Data(string id, string file)
    {
        return T.Data(Root, id, file);
    }

    public void Dispose()
    {
        // Running Lordatia processes are ended before the folder is deleted, since each one keeps
        // its lockfile open.
        T.KillStandIns(Root);
        typeof(ManagerForm).GetField("_reallyExit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, true);
        Form.Close();
        Form.Dispose();
        // A failed delete is ignored, for example when a file is still in use.
        try { Directory.Delete(Root, true); } catch { }
    }
}
