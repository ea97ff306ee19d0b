/*
 * The launcher's work outside the window: profile folders and ids, starting Lordatia isolated in
 * a profile's folders, start-up housekeeping, the lordatia:// and Run registrations, and installing
 * or updating Lordatia and the launcher itself from the update feed named in settings.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class LauncherCore
{
    // Characters Windows refuses in a file name; Path.GetInvalidFileNameChars is shorter on Mono.
    const string InvalidNameChars = "\\/:*?\"<>|";

    public static string GetProfileDir(string portableRoot, string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id == "." || id == "..") return null;
        foreach (char c in id)
        {
            if (c < 32 || InvalidNameChars.IndexOf(c) >= 0) return null;
        }
        return Path.Combine(portableRoot, "Profiles", id);
    }

    public static string SanitizeSlug(string name)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in (name ?? "").ToLowerInvariant())
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
        }
        string slug = sb.ToString();
        if (slug.Length > 32) slug = slug.Substring(0, 32);
        return slug.Trim('-');
    }

    public static Process LaunchProfile(string portableRoot, ProfileItem profile, string arguments)
    {
        string dir = GetProfileDir(portableRoot, profile.Id);
        if (dir == null) throw new InvalidOperationException("The profile id '" + profile.Id + "' is not a valid folder name.");
        string appDir = Path.Combine(portableRoot, "App");
        string exe = Path.Combine(appDir, "Lordatia.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("Lordatia is not installed: " + exe + " is missing.", exe);

        string roaming = Path.Combine(dir, "Roaming"), local = Path.Combine(dir, "Local"), temp = Path.Combine(dir, "Temp");
        Directory.CreateDirectory(roaming);
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(temp);
        ProcessStartInfo psi = new ProcessStartInfo(exe, arguments ?? "");
        psi.UseShellExecute = false;
        psi.WorkingDirectory = appDir;
        psi.EnvironmentVariables["APPDATA"] = roaming;
        psi.EnvironmentVariables["LOCALAPPDATA"] = local;
        psi.EnvironmentVariables["TEMP"] = temp;
        psi.EnvironmentVariables["TMP"] = temp;
        return Process.Start(psi);
    }

    public static void CleanAllProfileTemp(string portableRoot)
    {
        string profiles = Path.Combine(portableRoot, "Profiles");
        if (!Directory.Exists(profiles)) return;
        foreach (string dir in Directory.GetDirectories(profiles))
        {
            string temp = Path.Combine(dir, "Temp");
            if (!Directory.Exists(temp)) continue;
            // Whatever is still in use by a running Lordatia is skipped.
            foreach (string f in Directory.GetFiles(temp))
                try { File.Delete(f); } catch { }
            foreach (string d in Directory.GetDirectories(temp))
                try { Directory.Delete(d, true); } catch { }
        }
    }

    public static void RegisterProtocolHandler(string launcherExe)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\lordatia"))
            {
                key.SetValue("", "URL:Lordatia Protocol");
                key.SetValue("URL Protocol", "");
                using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                    icon.SetValue("", "\"" + launcherExe + "\",0");
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                    command.SetValue("", "\"" + launcherExe + "\" \"%1\"");
            }
        }
        catch { }
    }

    public static void SetAutostart(string launcherExe, bool enabled)
    {
        try
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (enabled) run.SetValue("LordatiaPortable", "\"" + launcherExe + "\" --tray");
                else run.DeleteValue("LordatiaPortable", false);
            }
        }
        catch { }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFileW(string path);

    public static void UnblockFile(string path)
    {
        // .NET Framework's File.Delete refuses a stream path; where there are no streams (Mono, or
        // a file never downloaded) the call fails and nothing changes.
        try { DeleteFileW(path + ":Zone.Identifier"); } catch { }
    }

    // ------------------------------------------------------------ updates

    static string UpdateUrl(string portableRoot)
    {
        return ManagerSettings.Load(Path.Combine(portableRoot, "Profiles", "settings.json")).UpdateUrl;
    }

    /// <summary>
    /// Reads one feed file, {"version": ..., "url": ...}; the url is resolved against the feed
    /// file's own address, so it may be relative or absolute.
    /// </summary>
    static KeyValuePair<Version, Uri> ReadFeed(string updateUrl, string file)
    {
        if (string.IsNullOrEmpty(updateUrl)) throw new InvalidOperationException("No update feed is set (UpdateUrl in Profiles\\settings.json).");
        Uri feed = new Uri(updateUrl + file);
        using (WebClient web = new WebClient())
        {
            Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(web.DownloadString(feed));
            return new KeyValuePair<Version, Uri>(ParseVersion((string)json["version"]), new Uri(feed, (string)json["url"]));
        }
    }

    /// <summary>
    /// Missing parts count as 0, so "1.0.0" and "1.0.0.0" are the same version; an unreadable one
    /// is 0.0.0.0.
    /// </summary>
    static Version ParseVersion(string text)
    {
        Version v;
        if (!Version.TryParse((text ?? "").Trim(), out v)) return new Version(0, 0, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    public static bool EnsureAppReady(string portableRoot, bool autoUpdate)
    {
        string appDir = Path.Combine(portableRoot, "App");
        string exe = Path.Combine(appDir, "Lordatia.exe");
        bool installed = File.Exists(exe);
        if (installed && !autoUpdate) return true;
        try
        {
            KeyValuePair<Version, Uri> entry = ReadFeed(UpdateUrl(portableRoot), "lordatia.json");
            if (installed && entry.Key <= ParseVersion(FileVersionInfo.GetVersionInfo(exe).FileVersion)) return true;

            string zip = appDir + ".download.zip", fresh = appDir + ".new", old = appDir + ".old";
            using (WebClient web = new WebClient()) web.DownloadFile(entry.Value, zip);
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            ZipFile.ExtractToDirectory(zip, fresh);
            File.Delete(zip);
            if (!File.Exists(Path.Combine(fresh, "Lordatia.exe"))) throw new InvalidDataException("The downloaded package holds no Lordatia.exe.");

            // The old App is moved aside first and put back if the new one can't take its place
            // (on Windows a running Lordatia keeps its folder from moving).
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (Directory.Exists(appDir)) Directory.Move(appDir, old);
            try { Directory.Move(fresh, appDir); }
            catch
            {
                if (Directory.Exists(old)) Directory.Move(old, appDir);
                throw;
            }
            try { if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            if (installed) return true;
            MessageBox.Show("Lordatia is not installed and could not be downloaded:\n\n" + ex.Message, "Lordatia Portable", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    public static bool TrySelfUpdate(string launcherExe)
    {
        string fresh = launcherExe + ".new", old = launcherExe + ".old";
        bool movedAside = false;
        try
        {
            string updateUrl = UpdateUrl(Path.GetDirectoryName(launcherExe));
            if (string.IsNullOrEmpty(updateUrl)) return false;
            KeyValuePair<Version, Uri> entry = ReadFeed(updateUrl, "launcher.json");
            if (entry.Key <= ParseVersion(Assembly.GetExecutingAssembly().GetName().Version.ToString())) return false;
            using (WebClient web = new WebClient()) web.DownloadFile(entry.Value, fresh);
            if (File.Exists(old)) File.Delete(old);
            // Windows lets a running exe be renamed, though not deleted or overwritten.
            File.Move(launcherExe, old);
            movedAside = true;
            File.Move(fresh, launcherExe);
            UnblockFile(launcherExe);
            return true;
        }
        catch
        {
            try
            {
                if (movedAside && !File.Exists(launcherExe)) File.Move(old, launcherExe);
                if (File.Exists(fresh)) File.Delete(fresh);
            }
            catch { }
            return false;
        }
    }

    public static void RelaunchSelf(string launcherExe, bool tray)
    {
        ProcessStartInfo psi = new ProcessStartInfo(launcherExe, tray ? "--tray" : "");
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Path.GetDirectoryName(launcherExe);
        Process.Start(psi);
    }

    public static void CleanOldLauncher(string launcherExe)
    {
        try { if (File.Exists(launcherExe + ".old")) File.Delete(launcherExe + ".old"); } catch { }
    }
}
