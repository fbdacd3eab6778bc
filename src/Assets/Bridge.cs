/*
 * Turns the latest driver tracking packet and user input into an output snapshot of device poses
 * and button states. The user input covers panel buttons, timed presses, mouse movement, and lock
 * and calibration countdowns. BridgeCore holds all of this as shared state behind one lock, so
 * setters called from other threads and Step, run once per network tick, are serialized. Step
 * copies raw data and fires the calibration press. Then, for each device, it applies assist
 * filtering, mouse-mode freezing, locking and mouse-driven head and hand poses in that order,
 * merges buttons, and reports whether any output field changed. The define above keeps this file's
 * BridgeLog calls compiled in.
 */
#define BRIDGE_LOG

using System;
using UnityEngine;

public static class BridgeClock
{
	/// <summary>
	/// Captured once when the class is first used, so Now counts seconds from then on a monotonic
	/// clock unaffected by wall-clock changes.
	/// </summary>
	static readonly long Start = System.Diagnostics.Stopwatch.GetTimestamp();
	public static double Now
	{
		get
		{
			// Elapsed ticks divided by ticks per second gives seconds as a double; every deadline
			// in BridgeCore is measured on this scale.
			return (System.Diagnostics.Stopwatch.GetTimestamp() - Start) / (double)System.Diagnostics.Stopwatch.Frequency;
		}
	}
}

public sealed class BridgeCore
{
    // 下标：0 头显 1 用户左手 2 用户右手。
    public const int Head = 0;
    public const int UserLeft = 1;
    public const int UserRight = 2;
    public const int LockDeviceCount = 3;

    /// <summary>设备标志位：位 0 为位姿有效，其余为按键。</summary>
    public const uint PoseBit = 1;
    public const uint ButtonTrigger = 1 << 1;
    public const uint ButtonSystem = 1 << 2;
    public const uint ButtonMenu = 1 << 3;
    public const uint ButtonGrip = 1 << 4;
    public const uint ButtonTrackpadClick = 1 << 5;
    public const uint ButtonTrackpadTouch = 1 << 6;
    /// <summary>
    /// Bits 1 through 6: (1 &lt;&lt; 7) - 2 = 126, which excludes PoseBit at bit 0, so pose
    /// validity never mixes into button masks.
    /// </summary>
    const uint ButtonMask = (1u << ButtonBitCount) - 2u;
    const int ButtonBitCount = 7; // 位 0..6。
    // 锁定先倒计时，好把手伸到更省力的位置，再冻结在那里。
    public const float LockCountdownSeconds = 10f;
    // 同一个倒计时确认校准：倒数一结束两只手就像同时按下扳机，校准从当前姿态开始。
    public const float ConfirmCalibrationSeconds = 10f;
    /// <summary>
    /// Length of the simulated trigger press fired on both hands when the calibration countdown
    /// ends.
    /// </summary>
    const double ConfirmCalibrationPressSeconds = 0.2;

    // 交互辅助：死区之后接 1€ 滤波。
    const float EuroFrequency = 120f;
    const float EuroDcutoff = 10f;
    const float AssistMinCutoff = 0.5f;
    const float AssistBeta = 0f;
    // 死区：静止时压掉抖动，超出死区的部分照常跟随。
    const float PositionDeadbandMeters = 0.005f;
    const float RotationDeadbandDegrees = 3.2f;
    bool uiAssist;
    const float MouseMenuHandTiltDegrees = 7.9f;
    /// <summary>
    /// 100 counts of mouse movement turn the view 8°.
    /// </summary>
    const float MouseLookDegreesPerCount = 0.08f;
    const float MouseLookPitchLimitDegrees = 80f;
    /// <summary>
    /// 100 counts move the hand 5 cm, so the 0.45 m side limit is reached after 900 counts.
    /// </summary>
    const float MouseMetersPerCount = 0.0005f;
    const float MouseReachSideMeters = 0.45f, MouseReachUpMeters = 0.35f, MouseReachDownMeters = 0.25f;
    /// <summary>
    /// Side offsets beyond 0.3 m twist the left wrist, and offsets beyond 0.15 m turn the head in
    /// the menu pose, both at 40° per metre (see MouseBeyond).
    /// </summary>
    const float MouseWristStartMeters = 0.3f;
    const float MouseWristDegreesPerMeter = 40f;
    const float MouseFollowStartMeters = 0.15f;
    const float MouseFollowDegreesPerMeter = 40f;
    /// <summary>
    /// The menu pose fades in or out over 0.3 s.
    /// </summary>
    const float MouseMenuBlendSeconds = 0.3f;
    bool mouseAim;
    bool mouseMenuPose;
    /// <summary>
    /// Set when Step captures the head frame; it gates menu-pose changes and idle-hand placement,
    /// and SetMouseAim clears it.
    /// </summary>
    bool mouseFrameValid;
    Vector3 mouseHeadPosition;
    float mouseLookYaw, mouseLookPitch;
    Vector3 mouseAimOffset;
    float mouseMenuBlend;

