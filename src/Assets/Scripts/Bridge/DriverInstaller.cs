/*
 * Finds SteamVR's runtime and config folders through openvrpaths.vrpath, then reads or edits three
 * SteamVR JSON files and the driver's own settings file. Refresh only reads, and reports whether a
 * manifest exists, whether SteamVR is present, whether a folder with this driver's manifest is
 * listed, and whether the tracker roles and the room are written. Register writes the settings and
 * replaces every listed copy of this driver with driverFolder, then sets the eight tracker roles
 * and a room for UniverseId. Remove undoes those SteamVR changes but keeps the settings. Every
 * file change goes through Edit, which rewrites the whole file but keeps keys it does not touch.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>
/// 把 jaldanex 驱动登记到 SteamVR 或移除：openvrpaths.vrpath 的 external_drivers、
/// steamvr.vrsettings 的追踪器角色、chaperone_info.vrchap 的房间，以及驱动自己的设置文件。
/// </summary>
public sealed class DriverInstaller
{
    /// <summary>
    /// OtherCopy means a listed folder has a manifest named jaldanex but is not driverFolder;
    /// Refresh lets Yes win when both kinds are listed.
    /// </summary>
    public enum Registration { No, Yes, OtherCopy }

    public struct Status
    {
        public bool driverPresent;
        public bool steamvrFound;
        public Registration registration;
        public bool roomWritten;
        public bool rolesWritten;

        /// <summary>
        /// Both a manifest (here or in sourceFolder) and an existing SteamVR runtime folder are
        /// needed.
        /// </summary>
        public bool CanAct { get { return driverPresent && steamvrFound; } }
    }

    const string DriverName = "jaldanex";
    const string Manifest = "driver.vrdrivermanifest";
    /// <summary>驱动的宇宙 ID，房间写在这个宇宙下。</summary>
    const string UniverseId = "1785624386";
    /// <summary>追踪器序列号，按包里 3..10 号设备的顺序：髋、左右脚、胸、左右肘、左右膝。</summary>
    static readonly string[] TrackerSerials =
    {
        "jaldanex-waist", "jaldanex-left-foot", "jaldanex-right-foot", "jaldanex-chest",
        "jaldanex-left-elbow", "jaldanex-right-elbow", "jaldanex-left-knee", "jaldanex-right-knee"
    };
    /// <summary>
    /// Paired with TrackerSerials by index in Refresh, Register and Remove, so both arrays must
    /// keep the same length and order.
    /// </summary>
    static readonly string[] TrackerRoles =
    {
        "TrackerRole_Waist", "TrackerRole_LeftFoot", "TrackerRole_RightFoot", "TrackerRole_Chest",
        "TrackerRole_LeftElbow", "TrackerRole_RightElbow", "TrackerRole_LeftKnee", "TrackerRole_RightKnee"
    };
    // 各部位的追踪点数，与 DriverPage 的部位同序。
    static readonly int[] PartPoints = { 1, 2, 1, 2, 2 };

    public static readonly int[] FovChoices = { 60, 70, 80, 90, 100, 110, 120 };

    readonly string driverFolder;
    readonly string sourceFolder;

    public event Action<string> Logged;

    /// <summary>sourceFolder 只在编辑器里给出：登记前先把它复制到 driverFolder。</summary>
    public DriverInstaller(string driverFolder, string sourceFolder)
    {
        this.driverFolder = driverFolder;
        this.sourceFolder = sourceFolder;
    }

    /// <summary>头显和双手 3 个点，再加打开的部位。</summary>
    public static int Points(bool[] parts)
    {
        // Example: parts {true, false, true, false, false} gives 3 + 1 + 1 = 5, and all five parts
        // give 3 + 8 = 11; parts must have no more entries than PartPoints.
        int points = 3;
        for (int part = 0; part < parts.Length; part++)
            if (parts[part]) points += PartPoints[part];
        return points;
    }

    public bool LoadSettings(out int fov, bool[] parts, out int port)
    {
        return DriverSettings.Read(driverFolder, out fov, parts, out port);
    }

    public Status Refresh()
    {
        // A manifest in sourceFolder also counts, because Register copies that folder into
        // driverFolder first.
        var status = new Status
        {
            driverPresent = HasManifest(driverFolder) || (sourceFolder != null && HasManifest(sourceFolder))
        };
        // A missing path file gives null, First then gives null, and steamvrFound stays false.
        JObject paths = ReadJson(VrPathFile);
        string runtime = First(paths, "runtime"), config = First(paths, "config");
        status.steamvrFound = runtime != null && Directory.Exists(runtime);
        if (!status.steamvrFound)
            return status;

        // Listed folders without a jaldanex manifest are ignored.
        foreach (string folder in ExternalDrivers(paths).Where(IsThisDriver))
        {
            if (SameFolder(folder, driverFolder))
                status.registration = Registration.Yes;
            else if (status.registration == Registration.No)
                status.registration = Registration.OtherCopy;
        }
        // Without a config folder, rolesWritten and roomWritten stay false.
        if (config == null)
            return status;

        var trackers = ReadJson(Path.Combine(config, "steamvr.vrsettings"))?["trackers"] as JObject;
        // All eight keys must hold exactly their role, for example
        // "/devices/jaldanex/jaldanex-waist" must be "TrackerRole_Waist"; one missing or different
        // entry makes this false.
        status.rolesWritten = trackers != null
            && Enumerable.Range(0, TrackerSerials.Length).All(i => (string)trackers[DevicePath(TrackerSerials[i])] == TrackerRoles[i]);
        var universes = ReadJson(Path.Combine(config, "chaperone_info.vrchap"))?["universes"] as JArray;
        status.roomWritten = universes != null && universes.Any(u => (string)u["universeID"] == UniverseId);
        return status;
    }

    public void Register(int fov, bool[] parts, int port)
    {
        // Copies every file and keeps subfolders, overwriting files already in driverFolder.
        if (sourceFolder != null)
        {
            foreach (string file in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(driverFolder, Path.GetRelativePath(sourceFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Log("已从 " + sourceFolder + " 复制驱动");
        }

        // The config folder is read before the path file is edited; that edit only replaces
        // external_drivers.
        string config = First(ReadJson(VrPathFile), "config");
        DriverSettings.Write(driverFolder, fov, parts, port);
        Log($"设置已写入 视场角 {fov}° 追踪点 {Points(parts)} 端口 {port}");

        // Dropping every copy and then adding driverFolder leaves exactly one entry; for example,
        // [old jaldanex copy, other driver] becomes [other driver, driverFolder].
        Edit(VrPathFile, true, root =>
        {
            JArray drivers = WithoutThisDriver(root);
            drivers.Add(driverFolder);
            root["external_drivers"] = drivers;
        });
        Log("已登记到 SteamVR " + driverFolder);

        // Without a config folder, the driver is still registered, but roles and room are not
        // written.
        if (config == null)
            return;
        Edit(Path.Combine(config, "steamvr.vrsettings"), true, root =>
        {
            // A missing or non-object trackers value is replaced by an empty object.
            if (!(root["trackers"] is JObject trackers))
                root["trackers"] = trackers = new JObject();
            for (int i = 0; i < TrackerSerials.Length; i++)
                trackers[DevicePath(TrackerSerials[i])] = TrackerRoles[i];
        });
        Log("追踪器角色已写入");

        Edit(Path.Combine(config, "chaperone_info.vrchap"), true, root =>
        {
            // ??= fills jsonid and version only where they are absent, so existing values stay.
            root["jsonid"] ??= "chaperone_info";
            root["version"] ??= 5;
            // Any older room for this universe is dropped first, so one entry remains: standing at
            // the origin with yaw 0 and no collision bounds.
            JArray universes = WithoutUniverse(root);
            universes.Add(new JObject
            {
                ["universeID"] = UniverseId,
                ["standing"] = new JObject { ["translation"] = new JArray(0, 0, 0), ["yaw"] = 0 },
                ["collision_bounds"] = new JArray()
            });
            root["universes"] = universes;
        });
        Log("房间已写入 宇宙 " + UniverseId);
    }

    /// <summary>移除所有副本的登记、角色和房间；设置文件保留。</summary>
    public void Remove()
    {
        JObject paths = ReadJson(VrPathFile);
        // With create false, nothing is written when the path file is missing; copies are matched
        // by manifest name or by folder.
        Edit(VrPathFile, false, root => root["external_drivers"] = WithoutThisDriver(root));
        Log("已从 SteamVR 移除登记");

        string config = First(paths, "config");
        if (config == null)
            return;
        // A file without a trackers object is still rewritten, but nothing is removed from it.
        Edit(Path.Combine(config, "steamvr.vrsettings"), false, root =>
        {
            foreach (string serial in TrackerSerials)
                (root["trackers"] as JObject)?.Remove(DevicePath(serial));
        });
        Log("追踪器角色已移除");
        Edit(Path.Combine(config, "chaperone_info.vrchap"), false, root => root["universes"] = WithoutUniverse(root));
        Log("房间已移除");
    }

    void Log(string line)
    {
        Logged?.Invoke(line);
    }

    // SteamVR 的路径文件：运行时、配置目录和外部驱动列表。
    static string VrPathFile
    {
        get
        {
            // DoNotVerify returns the path even when the folder does not exist, so Edit can create
            // it.
            string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(data, "openvr", "openvrpaths.vrpath");
        }
    }

    static string DevicePath(string serial)
    {
        // Example: "jaldanex-waist" gives "/devices/jaldanex/jaldanex-waist".
        return "/devices/" + DriverName + "/" + serial;
    }

    static bool HasManifest(string folder)
    {
        return File.Exists(Path.Combine(folder, Manifest));
    }

    // 外部驱动目录里的清单写着 jaldanex，即为本驱动的一份副本。
    static bool IsThisDriver(string folder)
    {
        // A folder without a manifest gives null here, which counts as not this driver.
        return (string)ReadJson(Path.Combine(folder, Manifest))?["name"] == DriverName;
    }

    static bool SameFolder(string a, string b)
    {
        // Ignores case and trailing separators, so "C:\Drivers\jaldanex\" equals
        // "c:\drivers\jaldanex"; relative paths are resolved against the current directory.
        return string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'),
            StringComparison.OrdinalIgnoreCase);
    }

    static string[] ExternalDrivers(JObject paths)
    {
        // A missing list or missing file gives an empty array, and null entries are dropped.
        return (paths?["external_drivers"] as JArray)?.Select(folder => (string)folder).Where(folder => folder != null).ToArray()
            ?? Array.Empty<string>();
    }

    JArray WithoutThisDriver(JObject paths)
    {
        // Builds a new array and leaves the one in paths unchanged.
        return new JArray(ExternalDrivers(paths).Where(folder => !IsThisDriver(folder) && !SameFolder(folder, driverFolder)));
    }

    static JArray WithoutUniverse(JObject chaperone)
    {
        var universes = chaperone["universes"] as JArray ?? new JArray();
        // Keeps every entry whose universeID differs, including entries with no ID.
        return new JArray(universes.Where(u => (string)u["universeID"] != UniverseId));
    }

    static string First(JObject paths, string key)
    {
        // A missing key, a value that is not an array, or an empty array gives null.
        return (string)(paths?[key] as JArray)?.FirstOrDefault();
    }

    static JObject ReadJson(string path)
    {
        // A missing file gives null; text that is not valid JSON makes JObject.Parse throw.
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
    }

    // 读、改、写回一个 JSON 文件，改动以外的键保持原样；文件不存在时只在 create 为真时新建。
    static void Edit(string path, bool create, Action<JObject> change)
    {
        JObject root = ReadJson(path);
        if (root == null && !create)
            return;
        root = root ?? new JObject();
        change(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // JToken.ToString writes indented JSON.
        File.WriteAllText(path, root.ToString());
    }
}
