/*
 * Runs a small windowed panel that turns on-screen controllers, mouse and keyboard into controller
 * input held by a BridgeCore, which a BridgeLink serves on the port stored in driver settings.
 * Each Update runs TickMouse, then RefreshPanel, then the driver page tick, then the driver button
 * refresh. Mouse mode keeps a few flags (opening, closing, action menu, pending close) and times
 * them against the right-hand menu button, so no two menu presses overlap. DriverPage edits the
 * driver settings, polls the installer status on a background task and calls back after a write so
 * the link restarts. Strings resolves text from the Bridge table for the selected locale and falls
 * back to the key.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

/// <summary>
/// 遥控器界面：面板上的左右两只控制器、确认校准按钮、鼠标模式和驱动页。
/// 鼠标模式下鼠标移动转为转向或触控板，左键是扳机，滚轮在菜单姿态下推触控板，
/// Q 切换菜单姿态，E 切换动作菜单，Esc 交回跟踪。
/// </summary>
[RequireComponent(typeof(UIDocument))]
public sealed class BridgeScreen : MonoBehaviour
{
    /// <summary>
    /// Window size in pixels, requested in Awake.
    /// </summary>
    public const int WindowWidth = 480;
    public const int WindowHeight = 720;
    public const int LayoutWidth = 480;
    public const int LayoutHeight = 720;

    /// <summary>
    /// The panel counts as receiving only while core.TrackerAge is under half a second.
    /// </summary>
    const double TrackerFreshSeconds = 0.5;
    const int FrameRate = 60;
    /// <summary>
    /// Length of a menu or touchpad tap. It is also the minimum gap after a menu release before a
    /// deferred action-menu close may press again.
    /// </summary>
    const double MenuTapSeconds = 0.2;
    /// <summary>
    /// A menu press this long toggles the action menu, both for E and for the deferred close.
    /// </summary>
    const double MenuHoldSeconds = 1;
    /// <summary>
    /// Mouse counts that move the virtual touchpad from centre to edge: a 60-count move shifts the
    /// pad by 0.5.
    /// </summary>
    const float PadRangeCounts = 120f;

    // Counted in frames, not seconds.
    const int MouseSkipFrames = 2;

    const uint TriggerBit = BridgeCore.ButtonTrigger;
    const uint MenuBit = BridgeCore.ButtonMenu;
    const uint TouchpadBit = BridgeCore.ButtonTrackpadTouch;
    /// <summary>
    /// Covers both click and touch, so a single release clears both.
    /// </summary>
    const uint TouchpadBits = BridgeCore.ButtonTrackpadClick | BridgeCore.ButtonTrackpadTouch;

    BridgeCore core;
    BridgeLink link;

    VisualElement root;
    readonly ViveControllerView[] controllers = new ViveControllerView[2];
    Label mouseText;
    Label confirmText;
    Label status;
    VisualElement confirmFill;
    VisualElement statusDot;
    Button confirmButton;
    Button mouseButton;
    Button driverButton;

    DriverPage driverPage;

    bool mouseMode;
    int mouseSkip;
    bool actionMenu;                     // the E menu is open; mouse movement drives the touchpad
    bool actionClosePending;             // the E menu still has to be closed once the menu button is free
    bool menuOpening;                    // Q set the menu pose, waiting for it to settle
    bool menuClosing;                    // Q pressed the menu button to leave the menu pose
    /// <summary>
    /// Time of the last seen menu release. Negative infinity lets the first deferred close fire
    /// without waiting.
    /// </summary>
    double menuReleasedAt = double.NegativeInfinity;
    /// <summary>
    /// Menu state seen on the previous TickMouse, used to detect the release edge.
    /// </summary>
    bool menuWasPressing;
    Vector2 pad;                         // virtual touchpad position, ±1
    bool triggerRight;                   // the hand holding the look trigger

    void Awake()
    {
        // Update must keep running when the window loses focus, so the link, the driver polling
        // and the focus check in TickMouse go on.
        Application.runInBackground = true;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = FrameRate;
        Screen.SetResolution(WindowWidth, WindowHeight, FullScreenMode.Windowed);

        // The language is chosen here, before OnEnable fills in the texts and logs the selected
        // locale.
        ApplyCommandLineLanguage();

        core = new BridgeCore();
        // RestartLink repeats this construction after the driver page writes settings.
        link = new BridgeLink(core, DriverSettings.ReadPort());
    }

    /// <summary>
    /// Reads -language= flags. The last recognised flag wins, and zh-CN maps to the zh-Hans locale
    /// code. If no available locale has that code, the selection is left unchanged.
    /// </summary>
    static void ApplyCommandLineLanguage()
    {
        string language = null;
        foreach (string argument in Environment.GetCommandLineArgs())
        {
            switch (argument)
            {
            case "-language=en":
                language = "en";
                break;
            case "-language=zh-CN":
                language = "zh-Hans";
                break;
            case "-language=ja":
                language = "ja";
                break;
            }
        }
        if (language == null)
            return;

        foreach (Locale locale in LocalizationSettings.AvailableLocales.Locales)
        {
            if (locale.Identifier.Code == language)
                LocalizationSettings.SelectedLocale = locale;
        }
    }

    void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("root");

        // WirePanel runs first because it fills the fields RefreshDriverButton and RefreshPanel
        // use. driverPage must exist before RefreshTexts and Update touch it.
        WirePanel();

        // RestartLink is the settings-written callback, so installing or removing the driver
        // rebuilds the link on the newly stored port.
        driverPage = new DriverPage(
            root, new DriverInstaller(DriverPage.DriverFolder, DriverPage.SourceFolder), RestartLink);
        driverButton = root.Q<Button>("bridgeDriverBtn");
        driverButton.clicked += () =>
        {
            // The button is refreshed at once instead of waiting for the next Update.
            driverPage.SetVisible(!driverPage.Visible);
            RefreshDriverButton();
        };

        RefreshTexts();
        BridgeLog.Write("语言 " + LocalizationSettings.SelectedLocale.Identifier.Code
                        + " · 文字 " + Strings.Get("Bridge.Status.WaitingData"));
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    void OnLocaleChanged(Locale locale)
    {
        RefreshTexts();
    }

    void OnDestroy()
    {
        // Restores the cursor in case the screen goes away while mouse mode holds it locked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        link?.Dispose();
    }

    void Update()
    {
        // TickMouse runs first, so RefreshPanel reads core state after this frame's mouse and
        // keyboard input.
        TickMouse();
        RefreshPanel();
        driverPage.Tick();
        RefreshDriverButton();
    }

    void RestartLink()
    {
        link.Dispose();
        link = new BridgeLink(core, DriverSettings.ReadPort());
    }

    void RefreshDriverButton()
    {
        // The page can't be toggled in mouse mode. The button is highlighted only while the page
        // is closed and registration is not Yes.
        SetEnabled(driverButton, !mouseMode);
        driverButton.EnableInClassList("is-primary", !driverPage.Visible &&
            driverPage.Status.registration != DriverInstaller.Registration.Yes);
        string label = Strings.Get(driverPage.Visible ? "Bridge.Driver.Back" : "Bridge.Driver.Open");
        // The text is assigned only on change because this runs every frame.
        if (driverButton.text != label)
            driverButton.text = label;
    }

    void WirePanel()
    {
        confirmButton = root.Q<Button>("steamvrConfirmBtn");
        confirmFill = confirmButton.Q<VisualElement>(className: "steamvr-lock-fill");
        confirmText = confirmButton.Q<Label>(className: "steamvr-lock-text");
        confirmButton.clicked += core.ToggleConfirmCalibration;

        mouseButton = root.Q<Button>("steamvrMouseBtn");
        mouseText = root.Q<Label>("steamvrMouseText");
        mouseButton.clicked += EnterMouse;

        status = root.Q<Label>("bridgeStatus");
        statusDot = root.Q<VisualElement>("bridgeStatusDot");

        // Index 0 is the left view and index 1 the right. userRight is declared inside the loop,
        // so each handler captures its own value.
        for (int controller = 0; controller < 2; controller++)
        {
            bool userRight = controller == 1;
            ViveControllerView view = root.Q<ViveControllerView>(userRight ? "steamvrControllerRight" : "steamvrControllerLeft");
            view.ButtonChanged += (bit, down) => core.SetPanelButton(userRight, bit, down);
            view.TrackpadMoved += position => core.SetPanelTrackpad(userRight, position);
            controllers[controller] = view;
        }
    }

    void RefreshTexts()
    {
        ApplyTexts(root);
        driverPage.RefreshTexts();
        RefreshDriverButton();
    }

    /// <summary>
    /// Static, so any root with these named elements can be labelled. The hint gets the calibration
    /// length rounded to whole seconds.
    /// </summary>
    public static void ApplyTexts(VisualElement root)
    {
        root.EnableInClassList("lang-ja", Strings.IsJapanese);
        root.Q<Button>("steamvrConfirmBtn").Q<Label>(className: "steamvr-lock-text").text =
            Strings.Get("Main.SteamVR.VRChat.Confirm");
        root.Q<Label>("steamvrConfirmHint").text = string.Format(
            Strings.Get("Bridge.VRChat.Confirm.Hint"),
            Mathf.RoundToInt(BridgeCore.ConfirmCalibrationSeconds));
        root.Q<Label>("steamvrMouseText").text = Strings.Get("Main.SteamVR.Mouse.Enter");

        root.Q<Label>("bridgeStatus").text = Strings.Get("Bridge.Status.WaitingData");
        root.Q<Label>("bridgeMouseBanner").text = Strings.Get("Bridge.Mouse.Banner");
        root.Q<Label>("bridgeMouseRelease").text = Strings.Get("Bridge.Mouse.Release");
        root.Q<Label>("bridgeStateLookTitle").text = Strings.Get("Bridge.Mouse.Look");
        root.Q<Label>("bridgeStateLookShortcut").text = Strings.Get("Bridge.Mouse.Look.Shortcut");
        root.Q<Label>("bridgeStateQuickTitle").text = Strings.Get("Bridge.Mouse.Quick");
        root.Q<Label>("bridgeStateActionTitle").text = Strings.Get("Bridge.Mouse.Action");
        root.Q<Button>("bridgeDriverBtn").text = Strings.Get("Bridge.Driver.Open");

        DriverPage.ApplyTexts(root);
    }

    void RefreshPanel()
    {
        bool live = core.TrackerAge < TrackerFreshSeconds;

        for (int controller = 0; controller < 2; controller++)
            controllers[controller].Refresh(core.SentButtons(controller == 1));

        // 确认校准倒计时：填充条随已过去的时间变宽。
        bool counting = core.IsConfirmCalibrationCounting;
        confirmButton.EnableInClassList("is-counting", counting);
        // Example: if the total were 5 seconds with 1.2 left, the label shows 2 and the fill is 76
        // percent wide.
        if (counting)
        {
            float left = core.ConfirmCalibrationSecondsLeft;
            SetText(confirmText, string.Format(Strings.Get("Main.SteamVR.Lock.Counting"), Mathf.CeilToInt(left)));
            float done = 1f - left / BridgeCore.ConfirmCalibrationSeconds;
            confirmFill.style.width = new Length(100f * done, LengthUnit.Percent);
        }
        else
        {
            SetText(confirmText, Strings.Get("Main.SteamVR.VRChat.Confirm"));
        }

        // The menu pose can outlast mouse mode, for example when focus loss released the mouse.
        // The mouse button then shows the resume text and is marked locked.
        bool onResumePose = !mouseMode && core.MouseMenuPose;
        mouseButton.EnableInClassList("is-locked", onResumePose);
        SetText(mouseText, Strings.Get(onResumePose ? "Bridge.Mouse.Resume" : "Main.SteamVR.Mouse.Enter"));

        statusDot.EnableInClassList("is-connected", live);
        // Receiving when data is fresh. Otherwise "not installed" when registration is No, else
        // waiting.
        SetText(status, Strings.Get(live ? "Bridge.Status.Receiving"
            : driverPage.Status.registration == DriverInstaller.Registration.No ? "Bridge.Status.NotInstalled"
            : "Bridge.Status.WaitingData"));
    }

    static void SetText(Label label, string text)
    {
        if (label.text != text)
            label.text = text;
    }

    static void SetEnabled(VisualElement element, bool enabled)
    {
        if (element.enabledSelf != enabled)
            element.SetEnabled(enabled);
    }

    // 鼠标模式
    void EnterMouse()
    {
        if (mouseMode)
            return;
        mouseMode = true;
        // Mouse delta is discarded for the first two frames after the cursor locks, and the
        // virtual pad restarts centred.
        mouseSkip = MouseSkipFrames;
        pad = Vector2.zero;
        core.SetMouseAim(true);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        root.AddToClassList("mouse-mode");
    }

    void ReleaseMouse()
    {
        mouseMode = false;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        root.RemoveFromClassList("mouse-mode");
        // Both triggers and the right touchpad bits are released, so nothing stays held once input
        // stops coming from the mouse.
        core.SetPanelButton(false, TriggerBit, false);
        core.SetPanelButton(true, TriggerBit, false);
        core.SetPanelButton(true, TouchpadBits, false);
        // An open action menu is not closed here. The flag lets TickMouse hold the menu button
        // once it is free.
        if (actionMenu)
        {
            actionMenu = false;
            actionClosePending = true;
        }
        if (menuOpening)
        {
            menuOpening = false; // 鼠标先回来了：自动打开的菜单姿态一并收掉
            core.SetMouseMenuPose(false);
        }
        // Aim stays on while the pose is still held, which RefreshPanel shows as the resume state.
        if (!core.MouseMenuPose)
            core.SetMouseAim(false);
    }

    void HandBackToTracking()
    {
        // Clearing menuClosing keeps a later release edge from running its teardown. The pose is
        // dropped before ReleaseMouse checks core.MouseMenuPose.
        menuOpening = false;
        menuClosing = false;
        core.SetMouseMenuPose(false);
        ReleaseMouse();
    }

    void PressMenu(double seconds)
    {
        // Setting menuWasPressing lets the next TickMouse see a release edge even if the timed
        // press has already ended by then.
        core.PressFor(true, MenuBit, seconds);
        menuWasPressing = true;
    }

    void TickMouse()
    {
        // This part runs outside mouse mode too, so a release and a deferred close are still
        // handled after the mouse is handed back.
        double now = BridgeClock.Now;
        bool menuDown = core.IsPressing(true, MenuBit);
        if (menuWasPressing && !menuDown)
        {
            menuReleasedAt = now;
            // The release of the closing Q tap is what ends the menu pose. Aim stays on if mouse
            // mode is still active.
            if (menuClosing)
            {
                menuClosing = false; // 关菜单那一下松开了：再把菜单姿态收掉
                core.SetMouseMenuPose(false);
                if (!mouseMode)
                    core.SetMouseAim(false);
            }
        }
        menuWasPressing = menuDown;
        // Example: a release at 10.0 allows the deferred close from 10.2. The local menuDown
        // blocks Q and E for the rest of this frame.
        if (actionClosePending && !menuDown && now >= menuReleasedAt + MenuTapSeconds)
        {
            actionClosePending = false;
            PressMenu(MenuHoldSeconds);
            menuDown = true;
        }

        if (!mouseMode)
            return;

        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        // Losing the mouse device or focus only releases the mouse and leaves an established pose.
        // Esc also drops the pose.
        if (mouse == null || !Application.isFocused)
        {
            ReleaseMouse();
            return;
        }
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
        {
            HandBackToTracking();
            return;
        }

        // 鼠标移动：动作菜单里推触控板，菜单姿态下瞄准，其余时候转向。
        Vector2 delta = mouse.delta.ReadValue();
        if (mouseSkip > 0)
        {
            mouseSkip--;
            delta = Vector2.zero;
        }
        if (actionMenu)
        {
            // From (0.5, 0), a further 90 counts right gives 1.25, which is clamped to (1, 0).
            pad = Vector2.ClampMagnitude(pad + delta / PadRangeCounts, 1f);
            core.SetPanelTrackpad(true, pad);
        }
        else if (core.MouseMenuPose)
            core.AddMouseAim(delta);
        else
            core.AddMouseLook(delta);

        float wheel = mouse.scroll.ReadValue().y;
        // In the menu pose, each wheel step briefly touches the top or bottom edge of the right
        // touchpad. The wheel is ignored while the action menu owns the pad.
        if (wheel != 0f && core.MouseMenuPose && !actionMenu)
        {
            core.SetPanelTrackpad(true, new Vector2(0f, Mathf.Sign(wheel)));
            core.PressFor(true, TouchpadBit, MenuTapSeconds);
        }
        if (mouse.leftButton.wasPressedThisFrame)
        {
            // The trigger goes to the right hand while the action menu is open, else to the left.
            // The hand is remembered so the release reaches the same hand even if E toggled the
            // menu mid-press.
            triggerRight = actionMenu;
            core.SetPanelButton(triggerRight, TriggerBit, true);
        }
        if (mouse.leftButton.wasReleasedThisFrame)
            core.SetPanelButton(triggerRight, TriggerBit, false);

        bool toggleQuickMenu = keyboard != null && keyboard.qKey.wasPressedThisFrame;
        bool toggleActionMenu = keyboard != null && keyboard.eKey.wasPressedThisFrame;

        // Once the requested pose settles, one menu tap opens the menu. Clearing menuOpening keeps
        // it to a single tap.
        if (menuOpening && core.MouseMenuPoseSettled)
        {
            menuOpening = false;
            PressMenu(MenuTapSeconds);
            menuDown = true;
        }
        // Q and E are ignored while a menu press runs, a deferred close waits, or the pose is
        // settling. With the pose held, Q taps menu and the pose drops on that tap's release.
        // Otherwise Q asks for the pose and waits only if core accepted it.
        if (toggleQuickMenu && !menuDown && !actionClosePending && !menuOpening)
        {
            if (core.MouseMenuPose)
            {
                menuClosing = true;
                PressMenu(MenuTapSeconds);
                menuDown = true;
            }
            else
            {
                core.SetMouseMenuPose(true);
                menuOpening = core.MouseMenuPose;
            }
        }
        if (toggleActionMenu && !menuDown && !actionClosePending && !menuOpening)
        {
            // E recentres the pad and holds the touchpad touch only while the action menu is open.
            actionMenu = !actionMenu;
            pad = Vector2.zero;
            core.SetPanelTrackpad(true, pad);
            core.SetPanelButton(true, TouchpadBit, actionMenu);
            PressMenu(MenuHoldSeconds);
        }
    }
}

/// <summary>驱动页：视场角、跟踪部位、端口，以及驱动的登记和移除。</summary>
public sealed class DriverPage
{
    /// <summary>
    /// Minimum seconds between background status reads started by Tick.
    /// </summary>
    const double RefreshSeconds = 1;
    const int DefaultPort = 40439;

    /// <summary>
    /// Same order as the parts array and the element names. Hip and Feet start switched on.
    /// </summary>
    static readonly string[] PartNames = { "Hip", "Feet", "Chest", "Elbows", "Knees" };

    readonly VisualElement root;
    readonly VisualElement stateDot;
    readonly DriverInstaller installer;
    readonly Action settingsWritten;

    readonly Label state;
    readonly Label fovValue;
    readonly Label pointsCount;
    readonly Button fovDown;
    readonly Button fovUp;
    readonly Button register;
    readonly Button remove;
    readonly VisualElement[] partSwitches;
    readonly TextField port;

    int fov = 90;
    readonly bool[] parts = { true, true, false, false, false };

    double nextRefresh;
    /// <summary>
    /// At most one background read is in flight; null when there is none.
    /// </summary>
    System.Threading.Tasks.Task<DriverInstaller.Status> reading;

    public bool Visible { get; private set; }
    public DriverInstaller.Status Status { get; private set; }

    public static string DriverFolder
    {
        get
        {
            // A built player keeps the driver folder beside the data folder. The editor uses
            // folders under Driver next to Assets, and only the editor has a source folder.
            if (!Application.isEditor)
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "jaldanex");
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Driver", "editor", "jaldanex"));
        }
    }

    public static string SourceFolder
    {
        get
        {
            if (!Application.isEditor)
                return null;
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Driver", "dist", "jaldanex"));
        }
    }

    public DriverPage(VisualElement root, DriverInstaller installer, Action settingsWritten)
    {
        this.root = root;
        this.installer = installer;
        this.settingsWritten = settingsWritten;

        stateDot = root.Q<VisualElement>("bridgeDriverStateDot");
        state = root.Q<Label>("bridgeDriverState");
        fovValue = root.Q<Label>("bridgeDriverFovValue");
        fovDown = root.Q<Button>("bridgeDriverFovDown");
        fovUp = root.Q<Button>("bridgeDriverFovUp");
        pointsCount = root.Q<Label>("bridgeDriverPointsCount");
        partSwitches = new VisualElement[PartNames.Length];
        for (int part = 0; part < PartNames.Length; part++)
            partSwitches[part] = root.Q<VisualElement>("bridgeDriverPart" + PartNames[part]);
        port = root.Q<TextField>("bridgeDriverPort");
        register = root.Q<Button>("bridgeDriverRegister");
        remove = root.Q<Button>("bridgeDriverRemove");

        installer.Logged += line => BridgeLog.Write("驱动 " + line);

        fovDown.clicked += () => StepFov(-1);
        fovUp.clicked += () => StepFov(1);
        for (int i = 0; i < partSwitches.Length; i++)
        {
            // The index is copied so each handler toggles its own part.
            int part = i;
            partSwitches[i].RegisterCallback<ClickEvent>(_ =>
            {
                parts[part] = !parts[part];
                ShowSettings();
            });
        }
        port.RegisterValueChangedCallback(ev =>
        {
            // Non-digits are stripped without raising the event again: 40a439 becomes 40439.
            string text = System.Text.RegularExpressions.Regex.Replace(ev.newValue ?? "", "[^0-9]", "");
            if (text != ev.newValue)
                port.SetValueWithoutNotify(text);
        });
        // Register gets a copy of parts, so later toggles don't change what was passed.
        register.clicked += () => Act(() => installer.Register(fov, (bool[])parts.Clone(), Port()));
        remove.clicked += () => Act(installer.Remove);

        // The first status is read synchronously, so the screen has one from the first frame.
        Status = installer.Refresh();
    }

    public void SetVisible(bool visible)
    {
        if (visible == Visible)
            return;
        Visible = visible;
        root.EnableInClassList("driver-page", visible);
        if (!visible)
            return;
        // 打开时读回已写入的设置。
        bool[] loadedParts = new bool[parts.Length];
        // Loaded values go to a scratch array and apply only if LoadSettings succeeds, so a failed
        // load keeps the current choices.
        if (installer.LoadSettings(out int loadedFov, loadedParts, out int loadedPort))
        {
            fov = loadedFov;
            Array.Copy(loadedParts, parts, parts.Length);
            port.SetValueWithoutNotify(loadedPort.ToString());
        }
        ShowSettings();
        RefreshStatus();
    }

    public void Tick()
    {
        if (reading != null && reading.IsCompleted)
        {
            // A faulted read is logged and the previous Status is kept.
            if (reading.IsFaulted)
                BridgeLog.Write("驱动 状态读取失败 " + reading.Exception.GetBaseException().Message);
            else
            {
                Status = reading.Result;
                ShowStatus();
            }
            reading = null;
        }
        if (reading == null && BridgeClock.Now >= nextRefresh)
        {
            // The next read is due one second after this one starts, and only once the previous
            // read has been collected.
            nextRefresh = BridgeClock.Now + RefreshSeconds;
            reading = System.Threading.Tasks.Task.Run(() => installer.Refresh());
        }
    }

    public void RefreshTexts()
    {
        ShowSettings();
        ShowStatus();
    }

    void Act(Action action)
    {
        action();
        // Status is re-read before settingsWritten, which for the screen restarts the link.
        RefreshStatus();
        settingsWritten();
    }

    int Port()
    {
        // Text that fails to parse, including overflow, gives 40439. The value is then clamped and
        // written back: 80 becomes 1024 and 99999 becomes 65535.
        int value = int.TryParse(port.value, out int parsed) ? parsed : DefaultPort;
        value = Mathf.Clamp(value, 1024, 65535);
        port.SetValueWithoutNotify(value.ToString());
        return value;
    }

    /// <summary>
    /// Moves to the next larger or smaller entry of FovChoices, which ShowSettings treats as
    /// ascending. At either end fov stays as it is, and a value not in the list moves to its
    /// neighbour in that direction.
    /// </summary>
    void StepFov(int direction)
    {
        int[] choices = DriverInstaller.FovChoices;
        if (direction > 0)
        {
            foreach (int choice in choices)
                if (choice > fov) { fov = choice; break; }
        }
        else
        {
            for (int i = choices.Length - 1; i >= 0; i--)
                if (choices[i] < fov) { fov = choices[i]; break; }
        }
        ShowSettings();
    }

    void ShowSettings()
    {
        fovValue.text = fov + "°";
        int[] choices = DriverInstaller.FovChoices;
        fovDown.SetEnabled(fov > choices[0]);
        fovUp.SetEnabled(fov < choices[choices.Length - 1]);

        for (int part = 0; part < partSwitches.Length; part++)
            partSwitches[part].EnableInClassList("is-checked", parts[part]);
        pointsCount.text = DriverInstaller.Points(parts).ToString();
    }

    void RefreshStatus()
    {
        nextRefresh = BridgeClock.Now + RefreshSeconds;
        // Dropping reading abandons any in-flight read, so an older result can't overwrite this
        // one.
        reading = null;
        Status = installer.Refresh();
        ShowStatus();
    }

    void ShowStatus()
    {
        var current = Status;
        bool complete = current.registration == DriverInstaller.Registration.Yes
                        && current.roomWritten && current.rolesWritten;
        // The first failing check picks the text: no driver, no SteamVR, installed, registered but
        // incomplete, another copy registered, else not installed.
        state.text = Strings.Get(!current.driverPresent ? "Bridge.Driver.State.NoDriver"
            : !current.steamvrFound ? "Bridge.Driver.Log.NotFound"
            : complete ? "Bridge.Driver.State.Installed"
            : current.registration == DriverInstaller.Registration.Yes ? "Bridge.Driver.State.Reinstall"
            : current.registration == DriverInstaller.Registration.OtherCopy ? "Bridge.Driver.State.OtherInstalled"
            : "Bridge.Driver.State.NotInstalled");
        stateDot.EnableInClassList("is-ok", current.driverPresent && current.steamvrFound && complete);
        register.SetEnabled(current.CanAct);
        remove.SetEnabled(current.CanAct);
    }

    public static void ApplyTexts(VisualElement root)
    {
        root.Q<Label>("bridgeDriverPointsCaption").text = Strings.Get("Bridge.Driver.Label.Tracking");
        root.Q<Label>("bridgeDriverPointsUnit").text = Strings.Get("Bridge.Driver.Points.Unit");
        root.Q<Label>("bridgeDriverPartBaseLabel").text = Strings.Get("Bridge.Driver.Part.Base");
        root.Q<Label>("bridgeDriverPartBaseHint").text = Strings.Get("Bridge.Driver.Part.Base.Hint");
        foreach (string name in PartNames)
            root.Q<Label>("bridgeDriverPart" + name + "Label").text = Strings.Get("Bridge.Driver.Part." + name);
        root.Q<Label>("bridgeDriverPortCaption").text = Strings.Get("Bridge.Driver.Label.Port");
        root.Q<Button>("bridgeDriverRegister").text = Strings.Get("Bridge.Driver.Action.Install");
        root.Q<Button>("bridgeDriverRemove").text = Strings.Get("Bridge.Driver.Action.Uninstall");
    }
}

/// <summary>界面文字：走包内 Bridge 表。</summary>
public static class Strings
{
    public const string Table = "Bridge";

    static Locale tableLocale;
    static UnityEngine.Localization.Tables.StringTable table;

    public static string Get(string key)
    {
        Locale current = LocalizationSettings.SelectedLocale;
        // The table is reloaded when the locale changes or none has been loaded.
        if (table == null || tableLocale != current)
        {
            table = LocalizationSettings.StringDatabase.GetTable(Table, current);
            tableLocale = current;
        }
        UnityEngine.Localization.Tables.StringTableEntry entry = table != null ? table.GetEntry(key) : null;
        // A missing table or entry returns the key itself.
        return entry != null ? entry.Value : key;
    }

    public static bool IsJapanese
    {
        get
        {
            Locale locale = LocalizationSettings.SelectedLocale;
            // False while no locale is selected.
            return locale != null && locale.Identifier.Code == "ja";
        }
    }
}