    /// <summary>
    /// Every public member and Step take this lock, so UI calls and the link thread never
    /// interleave on the fields below.
    /// </summary>
    readonly object gate = new object();

    // 驱动读回的原始数据与收到的时间。
    readonly BridgeDevice[] raw = new BridgeDevice[BridgePacket.DeviceCount];
    /// <summary>
    /// Negative infinity makes TrackerAge infinite until the first packet arrives.
    /// </summary>
    double rawTime = double.NegativeInfinity;

    // 输出副本的上一帧内容，用来判断该不该补发。
    readonly BridgeDevice[] lastOutput = new BridgeDevice[BridgePacket.DeviceCount];

    // 面板上按住的按键位掩码。
    readonly uint[] panelButtons = new uint[LockDeviceCount];
    /// <summary>面板给的触控板坐标，按键含触控板触摸时发出。</summary>
    readonly Vector2[] panelTrackpad = new Vector2[LockDeviceCount];

    // 定时模拟按键用的是时间戳，而非线程睡眠。
    readonly double[,] pressUntil = new double[LockDeviceCount, ButtonBitCount];
    /// <summary>按了还没送出去的时长，将在下一帧开始倒计时。</summary>
    readonly double[,] pressPending = new double[LockDeviceCount, ButtonBitCount];

    // 本帧发出的按键标志。
    readonly uint[] sentButtons = new uint[LockDeviceCount];

