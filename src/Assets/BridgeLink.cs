/*
 * Runs a background thread that exchanges fixed-size UDP packets with a driver on the loopback
 * interface. Each tick it waits up to 10 ms for tracker packets, drains them and passes any valid
 * data to BridgeCore.Step. It sends the resulting snapshot back when the data is fresh, the output
 * changed, or 100 ms have passed since the last send. Dispose stops the loop and then closes the
 * socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public sealed class BridgeLink : IDisposable
{
    const int TickMilliseconds = 10;
    const double KeepAliveSeconds = 0.1;
    // SIO_UDP_CONNRESET：关掉后，驱动没在听时收包不会报 10054。
    const int SioUdpConnReset = -1744830452;

    readonly BridgeCore core;
    readonly Socket socket;
    readonly IPEndPoint driver;
    readonly Thread thread;
    public int DriverPort { get { return driver.Port; } }
    volatile bool running = true;

    public BridgeLink(BridgeCore core, int driverPort)
    {
        this.core = core;
        driver = new IPEndPoint(IPAddress.Loopback, driverPort);
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            socket.IOControl(SioUdpConnReset, new byte[4], null);
        // Bound to an OS-chosen loopback port; the same socket sends to the driver's port.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        thread = new Thread(Loop) { IsBackground = true, Name = "BridgeLink" };
        thread.Start();
    }

    public void Dispose()
    {
        if (!running) return;
        running = false;
        // Waits for the current tick to finish (one poll of up to 10 ms plus a step) before the
        // socket is closed.
        thread.Join();
        socket.Close();
    }

    void Loop()
    {
        // Twice the packet size, so a longer datagram is read at its real length and fails the
        // length check.
        byte[] rx = new byte[BridgePacket.Size * 2];
        byte[] tx = new byte[BridgePacket.Size];
        BridgeDevice[] tracker = new BridgeDevice[BridgePacket.DeviceCount];
        BridgeDevice[] output = new BridgeDevice[BridgePacket.DeviceCount];
        uint sequence = 0;
        double lastSend = double.NegativeInfinity; // 首帧必发。

        while (running)
        {
            // 把待收的包排空，用带超时的轮询代替阻塞，好控制退出。
            bool fresh = false;
            try
            {
                if (socket.Poll(TickMilliseconds * 1000, SelectMode.SelectRead))
                {
                    // Later valid packets overwrite earlier ones in tracker; fresh is true if any
                    // packet in the drain was valid.
                    do { fresh |= BridgePacket.ReadTracker(rx, socket.Receive(rx), tracker); }
                    while (socket.Available > 0);
                }
            }
            catch (SocketException) { fresh = false; }

            double now = BridgeClock.Now;
            // Passing null tells Step that no new data arrived this tick.
            bool visible = core.Step(now, fresh ? tracker : null, output);
            if (fresh || visible || now - lastSend >= KeepAliveSeconds)
            {
                // Pre-incremented, so the first packet carries 1; the counter wraps after
                // uint.MaxValue.
                BridgePacket.WriteBridge(tx, ++sequence, output);
                try { socket.SendTo(tx, driver); }
                catch (SocketException) { }
                lastSend = now;
            }
        }
    }
}
