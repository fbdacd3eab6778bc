/*
 * Converts between byte buffers and BridgeDevice arrays for two UDP packet formats that share one
 * 496-byte layout. ReadTracker parses incoming tracker packets, version 6, into an array the
 * caller supplies. WriteBridge fills an outgoing buffer as version 2 with a different fourth magic
 * byte. Both walk a 12-byte header followed by 11 device records of 44 bytes.
 */
using System;
using UnityEngine;

/// <summary>
/// 包头 12 字节：4 字节魔数、u32 版本号、u32 序号；其后是每台 44 字节的设备数组。
/// 版本对不上的包丢弃。
/// </summary>
public static class BridgePacket
{
    public const int DeviceCount = 11;
    public const int HeaderSize = 12;
    public const int DeviceSize = 44;
    /// <summary>
    /// 12 + 44 × 11 = 496 bytes.
    /// </summary>
    public const int Size = HeaderSize + DeviceSize * DeviceCount;
    public const uint TrackerVersion = 6;
    public const uint BridgeVersion = 2;

    /// <summary>读驱动的追踪包，长度或魔数或版本对不上都返回 false。</summary>
    public static bool ReadTracker(byte[] data, int length, BridgeDevice[] devices)
    {
        // Only datagrams of exactly this size pass, and the first four bytes must match the
        // tracker magic.
        if (length != Size || data[0] != 'D' || data[1] != 'M' || data[2] != 'V' || data[3] != 'R')
        {
            return false;
        }
        // BitConverter reads every field in the host's byte order.
        if (BitConverter.ToUInt32(data, 4) != TrackerVersion)
        {
            return false;
        }

        for (int i = 0; i < DeviceCount; i++)
        {
            // Record i starts at 12 + 44i: flags at +0, position xyz at +4..+15, rotation xyzw at
            // +16..+31, trigger at +32, trackpad xy at +36..+43.
            int offset = HeaderSize + i * DeviceSize;
            // Fields are overwritten in place, so devices must hold at least 11 entries; a
            // rejected packet leaves the array untouched.
            devices[i].flags = BitConverter.ToUInt32(data, offset);
            devices[i].position = new Vector3(
                BitConverter.ToSingle(data, offset + 4),
                BitConverter.ToSingle(data, offset + 8),
                BitConverter.ToSingle(data, offset + 12));
            devices[i].rotation = new Quaternion(
                BitConverter.ToSingle(data, offset + 16),
                BitConverter.ToSingle(data, offset + 20),
                BitConverter.ToSingle(data, offset + 24),
                BitConverter.ToSingle(data, offset + 28));
            devices[i].trigger = BitConverter.ToSingle(data, offset + 32);
            devices[i].trackpad = new Vector2(
                BitConverter.ToSingle(data, offset + 36),
                BitConverter.ToSingle(data, offset + 40));
        }
        return true;
    }

    /// <summary>把输出数组写进 data；调用方自行分配缓冲区并复用。</summary>
    public static void WriteBridge(byte[] data, uint sequence, BridgeDevice[] devices)
    {
        // The span covers exactly Size bytes, so a buffer shorter than 496 throws here; every
        // write below fits inside it.
        Span<byte> span = new Span<byte>(data, 0, Size);

        data[0] = (byte)'D'; data[1] = (byte)'M'; data[2] = (byte)'V'; data[3] = (byte)'B';
        BitConverter.TryWriteBytes(span.Slice(4), BridgeVersion);
        // Sequence sits at byte 8, after the magic and the version.
        BitConverter.TryWriteBytes(span.Slice(8), sequence);

        for (int i = 0; i < DeviceCount; i++)
        {
            int offset = HeaderSize + i * DeviceSize;
            var device = devices[i];
            BitConverter.TryWriteBytes(span.Slice(offset), device.flags);
            BitConverter.TryWriteBytes(span.Slice(offset + 4), device.position.x);
            BitConverter.TryWriteBytes(span.Slice(offset + 8), device.position.y);
            BitConverter.TryWriteBytes(span.Slice(offset + 12), device.position.z);
            BitConverter.TryWriteBytes(span.Slice(offset + 16), device.rotation.x);
            BitConverter.TryWriteBytes(span.Slice(offset + 20), device.rotation.y);
            BitConverter.TryWriteBytes(span.Slice(offset + 24), device.rotation.z);
            BitConverter.TryWriteBytes(span.Slice(offset + 28), device.rotation.w);
            BitConverter.TryWriteBytes(span.Slice(offset + 32), device.trigger);
            BitConverter.TryWriteBytes(span.Slice(offset + 36), device.trackpad.x);
            BitConverter.TryWriteBytes(span.Slice(offset + 40), device.trackpad.y);
        }
    }
}