    // 锁定：倒计时结束时冻结的位姿。
    readonly double[] lockEndTime = { double.NaN, double.NaN, double.NaN };
    /// <summary>
    /// A lock slot is idle (lockEndTime NaN, locked false), counting (lockEndTime holds a
    /// deadline), or locked, where Step replays the stored pose instead of live data.
    /// </summary>
    readonly bool[] locked = new bool[LockDeviceCount];
    readonly Vector3[] lockedPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] lockedRotation = new Quaternion[LockDeviceCount];
    /// <summary>
    /// NaN until the first Step, which then uses an elapsed time of zero.
    /// </summary>
    double lastStep = double.NaN;

    /// <summary>
    /// 倒数一结束，两只手柄同时模拟一次扳机按压，当前的手姿即成为校准姿态。
    /// </summary>
    double confirmCalibrationAt = double.NaN;

    // 交互辅助滤波器，每台设备一支持久实例。
    readonly OneEuroFilter<Vector3>[] positionFilter = new OneEuroFilter<Vector3>[LockDeviceCount];
    readonly OneEuroFilter<Quaternion>[] rotationFilter = new OneEuroFilter<Quaternion>[LockDeviceCount];
    readonly Vector3[] deadbandPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] deadbandRotation = new Quaternion[LockDeviceCount];
    /// <summary>
    /// False makes AssistFilter rebuild the filters and deadband anchors from the next sample;
    /// SetUIAssist clears it so each assist session starts fresh.
    /// </summary>
    readonly bool[] assistStarted = new bool[LockDeviceCount];
    readonly Vector3[] assistPosition = new Vector3[LockDeviceCount];
    readonly Quaternion[] assistRotation = new Quaternion[LockDeviceCount];

    // 鼠标模式的冻结点：进入时每台设备定格在当时的位姿上不再动。
    readonly bool[] mouseFrozen = new bool[BridgePacket.DeviceCount];
    /// <summary>
    /// Covers every device, not just the three lock slots; SetMouseAim clears the flags.
    /// </summary>
    readonly Vector3[] mouseFrozenPosition = new Vector3[BridgePacket.DeviceCount];
    readonly Quaternion[] mouseFrozenRotation = new Quaternion[BridgePacket.DeviceCount];

    // 菜单姿势进入时的偏航基准。
    Quaternion mouseBasis = Quaternion.identity;

    /// <summary>无头显追踪时头显的默认高度（米）。</summary>
    static readonly float IdleHeadHeight = 1.675f;

    /// <summary>无头显追踪时静止手相对头显的位置。</summary>
    static readonly Vector3[] IdleHandOffset =
    {
		Vector3.zero,
        new Vector3(-0.293f, -0.863f, 0.059f),
        new Vector3( 0.278f, -0.868f, 0.07f)
    };
    // 静止手相对头显的朝向。
    static readonly Quaternion[] IdleHandRotation =
    {
		Quaternion.identity,
        HandRotation(-25.4f, -54.4f, -1.2f, 33f),
        HandRotation( 22.6f, -55.2f, -0.7f, 32.6f),
    };

    /// <summary>
    /// Yaw and pitch are in degrees: (0, 0) gives (0, 0, -1), positive yaw swings toward +x and
    /// positive pitch toward +y.
    /// </summary>
    static Vector3 Direction(float yaw, float pitch)
    {
        float h = yaw * Mathf.Deg2Rad, v = pitch * Mathf.Deg2Rad;
        return new Vector3(
            Mathf.Sin(h) * Mathf.Cos(v),
            Mathf.Sin(v),
            -Mathf.Cos(h) * Mathf.Cos(v));
    }

    /// <summary>由前向与上向两组偏航、俯仰角构造手的朝向。</summary>
    static Quaternion HandRotation(float forwardYaw, float forwardPitch, float upYaw, float upPitch)
    {
        // Forward is negated, so the hand's +z points opposite the first direction; the second
        // direction is only the up hint.
        return Quaternion.LookRotation(-Direction(forwardYaw, forwardPitch), Direction(upYaw, upPitch));
    }

    // 射线姿势里左手相对头显的位置与朝向。
    static readonly Vector3 MouseRayHandOffset = new Vector3(-0.1f, -0.01f, -0.34f);
    static readonly Quaternion MouseRayHandRotation =
        new Quaternion(0.3325f, -0.1778f, 0.0561f, 0.9245f).normalized;

    /// <summary>菜单姿势里右手相对头显的位置。</summary>
    static readonly Vector3 MouseMenuHandOffset = new Vector3(0.21f, -0.08f, -0.44f);
    // 菜单姿势里右手的朝向，先绕横轴倾斜 MouseMenuHandTiltDegrees。
    static readonly Quaternion MouseMenuHandRotation =
        new Quaternion(Mathf.Sin(MouseMenuHandTiltDegrees * Mathf.Deg2Rad * 0.5f), 0f, 0f, Mathf.Cos(MouseMenuHandTiltDegrees * Mathf.Deg2Rad * 0.5f))
        * new Quaternion(0.6892f, 0.0879f, 0.0927f, 0.7132f).normalized;

    /// <summary>
    /// Seconds since Step last received a packet; infinite before the first one.
    /// </summary>
    public double TrackerAge { get { lock (gate) return BridgeClock.Now - rawTime; } }
    /// <summary>
    /// Reads the pose bit from the last raw packet, not from the output.
    /// </summary>
    public bool HeadTracked { get { lock (gate) return (raw[Head].flags & PoseBit) != 0; } }

    public void SetPanelButton(bool userRight, uint button, bool down)
	{
		lock (gate)
		{
			int deviceIndex = userRight ? UserRight : UserLeft;
    		// Sets or clears the given bits: pressing grip while trigger is held turns 0b10 into
    		// 0b10010.
    		uint state = down ? panelButtons[deviceIndex] | button : panelButtons[deviceIndex] & ~button;
			// An unchanged state returns early, so repeated calls neither write nor log.
			if (state == panelButtons[deviceIndex])
			{
				return;
			}

			panelButtons[deviceIndex] = state;
		}

		// Logged after the lock is released, so the lock is not held while logging.
		BridgeLog.Write($"按住 用户{(userRight ? "右" : "左")}手 {ButtonName(button)} {(down ? "按下" : "松开")}");
	}

    public void SetPanelTrackpad(bool userRight, Vector2 position)
    {
        lock (gate)
        {
            // Stored unconditionally; Step only sends it while that hand's trackpad-touch bit is
            // set.
            panelTrackpad[userRight ? UserRight : UserLeft] = position;
        }

    }

    /// <summary>模拟一次按键按下，按键在 seconds 秒后放开。</summary>
    public void PressFor(bool userRight, uint buttons, double seconds)
	{
		lock (gate)
		{
			int deviceIndex = userRight ? UserRight : UserLeft;
    		// Starts at bit 1, skipping the pose bit; each selected bit gets the same duration.
    		for (int bit = 1; bit < ButtonBitCount; bit++)
    		{
    			if ((buttons & (1u << bit)) != 0)
    			{
    				// Overwrites any earlier pending time. The next Step turns it into a deadline
    				// from its own time, so the press lasts its full length even if that step
    				// comes late. A zero or negative duration presses nothing.
    				pressPending[deviceIndex, bit] = seconds;
    			}
    		}
		}

		BridgeLog.Write($"定时 用户{(userRight ? "右" : "左")}手 {ButtonName(buttons)} {seconds:F2} s");
	}

    public bool IsPressing(bool userRight, uint buttons)
    {
        lock (gate)
        {
            int deviceIndex = userRight ? UserRight : UserLeft;
            double now = BridgeClock.Now;
            for (int bit = 1; bit < ButtonBitCount; bit++)
            {
                // True if any requested bit is waiting to start or has a deadline still ahead;
                // buttons held on the panel are not counted.
                if (((buttons & (1u << bit)) != 0) && (pressPending[deviceIndex, bit] > 0 || pressUntil[deviceIndex, bit] > now))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public void ReleaseAllButtons()
	{
		lock (gate)
		{
			Array.Clear(panelButtons, 0, panelButtons.Length);
			Array.Clear(pressUntil, 0, pressUntil.Length);
			Array.Clear(pressPending, 0, pressPending.Length);
			// Also cancels a running calibration countdown, since its expiry would queue a timed
			// trigger press.
			confirmCalibrationAt = double.NaN;
    	}
	}

    /// <summary>本帧发给驱动的模拟按键，加上驱动报来的按键标志。</summary>
    public uint SentButtons(bool userRight) { lock (gate) return sentButtons[userRight ? UserRight : UserLeft] | (raw[userRight ? UserRight : UserLeft].flags & ButtonMask); }

    static string ButtonName(uint buttons)
	{
		string names = "";
    	if ((buttons & ButtonTrigger) != 0) names += "扳机 ";
    	if ((buttons & ButtonSystem) != 0) names += "系统键 ";
    	if ((buttons & ButtonMenu) != 0) names += "菜单键 ";
    	if ((buttons & ButtonGrip) != 0) names += "握持键 ";
    	if ((buttons & ButtonTrackpadClick) != 0) names += "触控板按下 ";
    	if ((buttons & ButtonTrackpadTouch) != 0) names += "触控板触摸 ";
    	// Each name carries a trailing space that TrimEnd drops from the last one; no matching
    	// bits gives an empty string.
    	return names.TrimEnd();
	}

    public void ToggleLock(int device)
    {
        lock (gate)
        {
            // Cycles locked → unlocked, idle → countdown, counting → cancelled. The device must be
            // 0..2 or the array access throws.
            if (locked[device])
            {
                locked[device] = false;
            }
            else if (double.IsNaN(lockEndTime[device]))
            {
                // Only a deadline is set here; Step freezes the pose once the time has passed and
                // the device is tracked.
                lockEndTime[device] = BridgeClock.Now + LockCountdownSeconds;
            }
            else
            {
                lockEndTime[device] = double.NaN;
            }
        }

        BridgeLog.Write($"锁定按钮 设备 {device}");
    }

    public bool IsLocked(int device) { lock (gate) return locked[device]; }
    public bool IsLockCounting(int device) { lock (gate) return !double.IsNaN(lockEndTime[device]); }
    /// <summary>
    /// Clamped at zero because a countdown can stay past its deadline until the device is tracked
    /// again.
    /// </summary>
    public float LockSecondsLeft(int device) { lock (gate) return double.IsNaN(lockEndTime[device]) ? 0f : Mathf.Max(0f, (float)(lockEndTime[device] - BridgeClock.Now)); }

    public void ToggleConfirmCalibration()
    {
        lock (gate)
        {
            // Starts a 10 s countdown when idle and cancels it when running.
            confirmCalibrationAt = double.IsNaN(confirmCalibrationAt) ? BridgeClock.Now + ConfirmCalibrationSeconds : double.NaN;
        }

        BridgeLog.Write("确认校准按钮");
    }

    public bool IsConfirmCalibrationCounting { get { lock (gate) return !double.IsNaN(confirmCalibrationAt); } }
    public float ConfirmCalibrationSecondsLeft { get { lock (gate) return double.IsNaN(confirmCalibrationAt) ? 0f : Mathf.Max(0f, (float)(confirmCalibrationAt - BridgeClock.Now)); } }

    public bool UIAssist { get { lock (gate) return uiAssist; } }

    /// <summary>
    /// 进入或退出交互辅助：滤波状态清零。
    /// </summary>
    public void SetUIAssist(bool on)
    {
        lock (gate)
        {
            if (on == uiAssist) return;
            uiAssist = on;
            // Clearing assistStarted drops the old filter history; AssistFilter recreates the
            // filters on the next tracked sample.
            Array.Clear(assistStarted, 0, assistStarted.Length);
        }

        BridgeLog.Write("交互辅助 " + (on ? "进入" : "退出"));
    }

    /// <summary>对一支设备施加死区加 1€ 滤波，写入 assist* 三元组；调用方已持有黑板锁。</summary>
    void AssistFilter(int i, Vector3 p, Quaternion q)
    {
        // The first sample after a reset creates new filters and puts the deadband anchors on the
        // sample itself, so the output starts without a jump.
        if (!assistStarted[i])
        {
            assistStarted[i] = true;
            positionFilter[i] = new OneEuroFilter<Vector3>(EuroFrequency, AssistMinCutoff, AssistBeta, EuroDcutoff);
            rotationFilter[i] = new OneEuroFilter<Quaternion>(EuroFrequency, AssistMinCutoff, AssistBeta, EuroDcutoff);
            deadbandPosition[i] = p;
            deadbandRotation[i] = q;
        }

        Vector3 delta = p - deadbandPosition[i];
        float distance = delta.magnitude;
        // The anchor moves only by the excess beyond the deadband. At 8 mm away it moves 3 mm
        // toward p, staying exactly 5 mm behind; distance is above 0.005 here, so the division is
        // safe from zero.
        if (distance > PositionDeadbandMeters)
        {
            deadbandPosition[i] += delta * ((distance - PositionDeadbandMeters) / distance);
        }
        float angle = Quaternion.Angle(deadbandRotation[i], q);
        if (angle > RotationDeadbandDegrees)
        {
            // Rotation uses the same rule: at 5° away, t = (5 - 3.2) / 5 = 0.36 brings the anchor
            // to 3.2° from q.
            deadbandRotation[i] = Quaternion.Slerp(deadbandRotation[i], q, (angle - RotationDeadbandDegrees) / angle);
        }

        // The filters see only deadbanded values, so jitter inside the band never reaches them.
        assistPosition[i] = positionFilter[i].Filter(deadbandPosition[i]);
        // Normalized so the stored value is a unit rotation whatever the filter returns.
        assistRotation[i] = rotationFilter[i].Filter(deadbandRotation[i]).normalized;
    }

    public bool MouseAim { get { lock (gate) return mouseAim; } }
    public bool MouseMenuPose { get { lock (gate) return mouseMenuPose; } }

    /// <summary>菜单姿势的过渡已完成。</summary>
    public bool MouseMenuPoseSettled { get { lock (gate) return mouseMenuPose && mouseMenuBlend >= 1f; } }

    /// <summary>
    /// 进入或退出鼠标键盘控制模式：清掉冻结、菜单姿势、视线基准和手的偏移。
    /// </summary>
    public void SetMouseAim(bool on)
    {
        lock (gate)
        {
            // Toggling resets all mouse state below; Step recaptures the head frame on its next
            // run.
            if (on == mouseAim) return;
            mouseAim = on;
            mouseMenuPose = false;
            mouseMenuBlend = 0f;
            Array.Clear(mouseFrozen, 0, mouseFrozen.Length);
            mouseFrameValid = false;
            mouseAimOffset = Vector3.zero;
        }

        BridgeLog.Write("鼠标键盘控制 " + (on ? "进入" : "退出"));
    }

    /// <summary>
    /// 菜单姿势的进入与退出，仅在鼠标控制下有效。进入时把基准固定到当前偏航，
    /// 退出时把侧偏折进偏航，使指向连续。
    /// </summary>
    public void SetMouseMenuPose(bool on)
    {
        lock (gate)
        {
            // Ignored outside mouse mode and until Step has captured the head frame, because
            // mouseLookYaw has no meaning before that.
            if (on == mouseMenuPose || !mouseAim || !mouseFrameValid) return;
            mouseMenuPose = on;
            if (on)
            {
                // The basis keeps only yaw, so the hand targets are placed in a level, yaw-only
                // frame.
                mouseBasis = Quaternion.AngleAxis(mouseLookYaw, Vector3.up);
                // A zero offset starts the left hand at the ray pose and the head's follow view at
                // the basis.
                mouseAimOffset = Vector3.zero;
            }
            else
            {
                // Folds the head's follow yaw into the look yaw. With a 0.25 m side offset, yaw
                // drops 4°, matching the -4° turn the follow view had, so heading stays continuous
                // when the look yaw has not moved since entry.
                mouseLookYaw -= MouseBeyond(mouseAimOffset.x, MouseFollowStartMeters, MouseFollowDegreesPerMeter);
            }
        }

        BridgeLog.Write("菜单姿势 " + (on ? "进入" : "退出"));
    }

    /// <summary>鼠标移动转为视线偏航和俯仰。</summary>
    public void AddMouseLook(Vector2 counts)
    {
        lock (gate)
        {
            // Yaw falls as counts.x grows and has no bound.
            mouseLookYaw -= counts.x * MouseLookDegreesPerCount;
            // Pitch is clamped to ±80° on every call.
            mouseLookPitch = Mathf.Clamp(mouseLookPitch + counts.y * MouseLookDegreesPerCount,
                -MouseLookPitchLimitDegrees, MouseLookPitchLimitDegrees);
        }
    }

    /// <summary>鼠标移动累计到手的偏移，水平为侧偏、垂直为抬落，四向夹顶。</summary>
    public void AddMouseAim(Vector2 counts)
    {
        lock (gate)
        {
            // Side offset is in metres, clamped to ±0.45 m.
            mouseAimOffset.x = Mathf.Clamp(mouseAimOffset.x + counts.x * MouseMetersPerCount,
                -MouseReachSideMeters, MouseReachSideMeters);
            // The vertical range is uneven: up to 0.35 m up but only 0.25 m down.
            mouseAimOffset.y = Mathf.Clamp(mouseAimOffset.y + counts.y * MouseMetersPerCount,
                -MouseReachDownMeters, MouseReachUpMeters);
        }
    }

    // 超出 start 的部分按每米多少度换算成角度，带内为 0。
    static float MouseBeyond(float v, float start, float degreesPerMeter)
    {
        // With start 0.15 and 40°/m, v = 0.25 gives 4°, v = -0.25 gives -4°, and |v| ≤ 0.15 gives
        // 0.
        return Mathf.Sign(v) * Mathf.Max(0f, Mathf.Abs(v) - start) * degreesPerMeter;
    }

    /// <summary>
    /// 头显朝向：视线偏航与俯仰；菜单姿势时随手的侧偏和抬落转动，按 blend 混合。
    /// </summary>
    Quaternion MouseHeadRotation(float blend)
    {
        // Yaw about world up is applied after pitch about the local right axis, so pitch never
        // tilts the yaw axis.
        Quaternion look = Quaternion.AngleAxis(mouseLookYaw, Vector3.up) * Quaternion.AngleAxis(mouseLookPitch, Vector3.right);
        // Outside the menu pose the head follows the mouse look alone.
        if (blend <= 0f) return look;
        // The follow view is the basis yaw, turned by the negated side offset beyond 0.15 m and
        // pitched by the vertical offset beyond 0.15 m.
        Quaternion follow = mouseBasis
            * Quaternion.AngleAxis(-MouseBeyond(mouseAimOffset.x, MouseFollowStartMeters, MouseFollowDegreesPerMeter), Vector3.up)
            * Quaternion.AngleAxis(MouseBeyond(mouseAimOffset.y, MouseFollowStartMeters, MouseFollowDegreesPerMeter), Vector3.right);
        // A blend of 0.5 gives the rotation halfway between the look and follow views.
        return Quaternion.Slerp(look, follow, blend);
    }

    /// <summary>
    /// 吸收最近一包设备数据，施加滤波、锁定与鼠标控制，合成输出快照。
    /// 返回本步是否改变任何设备。
    /// </summary>
    public bool Step(double now, BridgeDevice[] tracker, BridgeDevice[] output)
    {
        lock (gate)
        {
            // Elapsed time only drives the menu blend; it is zero on the first step.
            float elapsed = double.IsNaN(lastStep) ? 0f : (float)(now - lastStep);
            lastStep = now;

            // A null tracker means no valid packet arrived this tick: the previous raw data and
            // rawTime are kept, so TrackerAge keeps growing.
            if (tracker != null)
            {
                // tracker must hold at least DeviceCount entries.
                Array.Copy(tracker, raw, raw.Length);
                rawTime = now;
            }

            // Fires once, because the deadline is cleared before the press is queued.
            if (!double.IsNaN(confirmCalibrationAt) && now >= confirmCalibrationAt)
            {
                confirmCalibrationAt = double.NaN;
                // Index 1 is the trigger bit (ButtonTrigger = 1 << 1). The button loop later in
                // this same Step turns both pending times into deadlines, so both triggers go down
                // together.
                pressPending[UserLeft, 1] = pressPending[UserRight, 1] = ConfirmCalibrationPressSeconds;
                BridgeLog.Write("确认校准 两只扳机按下");
            }

            // 菜单姿势的过渡：每帧匀速推进。
            if (mouseAim) mouseMenuBlend = Mathf.MoveTowards(mouseMenuBlend, mouseMenuPose ? 1f : 0f, elapsed / MouseMenuBlendSeconds);
            // Each step moves the raw blend by elapsed / 0.3 (a 0.01 s step adds 1/30), reaching 1
            // after 0.3 s. SmoothStep eases both ends, and outside mouse mode the raw blend is not
            // advanced.
            float blend = Mathf.SmoothStep(0f, 1f, mouseMenuBlend);

            // Each device passes through the stages in a fixed order, and each stage takes the
            // previous one's pose, so a lock captures the filtered or frozen pose. The head (index
            // 0) is processed first, so the head frame it captures is ready for the hands in the
            // same step.
            for (int i = 0; i < BridgePacket.DeviceCount; i++)
            {
                Vector3 position = raw[i].position;
                Quaternion rotation = raw[i].rotation;
                bool tracked = (raw[i].flags & PoseBit) != 0;

                // 交互辅助：只对有追踪的设备滤波。
                bool synthetic = false;
                // Assist applies only to the first three devices while they are tracked. The
                // filter advances only on fresh packets, so stale ticks reuse the last filtered
                // pose.
                if (i < LockDeviceCount && uiAssist && tracked)
                {
                    if (tracker != null) AssistFilter(i, position, rotation);
                    // On a stale tick before any fresh sample, assistStarted is false and the raw
                    // pose passes through without the synthetic mark.
                    if (assistStarted[i])
                    {
                        position = assistPosition[i];
                        rotation = assistRotation[i];
                        synthetic = true;
                    }
                }

                // 鼠标键盘控制：头显以外的设备冻结，没有追踪的手放到默认位置。
                if (mouseAim && i != Head)
                {
                    // On its first tracked step in mouse mode, a non-head device freezes at its
                    // current, possibly filtered, pose and stays there until mouse mode is
                    // toggled.
                    if (!mouseFrozen[i] && tracked)
                    {
                        mouseFrozen[i] = true;
                        mouseFrozenPosition[i] = position;
                        mouseFrozenRotation[i] = rotation;
                    }
                    else if (!mouseFrozen[i] && (i == UserLeft || i == UserRight) && mouseFrameValid)
                    {
                        // Untracked hands get the idle pose in front of the captured head, turned
                        // by look yaw only; this waits for mouseFrameValid.
                        Quaternion look = Quaternion.AngleAxis(mouseLookYaw, Vector3.up);
                        mouseFrozen[i] = true;
                        mouseFrozenPosition[i] = mouseHeadPosition + look * IdleHandOffset[i];
                        mouseFrozenRotation[i] = look * IdleHandRotation[i];
                    }
                    if (mouseFrozen[i])
                    {
                        position = mouseFrozenPosition[i];
                        rotation = mouseFrozenRotation[i];
                        // Frozen devices are reported as tracked even if the driver has lost them.
                        tracked = synthetic = true;
                    }
                }

                // 锁定：倒计时结束时冻结当前位姿。
                if (i < LockDeviceCount)
                {
                    // The countdown only completes on a tracked step. If the device is untracked,
                    // lockEndTime stays set and the lock happens as soon as tracking returns.
                    if (!double.IsNaN(lockEndTime[i]) && now >= lockEndTime[i] && tracked)
                    {
                        lockEndTime[i] = double.NaN;
                        locked[i] = true;
                        lockedPosition[i] = position;
                        lockedRotation[i] = rotation;
                        BridgeLog.Write($"设备 {i} 已锁定");
                    }
                    // The locked pose overrides everything before it, including the mouse freeze.
                    if (locked[i])
                    {
                        position = lockedPosition[i];
                        rotation = lockedRotation[i];
                        tracked = synthetic = true;
                    }

                    // 鼠标键盘控制：头显由鼠标驱动，菜单姿势时两只手向目标姿势混合。
                    if (mouseAim)
                    {
                        // The head frame is captured once per mouse session from the current,
                        // possibly locked, head pose. If the head is untracked, it uses an idle
                        // pose 1.675 m up with identity rotation.
                        if (i == Head && !mouseFrameValid)
                        {
                            if (!tracked) { position = new Vector3(0, IdleHeadHeight, 0); rotation = Quaternion.identity; }
                            Vector3 forward = rotation * Vector3.back;
                            mouseHeadPosition = position;
                            // The yaw is chosen so that AngleAxis(mouseLookYaw, up) * back
                            // reproduces the head's heading: identity rotation gives forward (0,
                            // 0, -1) and yaw 0.
                            mouseLookYaw = Mathf.Atan2(-forward.x, -forward.z) * Mathf.Rad2Deg;
                            mouseLookPitch = 0f;
                            mouseFrameValid = true;
                        }
                        if (mouseFrameValid)
                        {
                            // From now on the head pose is driven by the mouse, whether or not the
                            // driver tracks it.
                            if (i == Head)
                            {
                                position = mouseHeadPosition;
                                rotation = MouseHeadRotation(blend);
                                tracked = synthetic = true;
                            }
                            else if (blend > 0f && tracked && i == UserRight)
                            {
                                // The right hand blends toward the menu pose fixed in the basis
                                // frame, only while blend > 0 and the hand counts as tracked (a
                                // frozen hand does).
                                position = Vector3.Lerp(position, mouseHeadPosition + mouseBasis * MouseMenuHandOffset, blend);
                                rotation = Quaternion.Slerp(rotation, mouseBasis * MouseMenuHandRotation, blend);
                            }
                            else if (blend > 0f && tracked && i == UserLeft)
                            {
                                // The left hand follows the ray pose shifted by the mouse offset;
                                // a side offset past 0.3 m also twists the wrist, so 0.45 m gives
                                // 6°.
                                float wrist = MouseBeyond(mouseAimOffset.x, MouseWristStartMeters, MouseWristDegreesPerMeter);
                                position = Vector3.Lerp(position, mouseHeadPosition
                                    + mouseBasis * (MouseRayHandOffset + mouseAimOffset), blend);
                                rotation = Quaternion.Slerp(rotation, mouseBasis
                                    * Quaternion.AngleAxis(-wrist, Vector3.up) * MouseRayHandRotation, blend);
                            }
                        }
                    }
                }

                // Pose fields are written only for synthetic, tracked devices. Otherwise the
                // output keeps the pose bit clear, a zero position and identity rotation, whatever
                // the driver reported.
                BridgeDevice value = new BridgeDevice { rotation = Quaternion.identity };
                if (synthetic && tracked)
                {
                    value.flags = PoseBit;
                    value.position = position;
                    value.rotation = rotation;
                }
                if (i == UserLeft || i == UserRight)
                {
    				// 定时按下的按键以及面板上按住的按键。
    				uint buttons = panelButtons[i] & ButtonMask;
    				// Pending durations become deadlines from this step's time; an expired
    				// deadline is reset and its release is logged once.
    				for (int bit = 1; bit < ButtonBitCount; bit++)
    				{
    					if (pressPending[i, bit] > 0)
    					{
    						pressUntil[i, bit] = now + pressPending[i, bit];
    						pressPending[i, bit] = 0;
    					}
    					// Zero marks a slot with no timed press.
    					if (pressUntil[i, bit] <= 0)
    					{
    						continue;
    					}
    					if (now < pressUntil[i, bit])
    					{
    						buttons |= 1u << bit;
    					}
    					else
    					{
    						// Resetting to zero keeps the release from being logged again on later
    						// steps.
    						pressUntil[i, bit] = 0;
    						BridgeLog.Write($"定时 用户{(i == UserRight ? "右" : "左")}手 {ButtonName(1u << bit)} 松开");
    					}
    				}

    				// Buttons are ORed into flags beside the pose bit; the panel mask already
    				// dropped bit 0.
    				value.flags |= buttons;
    				// The trigger axis is all or nothing: 1 while the trigger bit is set,
    				// otherwise 0.
    				value.trigger = (buttons & ButtonTrigger) != 0 ? 1f : 0f;
    				if ((buttons & ButtonTrackpadTouch) != 0)
    				{
    					// Without the touch bit the trackpad stays at zero.
    					value.trackpad = panelTrackpad[i];
    				}
    				// Kept for SentButtons, which adds the driver's reported buttons.
    				sentButtons[i] = buttons;
                }

                // output must hold DeviceCount entries.
                output[i] = value;
            }

            bool changed = false;
            for (int i = 0; i < BridgePacket.DeviceCount; i++)
            {
                BridgeDevice c = output[i], l = lastOutput[i];
                // Exact field-by-field comparison. On the first step lastOutput is all zero, so
                // the identity rotation (w = 1) alone makes Step report a change.
                if (c.flags != l.flags || c.trigger != l.trigger || c.trackpad.x != l.trackpad.x || c.trackpad.y != l.trackpad.y
                    || c.position.x != l.position.x || c.position.y != l.position.y || c.position.z != l.position.z
                    || c.rotation.x != l.rotation.x || c.rotation.y != l.rotation.y || c.rotation.z != l.rotation.z || c.rotation.w != l.rotation.w)
                {
                    changed = true;
                }
                // Always stored, so the next step compares against this one.
                lastOutput[i] = c;
            }
            return changed;
        }
    }
}
