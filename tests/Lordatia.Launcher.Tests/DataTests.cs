/*
 * The saved data: the profile store and the settings file.
 */
using System.IO;
using Xunit;

public sealed class DataTests
{
    [Fact]
    public void StoreSurvivesSaveAndLoadAndFindsIdsInAnyCase()
    {
        string root = T.NewRoot(false);
        string path = Path.Combine(root, "Profiles", "profiles.json");
        ProfileStore store = new ProfileStore();
        store.Profiles.Add(new ProfileItem { Id = "profile_work_1", Name = "Work", Color = "#E84393", Avatar = "avatar.png", AutoStart = true, CreatedAt = "1700000000" });
        store.Profiles.Add(T.Profile("profile_home_2", false));
        store.DefaultProfileId = "profile_home_2";
        store.Save(path);

        ProfileStore loaded = ProfileStore.Load(path);
        Assert.Equal(new[] { "profile_work_1", "profile_home_2" }, loaded.Profiles.ConvertAll(p => p.Id));
        Assert.Equal("profile_home_2", loaded.DefaultProfileId);
        // FindById is given the id in a different letter case, so this passes only if ids are
        // matched without regard to case.
        ProfileItem work = loaded.FindById("PROFILE_Work_1");
        Assert.Equal("Work", work.Name);
        Assert.Equal("#E84393", work.Color);
        Assert.Equal("avatar.png", work.Avatar);
        Assert.True(work.AutoStart);
        Assert.Equal("1700000000", work.CreatedAt);
        // An empty id must find no profile at all, not the first profile or one with an empty id.
        Assert.Null(loaded.FindById(""));
        // A store file that does not exist is expected to load as an empty store instead of
        // throwing.
        Assert.Empty(ProfileStore.Load(Path.Combine(root, "none.json")).Profiles);
    }

    [Fact]
    public void SettingsKeepTheirDefaultsForKeysTheFileLacks()
    {
        string root = T.NewRoot(false);
        string path = Path.Combine(root, "settings.json");
        // The file sets only two keys, so every other property checked below must keep the value a
        // new ManagerSettings gives it, such as 0 for WindowHeight and true for both auto-update
        // flags.
        File.WriteAllText(path, "{\"CloseToTray\": false, \"WindowWidth\": 700}");

        ManagerSettings s = ManagerSettings.Load(path);
        Assert.False(s.CloseToTray);
        Assert.Equal(700, s.WindowWidth);
        Assert.Equal(0, s.WindowHeight);
        Assert.False(s.StartWithWindows);
        Assert.True(s.AutoUpdateLauncher);
        Assert.True(s.AutoUpdateLordatia);
        Assert.Equal("", s.UpdateUrl);
    }
}
