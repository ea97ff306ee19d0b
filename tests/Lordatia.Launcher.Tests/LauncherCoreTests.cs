/*
 * LauncherCore's rules: profile folder names, start-up housekeeping, the registry entries, and
 * installing and updating from a feed laid out by the test as a file:// folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using Xunit;

public sealed class LauncherCoreTests
{
    [Fact]
    public void UnsafeIdsGetNoFolderAndSlugsMakeSafeIds()
    {
        // Each id here is null, blank, a dot name, or holds a path separator, a drive colon, a
        // wildcard or a tab, and GetProfileDir must give null for each one, so no id can name a
        // folder outside Profiles.
        foreach (string id in new[] { null, "", " ", ".", "..", "a\\b", "a/b", "c:x", "a*b", "a\tb" })
            Assert.Null(LauncherCore.GetProfileDir("/root", id));
        // A plain id maps straight to root/Profiles/id.
        Assert.Equal(Path.Combine("/root", "Profiles", "profile_x_1"), LauncherCore.GetProfileDir("/root", "profile_x_1"));

        // Worked example: the outer spaces are dropped, letters are lower-cased, and the space,
        // the slash and " #" each become one dash, while the trailing "!!" vanishes.
        Assert.Equal("my-work-profile-2", LauncherCore.SanitizeSlug("  My Work/Profile #2!! "));
        // Cut to 32 characters, the dash the cut leaves at the end is dropped.
        Assert.Equal(new string('a', 31), LauncherCore.SanitizeSlug(new string('a', 31) + " bc"));
        // Whatever the slug keeps of a name made of path characters, the id built from it must
        // still be one that GetProfileDir accepts.
        Assert.NotNull(LauncherCore.GetProfileDir("/root", "profile_" + LauncherCore.SanitizeSlug("..\\C:*?") + "_1"));
    }

    [Fact]
    public void CleaningEmptiesOnlyEachProfilesTemp()
    {
        string root = T.NewRoot(false);
        // Temp gets a nested folder and a file, and Roaming and avatar.png sit beside it to show
        // that only Temp's contents go.
        string temp = Path.Combine(root, "Profiles", "p1", "Temp");
        Directory.CreateDirectory(Path.Combine(temp, "sub"));
        File.WriteAllText(Path.Combine(temp, "sub", "x.tmp"), "x");
        File.WriteAllText(Path.Combine(temp, "y.tmp"), "y");
        Directory.CreateDirectory(Path.Combine(root, "Profiles", "p1", "Roaming"));
        File.WriteAllText(Path.Combine(root, "Profiles", "p1", "avatar.png"), "a");

        LauncherCore.CleanAllProfileTemp(root);
        // GetFileSystemEntries would throw if Temp itself were gone, so this also checks that the
        // folder is kept and only emptied.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
        Assert.True(Directory.Exists(Path.Combine(root, "Profiles", "p1", "Roaming")));
        Assert.True(File.Exists(Path.Combine(root, "Profiles", "p1", "avatar.png")));
    }

    [Fact]
    public void ProtocolAndAutostartEntriesAreWrittenAndRemoved()
    {
        string exe = Path.Combine(T.NewRoot(false), "Lordatia.Launcher.exe");
        // The entries are read back from HKEY_CURRENT_USER\Software\Classes\lordatia, which makes
        // the lordatia: scheme open this exe.
        LauncherCore.RegisterProtocolHandler(exe);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\lordatia"))
        {
            Assert.Equal("URL:Lordatia Protocol", key.GetValue(""));
            Assert.Equal("", key.GetValue("URL Protocol"));
            // The icon is the exe's first icon, and the open command passes the link to the exe as
            // one quoted argument, "%1".
            Assert.Equal("\"" + exe + "\",0", key.OpenSubKey("DefaultIcon").GetValue(""));
            Assert.Equal("\"" + exe + "\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
        }
        string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        LauncherCore.SetAutostart(exe, true);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Equal("\"" + exe + "\" --tray", key.GetValue("LordatiaPortable"));
        LauncherCore.SetAutostart(exe, false);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run))
            Assert.Null(key.GetValue("LordatiaPortable"));
    }

    /// <summary>
    /// Lays out a feed in its own folder, points root's settings at it and returns the folder. The
    /// zip holds the stand-in and a marker file named after the version.
    /// </summary>
    internal static string Feed(string root, string version)
    {
        // The zip is built from pack and pack is deleted afterwards, so only zips and
        // lordatia.json stay in the feed folder.
        string feed = Path.Combine(root, "feed"), pack = Path.Combine(root, "pack");
        Directory.CreateDirectory(feed);
        Directory.CreateDirectory(pack);
        File.Copy(Path.Combine(T.Repo, "build", "lordatia", "Lordatia.exe"), Path.Combine(pack, "Lordatia.exe"), true);
        File.WriteAllText(Path.Combine(pack, version + ".txt"), version);
        string zip = Path.Combine(feed, "Lordatia-" + version + ".zip");
        // ZipFile.CreateFromDirectory throws if the target file exists, so a second call with the
        // same version first deletes the zip made before.
        if (File.Exists(zip)) File.Delete(zip);
        ZipFile.CreateFromDirectory(pack, zip);
        Directory.Delete(pack, true);
        // The url is relative to the feed; for example, version 1.0.1 writes {"version": "1.0.1",
        // "url": "Lordatia-1.0.1.zip"}.
        File.WriteAllText(Path.Combine(feed, "lordatia.json"), "{\"version\": \"" + version + "\", \"url\": \"Lordatia-" + version + ".zip\"}");
        new ManagerSettings { UpdateUrl = new Uri(feed).AbsoluteUri + "/" }.Save(Path.Combine(root, "Profiles", "settings.json"));
        return feed;
    }

    [Fact]
    public void AMissingAppIsInstalledFromTheFeed()
    {
        string root = T.NewRoot(false);
        // NewRoot always creates App, so deleting it here leaves no installed app.
        Directory.Delete(Path.Combine(root, "App"));
        Feed(root, "1.0.0");
        Assert.True(LauncherCore.EnsureAppReady(root, false));
        Assert.True(File.Exists(Path.Combine(root, "App", "Lordatia.exe")));
        Assert.True(File.Exists(Path.Combine(root, "App", "1.0.0.txt")));
    }

    [Fact]
    public void AnInstalledAppIsReplacedOnlyByANewerVersionWhenUpdating()
    {
        string root = T.NewRoot(true);
        string marker = Path.Combine(root, "App", "installed.txt");
        File.WriteAllText(marker, "");
        Feed(root, "1.0.1");
        // Without the update flag, even a newer feed leaves the installed app alone, which the
        // marker still being there proves.
        Assert.True(LauncherCore.EnsureAppReady(root, false));
        Assert.True(File.Exists(marker));
        Feed(root, "1.0.0");
        // Updating against an older feed must also keep the app.
        Assert.True(LauncherCore.EnsureAppReady(root, true));
        Assert.True(File.Exists(marker));

        Feed(root, "1.0.1");
        // Only an update to a newer version replaces App as a whole: the marker is gone, the new
        // version's file is there, and no App.old folder is left behind.
        Assert.True(LauncherCore.EnsureAppReady(root, true));
        Assert.False(File.Exists(marker));
        Assert.True(File.Exists(Path.Combine(root, "App", "1.0.1.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "App.old")));
    }

    [Fact]
    public void AnUnreachableFeedKeepsTheInstalledApp()
    {
        string root = T.NewRoot(true);
        // The feed folder is deleted, but settings.json still points at it, so the check cannot
        // reach the feed and must still report the existing app as ready.
        Directory.Delete(Feed(root, "2.0.0"), true);
        Assert.True(LauncherCore.EnsureAppReady(root, true));
        Assert.True(File.Exists(Path.Combine(root, "App", "Lordatia.exe")));
    }

    [Fact]
    public void ANewerLauncherReplacesTheExeAndTheOldOneIsCleanedUp()
    {
        string root = T.NewRoot(false);
        string exe = Path.Combine(root, "Lordatia.Launcher.exe");
        File.WriteAllText(exe, "running");
        string feed = Feed(root, "1.0.0");
        File.WriteAllText(Path.Combine(feed, "Lordatia.Launcher.exe"), "newer");
        File.WriteAllText(Path.Combine(feed, "launcher.json"), "{\"version\": \"1.0.0\", \"url\": \"Lordatia.Launcher.exe\"}");
        // A feed version of 1.0.0 must not count as newer, so the exe keeps its text.
        Assert.False(LauncherCore.TrySelfUpdate(exe));
        Assert.Equal("running", File.ReadAllText(exe));

        File.WriteAllText(Path.Combine(feed, "launcher.json"), "{\"version\": \"99.0\", \"url\": \"Lordatia.Launcher.exe\"}");
        // With 99.0 the exe is replaced by the feed's copy and the running file is kept as exe +
        // ".old" until CleanOldLauncher removes it.
        Assert.True(LauncherCore.TrySelfUpdate(exe));
        Assert.Equal("newer", File.ReadAllText(exe));
        Assert.Equal("running", File.ReadAllText(exe + ".old"));
        LauncherCore.CleanOldLauncher(exe);
        Assert.False(File.Exists(exe + ".old"));
    }
}
