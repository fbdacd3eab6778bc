/*
 * Reads and writes one JSON section of a settings file in the driver folder, using Newtonsoft's
 * JObject. Read fills fov, port and the part flags, and reports whether the file, the section, fov
 * and port are all present. ReadPort calls Read for DriverPage.DriverFolder and falls back to
 * 40439. Write loads the whole file, sets only this section's keys and saves it.
 */
using System.IO;
using Newtonsoft.Json.Linq;

/// <summary>
/// 驱动的设置文件：驱动目录下 resources/settings/default.vrsettings 的 driver_jaldanex 一节，
/// 存视场角、各部位开关和端口。文件名和键名只在这里出现。
/// </summary>
public static class DriverSettings
{
    const int DefaultPort = 40439;
    const string Section = "driver_jaldanex";
    // 部位开关的键名，与 DriverPage 的部位同序。
    static readonly string[] PartKeys = { "Hip", "Feet", "Chest", "Elbows", "Knees" };

    static string FilePath(string driverFolder)
    {
        return Path.Combine(driverFolder, "resources", "settings", "default.vrsettings");
    }

    /// <summary>DriverPage.DriverFolder 的设置文件里写的端口，没有则为 40439。</summary>
    public static int ReadPort()
    {
        // A throwaway array sized to PartKeys is passed only because Read needs somewhere to write
        // the flags.
        return Read(DriverPage.DriverFolder, out _, new bool[PartKeys.Length], out int port) ? port : DefaultPort;
    }

    /// <summary>读回设置；没有文件或缺键时返回 false。</summary>
    public static bool Read(string driverFolder, out int fov, bool[] parts, out int port)
    {
        fov = 0;
        port = DefaultPort;
        string path = FilePath(driverFolder);
        JObject section = File.Exists(path) ? JObject.Parse(File.ReadAllText(path))[Section] as JObject : null;
        // When this returns false, port stays at the default and the parts array is left
        // untouched.
        if (section?["fov"] == null || section["port"] == null)
            return false;

        fov = (int)section["fov"];
        port = (int)section["port"];
        for (int part = 0; part < parts.Length; part++)
            parts[part] = (bool?)section[PartKeys[part]] ?? false;
        return true;
    }

    /// <summary>写入设置；文件里其他的键保持原样。</summary>
    public static void Write(string driverFolder, int fov, bool[] parts, int port)
    {
        string path = FilePath(driverFolder);
        JObject root = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        // A missing section, or one that is not a JSON object, is replaced by a new empty object.
        if (!(root[Section] is JObject section))
            root[Section] = section = new JObject();

        section["fov"] = fov;
        for (int part = 0; part < parts.Length; part++)
            section[PartKeys[part]] = parts[part];
        section["port"] = port;

        // Creates resources/settings when it does not exist, so the first write to a new driver
        // folder succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, root.ToString());
    }
}
