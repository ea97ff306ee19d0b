/*
 * The manager's jobs, one test each, through ManagerForm and the launcher's Main as the program
 * runs them, with the Lordatia stand-in in App/ and the Win32 stand-in on LD_LIBRARY_PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class ManagerTests
{
    static ProfileProc Tracked(Manager m, string id)
    {
        // This reads ManagerForm's private _procs map, so the id must already have been launched,
        // or the indexer throws KeyNotFoundException.
        return T.Get<Dictionary<string, ProfileProc>>(m.Form, "_procs")[id];
    }

    /// <summary>
    /// Opens the profile and waits for the stand-in's window.
    /// </summary>
    static ProfileProc Open(Manager m, string id)
    {
        // Launch returns before Lordatia has a window, so WaitFor keeps pumping messages until
        // some top-level window belongs to a process id in the profile's tree.
        m.Call("Launch", m[id]);
        ProfileProc pp = Tracked(m, id);
        Assert.True(T.WaitFor(() => WinWindowHelper.FindTopWindowsForPids((HashSet<int>)m.Call("CollectProfilePids", pp)).Count > 0));
        return pp;
    }

    static string[] Lines(string path)
    {
        // A log that was never written counts as no lines, so WaitFor can poll before Lordatia has
        // started.
        return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
    }

    [Fact]
    public void WindowAutofitsItsCardsUntilTheUserSizesIt()
    {
        using (Manager m = new Manager(T.Profile("a", false), T.Profile("b", false), T.Profile("c", false), T.Profile("d", false)))
        {
            // Four profiles and the add card make two rows, taller than the default 500.
            Assert.Equal(5, T.Get<FlowLayoutPanel>(m.Form, "_gridPanel").Controls.Count);
            Assert.True(m.Form.ClientSize.Height > Ui.S(500));
            m.Form.ClientSize = new Size(Ui.S(700), Ui.S(450));
            // Once the size is saved, a second ManagerForm over the same root must open at exactly
            // that size and not fit itself to its cards.
            m.Call("SaveWindowSize");
            using (ManagerForm again = new ManagerForm(m.Root, "x.exe", false))
                Assert.Equal(new Size(Ui.S(700), Ui.S(450)), again.ClientSize);
        }
    }

    [Fact]
    public void NewProfileNeedsANameAndBecomesTheFirstDefault()
    {
        using (Manager m = new Manager())
        {
            // The start values are the opposite of what is expected, so if the answer callback
            // never runs the asserts fail.
            bool enabledBlank = true, enabledNamed = false;
            // The answer is queued before ShowProfileDialog, because that call blocks in its modal
            // loop and the timer only fires inside that loop.
            T.AnswerModal(dlg =>
            {
                Button create = T.Find<Button>(dlg, "Create");
                enabledBlank = create.Enabled;
                // Find with null text returns the first UiTextBox in the dialog, which is taken as
                // the name field.
                T.Find<UiTextBox>(dlg, null).Text = "My Work!";
                enabledNamed = create.Enabled;
                create.PerformClick();
            });
            m.Call("ShowProfileDialog", new object[] { null });
            Assert.False(enabledBlank);
            Assert.True(enabledNamed);
            ProfileItem p = m.Saved.Profiles.Single();
            // The id is "profile_", then the slug of the name, then a number: "My Work!" gives the
            // slug "my-work".
            Assert.Matches("^profile_my-work_[0-9]+$", p.Id);
            Assert.Equal("My Work!", p.Name);
            // With no default set yet, the first profile created becomes the default.
            Assert.Equal(p.Id, m.Saved.DefaultProfileId);
        }
    }

    [Fact]
    public void AvatarIsResizedAndRemoveImageDeletesItOnSave()
    {
        using (Manager m = new Manager(T.Profile("a", false)))
        {
            string src = Path.Combine(m.Root, "wide.png"), avatar = Path.Combine(m.Root, "Profiles", "a", "avatar.png");
            // A 256x128 source must come out as a 128x128 avatar.
            using (Bitmap b = new Bitmap(256, 128)) b.Save(src);
            T.Call(typeof(ManagerForm), "SaveResizedAvatar", src, avatar);
            using (Image img = Image.FromFile(avatar)) Assert.Equal(new Size(128, 128), img.Size);
            // This is set on the in-memory profile so the dialog opens with an avatar to remove.
            m["a"].Avatar = "avatar.png";

            T.AnswerModal(dlg => { T.Click(dlg, "Remove image"); T.Click(dlg, "Save"); });
            m.Call("ShowProfileDialog", m["a"]);
            Assert.False(File.Exists(avatar));
            // Saving after Remove image both deletes the file and stores an empty Avatar.
            Assert.Equal("", m.Saved.Profiles[0].Avatar);
        }
    }

    [Fact]
    public void OpeningAProfileStartsLordatiaInItsOwnFolders()
    {
        using (Manager m = new Manager(T.Profile("work", false)))
        {
            m.Call("Launch", m["work"]);
            // Lordatia writes its lockfile under APPDATA\LordatiaData, so finding it in the
            // profile's Roaming folder shows APPDATA was pointed there.
            Assert.True(T.WaitFor(() => File.Exists(m.Data("work", "lockfile"))));
            // Lordatia logs its arguments joined by spaces, so one empty line means it was started
            // once with no arguments.
            Assert.Equal(new[] { "" }, Lines(m.Data("work", "launch.log")));
            Assert.True(m.Running("work"));
            // The form's record of running states must already show the profile as running.
            Assert.True(T.Get<Dictionary<string, bool>>(m.Form, "_lastRunningStates")["work"]);
        }
    }

    [Fact]
    public void OpeningARunningProfileShowsItWithoutANewProcess()
    {
        using (Manager m = new Manager(T.Profile("work", false)))
        {
            ProfileProc pp = Open(m, "work");
            m.Call("Launch", m["work"]);
            // WaitFor is expected to time out after 3 seconds with the log still at one line,
            // which shows the second Launch started no new process and kept the same ProfileProc.
            Assert.False(T.WaitFor(() => Lines(m.Data("work", "launch.log")).Length > 1, 3000));
            Assert.Same(pp, Tracked(m, "work"));
        }
    }

    [Fact]
    public void QuitClosesTheWindowsThenEndsTheWholeTree()
    {
        using (Manager m = new Manager(T.Profile("work", false)))
        {
            ProfileProc pp = Open(m, "work");
            string app = Path.Combine(m.Root, "App");
            // The stand-in's helper child joins the tree.
            Assert.True(T.WaitFor(() => ((HashSet<int>)m.Call("CollectProfilePids", pp)).Count > 1));
            HashSet<int> tree = new HashSet<int>(pp.Pids);
            // The root process's executable must lie under App, not under Profiles.
            Assert.True(WinWindowHelper.IsLiveProcessInDir(pp.Root.Id, app));
            Assert.False(WinWindowHelper.IsLiveProcessInDir(pp.Root.Id, Path.Combine(m.Root, "Profiles")));

            m.Call("CloseProfile", m["work"]);
            // The lockfile goes only when the stand-in closes its window itself.
            Assert.True(T.WaitFor(() => !File.Exists(m.Data("work", "lockfile"))));
            // Then every process id recorded earlier, the helper's included, must be gone from
            // App.
            Assert.True(T.WaitFor(() => !tree.Any(pid => WinWindowHelper.IsLiveProcessInDir(pid, app))));
            Assert.False(m.Running("work"));
        }
    }

    [Fact]
    public void PollingSeesLockfilesAndTheTrayMenuLabelsProfiles()
    {
        using (Manager m = new Manager(T.Profile("a", false), T.Profile("b", false)))
        {
            Dictionary<string, Control> cards = T.Get<Dictionary<string, Control>>(m.Form, "_cards");
            Control cardA = cards["a"], cardB = cards["b"];
            Directory.CreateDirectory(Path.GetDirectoryName(m.Data("b", "lockfile")));
            // An empty lockfile for b, with no process behind it, is enough for polling to count b
            // as running.
            File.WriteAllText(m.Data("b", "lockfile"), "");
            // The poll handler is called directly instead of waiting for its timer.
            m.Call("OnPollTick");

            // Card a is kept while card b is rebuilt, because only b's running state changed.
            Assert.Same(cardA, cards["a"]);
            Assert.NotSame(cardB, cards["b"]);
            ContextMenuStrip tray = T.Get<ContextMenuStrip>(m.Form, "_trayMenu");
            string[] labels = tray.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            // a is the default and not running, so it reads Open, while b reads Show because of
            // its lockfile; the empty text is the separator.
            Assert.Equal(new[] { "Open: a (default)", "Show: b (running)", "", "Show window", "Settings", "Exit" }, labels);
        }
    }

    [Fact]
    public void SetAsDefaultSavesAndRegistersTheLinkHandlerAgain()
    {
        using (Manager m = new Manager(T.Profile("a", false), T.Profile("b", false)))
        {
            // The handler key is removed first, so the assert below can pass only if
            // SetDefaultProfile writes it again.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\lordatia", false);
            m.Call("SetDefaultProfile", "b");
            Assert.Equal("b", m.Saved.DefaultProfileId);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\lordatia\shell\open\command"))
                Assert.Contains(Path.Combine(m.Root, "Lordatia.Launcher.exe"), (string)key.GetValue(""));
        }
    }

    [Fact]
    public void OpenDataFolderCreatesItAndOpensExplorerThere()
    {
        using (Manager m = new Manager(T.Profile("a", false)))
        {
            // A recording Explorer goes first on PATH for this test.
            string bin = Path.Combine(m.Root, "bin"), log = Path.Combine(m.Root, "explorer.log");
            Directory.CreateDirectory(bin);
            // This shell script, named explorer.exe, records its first argument in explorer.log.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > '" + log + "'\n");
            // The script must be marked executable before it can be started from PATH.
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                // The first Label in card a is the one clicked to open the card's menu.
                Label more = T.Find<Label>(T.Get<Dictionary<string, Control>>(m.Form, "_cards")["a"], null);
                T.Call(more, "OnClick", EventArgs.Empty);
                // The menu that opens cannot be reached from the card, so ToolStripManager's
                // private toolstrips list of weak references is searched for the last visible
                // ContextMenuStrip.
                ContextMenuStrip menu = ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                    .Select(w => w.Target as ContextMenuStrip).Last(c => c != null && c.Visible);
                menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Open data folder").PerformClick();
                Assert.True(T.WaitFor(() => File.Exists(log)));
                Assert.Equal(Path.Combine(m.Root, "Profiles", "a"), File.ReadAllText(log).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }

    [Fact]
    public void DeleteIsRefusedWhileRunningAndMovesTheDefaultOn()
    {
        using (Manager m = new Manager(T.Profile("a", false), T.Profile("b", false)))
        {
            string dir = Path.GetDirectoryName(m.Data("a", "lockfile"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(m.Data("a", "lockfile"), "");
            // While a's lockfile exists, the delete is refused and OK dismisses the box, so the
            // folder and the profile must both remain.
            T.AnswerModal(box => T.Click(box, "OK"));
            m.Call("DeleteProfile", m["a"]);
            Assert.True(Directory.Exists(dir));
            Assert.NotNull(m["a"]);

            File.Delete(m.Data("a", "lockfile"));
            // With the lockfile gone, Yes confirms the delete.
            T.AnswerModal(box => T.Click(box, "Yes"));
            m.Call("DeleteProfile", m["a"]);
            Assert.False(Directory.Exists(Path.Combine(m.Root, "Profiles", "a")));
            Assert.Equal(new[] { "b" }, m.Saved.Profiles.Select(p => p.Id));
            // Deleting the default profile moves the default to the one that is left.
            Assert.Equal("b", m.Saved.DefaultProfileId);
        }
    }

    [Fact]
    public void SettingsDialogSavesTogglesAndTheRunEntry()
    {
        using (Manager m = new Manager())
        {
            T.AnswerModal(dlg =>
            {
                T.Find<UiToggle>(dlg, "Start with Windows (minimized to tray)").Checked = true;
                T.Find<UiToggle>(dlg, "Automatically update Lordatia").Checked = false;
                T.Click(dlg, "Save");
            });
            m.Call("ShowSettingsDialog");
            ManagerSettings s = ManagerSettings.Load(Path.Combine(m.Root, "Profiles", "settings.json"));
            Assert.True(s.StartWithWindows);
            Assert.False(s.AutoUpdateLordatia);
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Path.Combine(m.Root, "Lordatia.Launcher.exe") + "\" --tray", run.GetValue("LordatiaPortable"));
            // This removes the Run value the dialog wrote, so it does not carry over into later
            // tests.
            LauncherCore.SetAutostart("x", false);
        }
    }

    [Fact]
    public void AutoStartProfilesOpenWhenTheTrayStartIsShown()
    {
        // The tray flag starts the form hidden, and only a and c are marked to start
        // automatically.
        using (Manager m = new Manager(T.NewRoot(true), true, T.Profile("a", true), T.Profile("b", false), T.Profile("c", true)))
        {
            Assert.True(T.WaitFor(() => File.Exists(m.Data("a", "lockfile")) && File.Exists(m.Data("c", "lockfile"))));
            // b never gets a launch.log, so it was never started.
            Assert.False(File.Exists(m.Data("b", "launch.log")));
            Assert.False(m.Form.Visible);
        }
    }

    static Process Mono(string root, string arguments)
    {
        // The test assembly, which holds ManagerForm and the launcher's Main, is copied into root
        // as Lordatia.Launcher.exe and run under mono from there.
        string exe = Path.Combine(root, "Lordatia.Launcher.exe");
        if (!File.Exists(exe)) File.Copy(typeof(ManagerForm).Assembly.Location, exe);
        return Process.Start(new ProcessStartInfo("mono", "'" + exe + "' " + arguments) { UseShellExecute = false });
    }

    [Fact]
    public void LaunchModeOpensTheNamedProfileWithItsArgumentsUnchanged()
    {
        string root = T.NewRoot(true);
        ProfileStore store = new ProfileStore { DefaultProfileId = "home" };
        store.Profiles.Add(T.Profile("home", false));
        store.Profiles.Add(T.Profile("work", false));
        store.Save(Path.Combine(root, "Profiles", "profiles.json"));
        try
        {
            // The profile id is given in upper case, and the arguments carry a quote, a trailing
            // backslash and a link.
            using (Process p = Mono(root, "--profile=WORK 'a\\\"b' 'C:\\dir\\' lordatia://chat/42"))
            {
                // The launcher must exit with 0 after handing off to Lordatia, which keeps
                // running; KillStandIns in the finally block ends it.
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.True(T.WaitFor(() => Lines(T.Data(root, "work", "launch.log")).Length > 0));
            // The log line shows Lordatia received "--" and then the three arguments with the
            // quote, the backslashes and the link intact, while the profile flag itself was not
            // passed on.
            Assert.Equal("-- a\\\"b C:\\dir\\ lordatia://chat/42", Lines(T.Data(root, "work", "launch.log"))[0]);
            // The default profile home must stay untouched when another profile is named.
            Assert.False(File.Exists(T.Data(root, "home", "launch.log")));
        }
        finally { T.KillStandIns(root); }
    }

    [Fact]
    public void ManagerStartInstallsLordatiaCleansTempAndRegistersLinks()
    {
        string root = T.NewRoot(false);
        Directory.Delete(Path.Combine(root, "App"));
        LauncherCoreTests.Feed(root, "1.0.0");
        string temp = Path.Combine(root, "Profiles", "a", "Temp");
        Directory.CreateDirectory(temp);
        File.WriteAllText(Path.Combine(temp, "old.tmp"), "");
        // The handler key is removed so the later check can pass only if the manager's start
        // writes it again.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\lordatia", false);
        using (Process p = Mono(root, ""))
        {
            try
            {
                // This waits up to 30 seconds for a window of the launcher process, then checks
                // the install, the emptied Temp and the link registration.
                Assert.True(T.WaitFor(() => WinWindowHelper.FindTopWindowsForPids(new HashSet<int> { p.Id }).Count > 0, 30000));
                Assert.True(File.Exists(Path.Combine(root, "App", "Lordatia.exe")));
                Assert.Empty(Directory.GetFiles(temp));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\lordatia\shell\open\command"))
                    Assert.Contains(Path.Combine(root, "Lordatia.Launcher.exe"), (string)key.GetValue(""));
            }
            finally { p.Kill(); }
        }
    }
}
