/*
 * Tests BridgePacket, BridgeLink and BridgeCore. A loopback UDP socket plays the driver to check
 * what the link sends and whether it takes tracker packets, and ReadTracker is given hand-built
 * packets. Step is called with explicit times to check timed presses, the calibration
 * confirmation, pose locking, smoothing and mouse aim. xUnit makes a new class instance per test,
 * so each test starts with a fresh core and output array.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

// The engine stand-in's input, cursor and locale are process-wide, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    readonly BridgeCore core = new BridgeCore();
    readonly BridgeDevice[] output = new BridgeDevice[BridgePacket.DeviceCount];

    /// <summary>A DMVR packet with the head tracked at <paramref name="head"/>.</summary>
    internal static byte[] TrackerPacket(Vector3 head, string magic = "DMVR", uint version = BridgePacket.TrackerVersion)
    {
        var data = new byte[BridgePacket.Size];
        Encoding.ASCII.GetBytes(magic).CopyTo(data, 0);
        BitConverter.GetBytes(version).CopyTo(data, 4);
        BitConverter.GetBytes(1u).CopyTo(data, BridgePacket.HeaderSize);
        BitConverter.GetBytes(head.y).CopyTo(data, BridgePacket.HeaderSize + 8);
        BitConverter.GetBytes(1f).CopyTo(data, BridgePacket.HeaderSize + 28);
        return data;
    }

    static BridgeDevice[] Tracker(Vector3 head)
    {
        var devices = new BridgeDevice[BridgePacket.DeviceCount];
        // Skips the packet format and gives Step a head-only frame; every other device keeps flags
        // 0.
        devices[BridgeCore.Head] = new BridgeDevice { flags = BridgeCore.PoseBit, position = head, rotation = Quaternion.identity };
        return devices;
    }

    /// <summary>Reads DMVB packets from the socket until one passes the check.</summary>
    internal static EndPoint ReceiveUntil(Socket driver, Func<byte[], bool> check)
    {
        var buffer = new byte[BridgePacket.Size];
        // Polls every 100 ms for at most five seconds and skips packets with the wrong length,
        // magic or version; if none passes the check, it throws TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            if (!driver.Poll(100_000, SelectMode.SelectRead)) continue;
            int length = driver.ReceiveFrom(buffer, ref from);
            if (length == BridgePacket.Size && Encoding.ASCII.GetString(buffer, 0, 4) == "DMVB"
                && BitConverter.ToUInt32(buffer, 4) == BridgePacket.BridgeVersion && check(buffer)) return from;
        }
        throw new TimeoutException("no such bridge packet");
    }

    /// <summary>
    /// The flags are the first word of a device's slot; Trigger reads the float at offset 32 of
    /// that slot.
    /// </summary>
    internal static uint Flags(byte[] packet, int device) => BitConverter.ToUInt32(packet, BridgePacket.HeaderSize + device * BridgePacket.DeviceSize);
    static float Trigger(byte[] packet, int device) => BitConverter.ToSingle(packet, BridgePacket.HeaderSize + device * BridgePacket.DeviceSize + 32);

    [Fact]
    public void LinkSendsPanelButtonsAndReadsTrackerPackets()
    {
        using var driver = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system choose a free port, which is then given to the link.
        driver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var link = new BridgeLink(core, ((IPEndPoint)driver.LocalEndPoint).Port);

        core.SetPanelButton(true, BridgeCore.ButtonTrigger, true);
        // The sender's endpoint is returned because the tracker packet is sent back to that
        // address.
        EndPoint bridge = ReceiveUntil(driver, p => Flags(p, BridgeCore.UserRight) == BridgeCore.ButtonTrigger
            && Trigger(p, BridgeCore.UserRight) == 1f && Flags(p, BridgeCore.UserLeft) == 0);
        Assert.False(core.HeadTracked);

        driver.SendTo(TrackerPacket(new Vector3(0, 1.6f, 0)), bridge);
        // The reply is handled outside this method, so HeadTracked is polled every 10 ms for up to
        // five seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!core.HeadTracked && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(10);
        Assert.True(core.HeadTracked);
        Assert.InRange(core.TrackerAge, 0, 1);
    }

    [Fact]
    public void PacketRejectsWrongLengthMagicOrVersion()
    {
        var devices = new BridgeDevice[BridgePacket.DeviceCount];
        byte[] good = TrackerPacket(new Vector3(0, 1.6f, 0));
        // One byte short fails even though the content is valid; the next two have the right
        // length but bridge magic or version 5.
        Assert.False(BridgePacket.ReadTracker(good, BridgePacket.Size - 1, devices));
        Assert.False(BridgePacket.ReadTracker(TrackerPacket(Vector3.zero, "DMVB"), BridgePacket.Size, devices));
        Assert.False(BridgePacket.ReadTracker(TrackerPacket(Vector3.zero, version: 5), BridgePacket.Size, devices));
        // Rejected packets must leave devices unchanged.
        Assert.Equal(0u, devices[0].flags);
        Assert.True(BridgePacket.ReadTracker(good, BridgePacket.Size, devices));
        Assert.Equal(1.6f, devices[0].position.y);
    }

    [Fact]
    public void PressForReleasesAfterItsTime()
    {
        // The expected results assume the half second starts at the first Step time, 100, so the
        // press ends between 100.4 and 100.6.
        core.PressFor(false, BridgeCore.ButtonGrip, 0.5);
        core.Step(100, null, output);
        Assert.Equal(BridgeCore.ButtonGrip, output[BridgeCore.UserLeft].flags);
        core.Step(100.4, null, output);
        Assert.Equal(BridgeCore.ButtonGrip, output[BridgeCore.UserLeft].flags);
        core.Step(100.6, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags);
    }

    [Fact]
    public void ConfirmCalibrationPressesBothTriggersThenCancels()
    {
        // This countdown starts from BridgeClock.Now, so the times are based on it and not on 100;
        // the press is expected to end within 0.29 s after end.
        double end = BridgeClock.Now + BridgeCore.ConfirmCalibrationSeconds;
        core.ToggleConfirmCalibration();
        core.Step(end - 1, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags | output[BridgeCore.UserRight].flags);
        core.Step(end + 0.01, null, output);
        Assert.Equal(BridgeCore.ButtonTrigger, output[BridgeCore.UserLeft].flags & output[BridgeCore.UserRight].flags);
        Assert.Equal(1f, output[BridgeCore.UserRight].trigger);
        core.Step(end + 0.3, null, output);
        Assert.Equal(0u, output[BridgeCore.UserLeft].flags | output[BridgeCore.UserRight].flags);

        // A second toggle cancels the countdown, so nothing is pressed even long after end.
        core.ToggleConfirmCalibration();
        core.ToggleConfirmCalibration();
        core.Step(end + 20, null, output);
        Assert.False(core.IsConfirmCalibrationCounting);
        Assert.Equal(0u, output[BridgeCore.UserRight].flags);
    }

    [Fact]
    public void LockFreezesPoseAfterCountdownUntilToggled()
    {
        double end = BridgeClock.Now + BridgeCore.LockCountdownSeconds;
        core.ToggleLock(BridgeCore.Head);
        // While the countdown runs, no head pose is expected; after it ends, the first pose (1.6)
        // is kept and 1.2 is ignored.
        core.Step(end - 1, Tracker(new Vector3(0, 1.5f, 0)), output);
        Assert.Equal(0u, output[BridgeCore.Head].flags);
        core.Step(end + 0.1, Tracker(new Vector3(0, 1.6f, 0)), output);
        core.Step(end + 0.2, Tracker(new Vector3(0, 1.2f, 0)), output);
        Assert.True(core.IsLocked(BridgeCore.Head));
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.Head].flags);
        Assert.Equal(1.6f, output[BridgeCore.Head].position.y);

        core.ToggleLock(BridgeCore.Head);
        core.Step(end + 0.3, Tracker(new Vector3(0, 1.2f, 0)), output);
        Assert.Equal(0u, output[BridgeCore.Head].flags);
    }

    [Fact]
    public void AssistHoldsInsideDeadbandAndSmoothsLargerMoves()
    {
        core.SetUIAssist(true);
        double now = 100;
        core.Step(now, Tracker(new Vector3(0, 1.6f, 0)), output);
        // A 4 mm move is inside the deadband, so the output stays at 1.6.
        core.Step(now += 0.01, Tracker(new Vector3(0, 1.604f, 0)), output);
        Assert.Equal(1.6f, output[BridgeCore.Head].position.y);

        // A 10 cm jump moves the output only part of the way on the first step.
        core.Step(now += 0.01, Tracker(new Vector3(0, 1.7f, 0)), output);
        float first = output[BridgeCore.Head].position.y;
        Assert.InRange(first, 1.6001f, 1.65f);
        // After 600 steps of 10 ms the test expects 1.695, which is 5 mm short of the target.
        for (int i = 0; i < 600; i++) core.Step(now += 0.01, Tracker(new Vector3(0, 1.7f, 0)), output);
        Assert.Equal(1.695f, output[BridgeCore.Head].position.y, 3);
    }

    [Fact]
    public void MouseAimLooksAndMenuPoseMovesRightHand()
    {
        // With no tracker, mouse aim places the head at height 1.675 with no rotation.
        core.SetMouseAim(true);
        core.Step(100, null, output);
        Assert.Equal(BridgeCore.PoseBit, output[BridgeCore.Head].flags);
        Assert.Equal(new Vector3(0, 1.675f, 0), output[BridgeCore.Head].position);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, output[BridgeCore.Head].rotation));

        // 100 units of horizontal mouse movement are expected to turn the head 8 degrees.
        core.AddMouseLook(new Vector2(100, 0));
        core.Step(100.01, null, output);
        Assert.Equal(8f, Quaternion.Angle(Quaternion.identity, output[BridgeCore.Head].rotation), 2);

        // The menu pose target is the head position plus (0.21, -0.08, -0.44), turned -8 degrees
        // about the up axis to follow the head's yaw.
        Vector3 menuPlace = new Vector3(0, 1.675f, 0) + Quaternion.AngleAxis(-8f, Vector3.up) * new Vector3(0.21f, -0.08f, -0.44f);
        float before = (output[BridgeCore.UserRight].position - menuPlace).magnitude;
        core.SetMouseMenuPose(true);
        core.Step(100.11, null, output);
        float during = (output[BridgeCore.UserRight].position - menuPlace).magnitude;
        core.Step(100.5, null, output);
        // After 0.1 s the hand must be closer to the target but not yet there; by 100.5 it must be
        // within 1 mm.
        Assert.InRange(during, 0.01f, before - 0.01f);
        Assert.True(core.MouseMenuPoseSettled);
        Assert.Equal(0f, (output[BridgeCore.UserRight].position - menuPlace).magnitude, 3);
    }
}
