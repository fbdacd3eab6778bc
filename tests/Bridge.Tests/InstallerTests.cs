/*
 * Checks DriverInstaller against a SteamVR layout built under a temporary folder. The constructor
 * points XDG_DATA_HOME at that folder, writes openvr/openvrpaths.vrpath listing one config folder
 * and one runtime folder, and writes a driver manifest. Each test edits those files as needed,
 * runs Register, Remove or Refresh, and reads the JSON back to see what changed. xUnit builds a
 * fresh instance for each test, and Dispose restores the variable and deletes the folder, so no
 * test sees another's files.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>DriverInstaller on a stand-in SteamVR in a temporary folder.</summary>
public class InstallerTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("bridge").FullName;
    /// <summary>
    /// Saved so Dispose can put the variable back; if it was unset this is null, and setting null
    /// removes it again.
    /// </summary>
    readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string config, driverFolder;
    /// <summary>
    /// Five part flags, alternating on and off, so the LoadSettings round trip can tell each
    /// position apart.
    /// </summary>
    readonly bool[] parts = { true, false, true, false, true };

    public InstallerTests()
    {
        config = Path.Combine(home, "config");
        driverFolder = Path.Combine(home, "jaldanex");
        UnityEngine.Application.dataPath = Path.Combine(home, "Bridge_Data");
        // The installer locates openvr/openvrpaths.vrpath through this variable;
        // WithoutSteamVRNothingCanBeDone moves it elsewhere to make SteamVR vanish.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.CreateDirectory(Path.Combine(home, "SteamVR"));
        Directory.CreateDirectory(config);
        // Both entries are arrays; RegisterWithoutConfigFolderOnlyRegisters deletes "config" from
        // this file to get the no-config case.
        WriteJson(Path.Combine(home, "openvr", "openvrpaths.vrpath"),
            new JObject { ["config"] = new JArray(config), ["runtime"] = new JArray(Path.Combine(home, "SteamVR")) });
        // The manifest name matches the folder name and the "/devices/jaldanex/" prefix of the
        // tracker keys checked below.
        MakeDriver(driverFolder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        Directory.Delete(home, true);
    }

    static void WriteJson(string path, JObject json)
    {
        // Parent folders such as openvr/ or bin/ do not exist yet, so they are created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json.ToString());
    }

    static JObject ReadJson(string path) => JObject.Parse(File.ReadAllText(path));

    static void MakeDriver(string folder) =>
        WriteJson(Path.Combine(folder, "driver.vrdrivermanifest"), new JObject { ["name"] = "jaldanex" });

    [Fact]
    public void RegisterWritesEverythingAndSettingsReadBack()
    {
        var installer = new DriverInstaller(driverFolder, null);
        int logged = 0;
        installer.Logged += _ => logged++;
        // Arguments are field of view 100, the part flags and port 41000, all expected back from
        // LoadSettings below.
        installer.Register(100, parts, 41000);

        DriverInstaller.Status status = installer.Refresh();
        Assert.Equal(DriverInstaller.Registration.Yes, status.registration);
        Assert.True(status.CanAct && status.roomWritten && status.rolesWritten);
        // One Register with a config folder present raises Logged four times; the counter pins
        // that number.
        Assert.Equal(4, logged);
        Assert.Equal("TrackerRole_LeftKnee", (string)ReadJson(Path.Combine(config, "steamvr.vrsettings"))["trackers"]["/devices/jaldanex/jaldanex-left-knee"]);

        var loaded = new bool[5];
        Assert.True(installer.LoadSettings(out int fov, loaded, out int port));
        Assert.Equal((100, 41000), (fov, port));
        Assert.Equal(parts, loaded);
        // The port is also readable through DriverSettings alone, without an installer.
        Assert.Equal(41000, DriverSettings.ReadPort());
    }

    [Fact]
    public void RemoveTakesOnlyWhatRegisterWrote()
    {
        // Seeds content Register did not write: another driver entry, an unrelated SteamVR
        // setting, another device's tracker role and a chaperone universe; all must survive
        // Remove.
        string other = Path.Combine(home, "other");
        WriteJson(Path.Combine(other, "driver.vrdrivermanifest"), new JObject { ["name"] = "other" });
        string vrpath = Path.Combine(home, "openvr", "openvrpaths.vrpath");
        JObject paths = ReadJson(vrpath);
        paths["external_drivers"] = new JArray(other);
        WriteJson(vrpath, paths);
        WriteJson(Path.Combine(config, "steamvr.vrsettings"), new JObject
        {
            ["steamvr"] = new JObject { ["enableHomeApp"] = false },
            ["trackers"] = new JObject { ["/devices/other/1"] = "TrackerRole_Waist" }
        });
        WriteJson(Path.Combine(config, "chaperone_info.vrchap"), new JObject { ["universes"] = new JArray(new JObject { ["universeID"] = "7" }) });

        var installer = new DriverInstaller(driverFolder, null);
        installer.Register(90, parts, 40439);
        installer.Remove();

        DriverInstaller.Status status = installer.Refresh();
        Assert.Equal(DriverInstaller.Registration.No, status.registration);
        Assert.False(status.roomWritten || status.rolesWritten);
        // Only the other driver stays in external_drivers once this driver's entry is gone.
        Assert.Equal(new[] { other }, ReadJson(vrpath)["external_drivers"].ToObject<string[]>());
        JObject settings = ReadJson(Path.Combine(config, "steamvr.vrsettings"));
        Assert.False((bool)settings["steamvr"]["enableHomeApp"]);
        Assert.Single((JObject)settings["trackers"]);
        Assert.Equal("7", (string)ReadJson(Path.Combine(config, "chaperone_info.vrchap"))["universes"].Single()["universeID"]);
        // Remove leaves the saved driver settings readable.
        Assert.True(installer.LoadSettings(out _, new bool[5], out _));
    }

    [Fact]
    public void AnotherCopyIsReportedAndReplaced()
    {
        // A second folder with the same driver name, registered first, so the installer at
        // driverFolder sees OtherCopy.
        string copy = Path.Combine(home, "old", "jaldanex");
        MakeDriver(copy);
        new DriverInstaller(copy, null).Register(90, parts, 40439);

        var installer = new DriverInstaller(driverFolder, null);
        Assert.Equal(DriverInstaller.Registration.OtherCopy, installer.Refresh().registration);
        installer.Register(90, parts, 40439);
        Assert.Equal(DriverInstaller.Registration.Yes, installer.Refresh().registration);
        // Registering replaces the old copy, leaving exactly one entry in external_drivers.
        Assert.Equal(new[] { driverFolder }, ReadJson(Path.Combine(home, "openvr", "openvrpaths.vrpath"))["external_drivers"].ToObject<string[]>());
    }

    [Fact]
    public void EditorRegisterCopiesSourceFirst()
    {
        // Target differs from source, the editor case: the target folder does not exist yet.
        string source = Path.Combine(home, "dist", "jaldanex"), target = Path.Combine(home, "editor", "jaldanex");
        MakeDriver(source);
        WriteJson(Path.Combine(source, "bin", "driver.json"), new JObject());

        var installer = new DriverInstaller(target, source);
        // The driver counts as present before Register because the source holds the manifest.
        Assert.True(installer.Refresh().driverPresent);
        installer.Register(90, parts, 40439);
        // Register copied the whole source tree, including files below bin/.
        Assert.True(File.Exists(Path.Combine(target, "bin", "driver.json")));
        Assert.Equal(DriverInstaller.Registration.Yes, installer.Refresh().registration);
    }

    [Fact]
    public void RegisterWithoutConfigFolderOnlyRegisters()
    {
        string vrpath = Path.Combine(home, "openvr", "openvrpaths.vrpath");
        JObject paths = ReadJson(vrpath);
        // Without a config folder there is nowhere for room or role files.
        paths.Remove("config");
        WriteJson(vrpath, paths);

        var installer = new DriverInstaller(driverFolder, null);
        installer.Register(90, parts, 40439);
        DriverInstaller.Status status = installer.Refresh();
        Assert.Equal(DriverInstaller.Registration.Yes, status.registration);
        Assert.False(status.roomWritten || status.rolesWritten);
    }

    [Fact]
    public void WithoutSteamVRNothingCanBeDone()
    {
        // This folder is never created, so no openvrpaths.vrpath is found.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "nowhere"));
        DriverInstaller.Status status = new DriverInstaller(Path.Combine(home, "missing"), null).Refresh();
        Assert.False(status.steamvrFound || status.driverPresent || status.CanAct);
        // Even an existing driver folder cannot be acted on without SteamVR.
        Assert.False(new DriverInstaller(driverFolder, null).Refresh().CanAct);
    }
}
