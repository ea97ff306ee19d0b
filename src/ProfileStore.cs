/*
 * The launcher's saved data: the profile list with its default (Profiles\profiles.json) and the
 * manager's settings (Profiles\settings.json), both written as JSON by the framework's own
 * serializer. A missing file loads as an empty store or as the default settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal sealed class ProfileItem
{
    public string Id = "";
    public string Name = "";
    public string Color = "";
    /// <summary>
    /// A file name inside the profile's folder, or "" for none.
    /// </summary>
    public string Avatar = "";
    public bool AutoStart;
    /// <summary>
    /// Unix seconds, kept as a string.
    /// </summary>
    public string CreatedAt = "";
}

internal sealed class ProfileStore
{
    /// <summary>
    /// The order is the grid's and the tray's order.
    /// </summary>
    public List<ProfileItem> Profiles = new List<ProfileItem>();
    public string DefaultProfileId = "";

    public static ProfileStore Load(string path)
    {
        return JsonFile.Load<ProfileStore>(path);
    }

    public void Save(string path)
    {
        JsonFile.Save(path, this);
    }

    public ProfileItem FindById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return Profiles.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed class ManagerSettings
{
    public bool StartWithWindows = false;
    public bool CloseToTray = true;
    public bool AutoUpdateLauncher = true;
    public bool AutoUpdateLordatia = true;
    /// <summary>
    /// Unscaled client size; 0 means the user never sized the window.
    /// </summary>
    public int WindowWidth = 0;
    public int WindowHeight = 0;
    /// <summary>
    /// Base address of the update feed, which holds lordatia.json and launcher.json.
    /// </summary>
    public string UpdateUrl = "";

    public static ManagerSettings Load(string path)
    {
        return JsonFile.Load<ManagerSettings>(path);
    }

    public void Save(string path)
    {
        JsonFile.Save(path, this);
    }
}

internal static class JsonFile
{
    // The serializer fills a new instance, so a key absent from the file keeps its default.
    public static T Load<T>(string path) where T : class, new()
    {
        if (!File.Exists(path)) return new T();
        return new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path)) ?? new T();
    }

    public static void Save(string path, object value)
    {
        // The first save of a fresh portable folder has no Profiles folder yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(value));
    }
}
