// A stand-in for the UDP side of the jaldanex SteamVR driver, written for this project from Bridge's packet layout.
// It answers whoever sends it DMVB packets with DMVR version 6 tracker packets, and prints what the bridge sends.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;

const int DeviceCount = 11, HeaderSize = 12, DeviceSize = 44, Size = HeaderSize + DeviceSize * DeviceCount;
const uint TrackerVersion = 6, BridgeVersion = 2;

int port = args.Length > 0 ? int.Parse(args[0]) : 40439;
var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine($"driver stand-in on 127.0.0.1:{port}; Ctrl+C or end of input stops it");

var gate = new object();
EndPoint bridge = null;
byte[] latest = null;
bool changed = false;

new Thread(() =>
{
    byte[] buffer = new byte[Size * 2];
    while (true)
    {
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
        int length;
        try { length = socket.ReceiveFrom(buffer, ref from); }
        catch (SocketException) { continue; }
        catch (ObjectDisposedException) { return; }
        if (length != Size || buffer[0] != 'D' || buffer[1] != 'M' || buffer[2] != 'V' || buffer[3] != 'B'
            || BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4)) != BridgeVersion)
            continue;
        lock (gate)
        {
            bridge = from;
            // The sequence number changes every packet; only the devices count as a change.
            if (latest == null || !buffer.AsSpan(HeaderSize, Size - HeaderSize).SequenceEqual(latest.AsSpan(HeaderSize, Size - HeaderSize)))
                changed = true;
            latest = buffer[..Size];
        }
    }
}) { IsBackground = true }.Start();

// Tracker packets at 90 Hz: the head still, both hands swaying slowly, the other devices untracked.
new Thread(() =>
{
    byte[] packet = new byte[Size];
    "DMVR"u8.CopyTo(packet);
    BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), TrackerVersion);
    var clock = System.Diagnostics.Stopwatch.StartNew();
    for (uint sequence = 1; ; sequence++)
    {
        float t = (float)clock.Elapsed.TotalSeconds, sway = 0.1f * MathF.Sin(t * 0.5f);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), sequence);
        Write(packet, 0, 0f, 1.7f, 0f);
        Write(packet, 1, -0.3f + sway, 0.9f, -0.1f);
        Write(packet, 2, 0.3f + sway, 0.9f, -0.1f);
        EndPoint to;
        lock (gate) to = bridge;
        if (to != null)
        {
            try { socket.SendTo(packet, to); }
            catch (SocketException) { }
        }
        Thread.Sleep(11);
    }
}) { IsBackground = true }.Start();

new Thread(() =>
{
    while (true)
    {
        Thread.Sleep(500);
        byte[] packet;
        lock (gate)
        {
            if (!changed) continue;
            changed = false;
            packet = latest;
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.f} bridge packet {BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(8))}");
        for (int i = 0; i < DeviceCount; i++)
        {
            var d = packet.AsSpan(HeaderSize + i * DeviceSize, DeviceSize);
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(d);
            if (flags == 0) continue;
            Console.WriteLine($"  {i,2} flags 0x{flags:X2} position ({F(d, 4)}, {F(d, 8)}, {F(d, 12)}) trigger {F(d, 32)} trackpad ({F(d, 36)}, {F(d, 40)})");
        }
    }
}) { IsBackground = true }.Start();

Console.CancelKeyPress += (_, e) => { e.Cancel = true; socket.Close(); Environment.Exit(0); };
while (Console.In.ReadLine() != null) { }
socket.Close();

static string F(ReadOnlySpan<byte> d, int offset) => BinaryPrimitives.ReadSingleLittleEndian(d.Slice(offset)).ToString("F3");

// One tracked device at a position, facing forward.
static void Write(byte[] packet, int index, float x, float y, float z)
{
    var d = packet.AsSpan(HeaderSize + index * DeviceSize, DeviceSize);
    BinaryPrimitives.WriteUInt32LittleEndian(d, 1u);
    BinaryPrimitives.WriteSingleLittleEndian(d.Slice(4), x);
    BinaryPrimitives.WriteSingleLittleEndian(d.Slice(8), y);
    BinaryPrimitives.WriteSingleLittleEndian(d.Slice(12), z);
    BinaryPrimitives.WriteSingleLittleEndian(d.Slice(28), 1f);
}
