/*
 * Drives BridgeScreen through its UI the way a user would. The constructor points XDG_DATA_HOME at
 * a temporary folder, writes a driver manifest and driver settings whose port is a loopback UDP
 * socket bound here, then loads Bridge.csv and Bridge.uxml and adds UIDocument before
 * BridgeScreen. Tests click elements by name, advance EngineLoop.Frame where the screen reacts per
 * frame, and read labels and classes; packets the screen sends arrive on that socket. Dispose
 * destroys the object, resets the locale, restores the variable and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;
using Xunit;

/// <summary>BridgeScreen in the engine stand-in, with the real UXML and table, its link on a test socket.</summary>
public class ScreenTests : IDisposable
{
    readonly string home = Directory.CreateTempSubdirectory("bridge").FullName;
    readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Plays the driver's end of the link; bound to port 0 so the system picks a free port, which
    /// goes into the settings.
    /// </summary>
    readonly Socket driver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly GameObject gameObject = new GameObject("Bridge");
    readonly VisualElement root;

    public ScreenTests()
    {
        Application.dataPath = Path.Combine(home, "Bridge_Data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        string driverFolder = Path.Combine(home, "jaldanex");
        Directory.CreateDirectory(driverFolder);
        File.WriteAllText(Path.Combine(driverFolder, "driver.vrdrivermanifest"), "{ \"name\": \"jaldanex\" }");
        driver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // Field of view 90, all parts off, port of the bound socket; written before BridgeScreen
        // is added.
        DriverSettings.Write(driverFolder, 90, new bool[5], ((IPEndPoint)driver.LocalEndPoint).Port);

        LocalizationSettings.LoadStringTable(Path.Combine(AppContext.BaseDirectory, "Bridge.csv"));
        Mouse.current = new Mouse();
        Keyboard.current = new Keyboard();
        gameObject.AddComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset(Path.Combine(AppContext.BaseDirectory, "Bridge.uxml"));
        gameObject.AddComponent<BridgeScreen>();
        root = gameObject.GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("root");
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(gameObject);
        // Resets to the first locale, whose English texts the other tests assert, so a switch to
        // Japanese does not leak.
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        driver.Dispose();
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Dispatches a ClickEvent straight to the element, with no pointer movement.
    /// </summary>
    void Click(string name) => root.Q<VisualElement>(name).SendEvent(new ClickEvent());
    string Text(string name) => root.Q<Label>(name).text;

    [Fact]
    public void TextsComeFromTableAndFollowLocale()
    {
        Assert.Equal("Feet", Text("bridgeDriverPartFeetLabel"));
        Assert.Equal("Hold the pose: both triggers press in 10 s", Text("steamvrConfirmHint"));

        // Labels and button texts follow the locale change without reloading the document, and the
        // root gains "lang-ja".
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Find(l => l.Identifier.Code == "ja");
        Assert.Equal("両足", Text("bridgeDriverPartFeetLabel"));
        Assert.Equal("ドライバー", root.Q<Button>("bridgeDriverBtn").text);
        Assert.True(root.ClassListContains("lang-ja"));
    }

    [Fact]
    public void ConfirmButtonCountsDownAndCancels()
    {
        var button = root.Q<Button>("steamvrConfirmBtn");
        Click("steamvrConfirmBtn");
        // The counting state only shows after a frame runs.
        EngineLoop.Frame();
        Assert.True(button.ClassListContains("is-counting"));
        Assert.Equal("10 s", button.Q<Label>(className: "steamvr-lock-text").text);

        // A second click during the countdown cancels it and restores the button text.
        Click("steamvrConfirmBtn");
        EngineLoop.Frame();
        Assert.False(button.ClassListContains("is-counting"));
        Assert.Equal("Confirm calibration", button.Q<Label>(className: "steamvr-lock-text").text);
    }

    [Fact]
    public void DriverPageStepsFovSwitchesPartsAndFiltersPort()
    {
        Click("bridgeDriverBtn");
        Assert.True(root.ClassListContains("driver-page"));
        // The up button disables at 120°, the top of the range; ten clicks down end at 60°.
        for (int i = 0; i < 10; i++) Click("bridgeDriverFovUp");
        Assert.Equal("120°", Text("bridgeDriverFovValue"));
        Assert.False(root.Q<Button>("bridgeDriverFovUp").enabledSelf);
        for (int i = 0; i < 10; i++) Click("bridgeDriverFovDown");
        Assert.Equal("60°", Text("bridgeDriverFovValue"));

        // Clicking the label, not the box, switches elbows on.
        Click("bridgeDriverPartElbowsLabel");
        Assert.Equal("5", Text("bridgeDriverPointsCount"));
        Assert.True(root.Q<VisualElement>("bridgeDriverPartElbows").ClassListContains("is-checked"));

        var port = root.Q<TextField>("bridgeDriverPort");
        // The field drops every non-digit, so "4x1 5-00" becomes "41500".
        port.value = "4x1 5-00";
        Assert.Equal("41500", port.value);
    }

    [Fact]
    public void InstallShowsInstalledAndRestartsLinkOnNewPort()
    {
        // The SteamVR layout exists only in this test, so Register has somewhere to write.
        Directory.CreateDirectory(Path.Combine(home, "SteamVR"));
        Directory.CreateDirectory(Path.Combine(home, "openvr"));
        File.WriteAllText(Path.Combine(home, "openvr", "openvrpaths.vrpath"),
            $"{{ \"runtime\": [\"{home}/SteamVR\"], \"config\": [\"{home}/config\"] }}");
        // A second socket whose port is typed into the field; after installing, the link restarts
        // and sends here.
        using var moved = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        moved.Bind(new IPEndPoint(IPAddress.Loopback, 0));

        Click("bridgeDriverBtn");
        root.Q<TextField>("bridgeDriverPort").value = ((IPEndPoint)moved.LocalEndPoint).Port.ToString();
        Click("bridgeDriverRegister");
        Assert.Equal("Installed", Text("bridgeDriverState"));
        Assert.True(root.Q<VisualElement>("bridgeDriverStateDot").ClassListContains("is-ok"));
        // Any packet counts: arrival alone shows the link moved to the new port.
        CoreTests.ReceiveUntil(moved, _ => true);
    }

    [Fact]
    public void MouseModeLocksCursorUntilEscape()
    {
        Click("steamvrMouseBtn");
        EngineLoop.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.True(root.ClassListContains("mouse-mode"));
        // The driver button is disabled while mouse mode holds the cursor.
        Assert.False(root.Q<Button>("bridgeDriverBtn").enabledSelf);

        // The key is set first, and the frame lets the screen see the press and unlock.
        Keyboard.current.escapeKey.Set(true);
        EngineLoop.Frame();
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.False(root.ClassListContains("mouse-mode"));
    }

    [Fact]
    public void PressingTriggerInViewReachesDriver()
    {
        // Presses at (45, 140) inside the left controller view, where the test expects the
        // trigger.
        PointerInput.Press(root.Q<ViveControllerView>("steamvrControllerLeft"), new Vector2(45, 140));
        CoreTests.ReceiveUntil(driver, p => CoreTests.Flags(p, BridgeCore.UserLeft) == BridgeCore.ButtonTrigger);
        PointerInput.Release();
        // After release the left user's flags must fall back to zero.
        CoreTests.ReceiveUntil(driver, p => CoreTests.Flags(p, BridgeCore.UserLeft) == 0);
    }
}
