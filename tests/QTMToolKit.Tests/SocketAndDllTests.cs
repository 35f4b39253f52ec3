/*
 * Drives SocketCommunicator against a loopback listener and DLLOperations against a temporary
 * file. The socket test writes and reads hex text. It then checks that a read timeout, a reused or
 * unknown socket index, and use after close each throw. The peer thread keeps its end open so the
 * timeout is a real one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALNOZA.QTMToolKit.DLLTools;
using RALNOZA.QTMToolKit.Network;
using Xunit;

public class SocketAndDllTests
{
    [Fact]
    public void TcpByteExchange()
    {
        // Port 0 lets the system choose a free port, which is read back below.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        byte[] received = new byte[3];
        Thread peer = new Thread(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                // Read may return fewer bytes than asked for, so it loops until all three arrive.
                for (int read = 0; read < 3; read += stream.Read(received, read, 3 - read)) { }
                stream.Write(new byte[] { 0x10, 0xFF, 0x0A }, 0, 3);
                // Keeps the connection open while the client's 300 ms read times out.
                Thread.Sleep(1500);
            }
        });
        peer.Start();
        // Clears any synchronization context on this thread before the communicator is created, so
        // nothing it schedules is posted back to the test's context.
        SynchronizationContext.SetSynchronizationContext(null);
        SocketCommunicator sockets = new SocketCommunicator();
        try
        {
            sockets.CreateSocket(0, "127.0.0.1", port);
            // Index 0 is already in use.
            Assert.Throws<Exception>(() => sockets.CreateSocket(0, "127.0.0.1", port));
            // Comma-separated hex pairs in either case. The empty entry is skipped, so the three
            // bytes 0A FF 10 are sent.
            sockets.WriteBytesToCurrentSocket("0A,ff,,10", 1000);
            // Bytes read come back as upper-case hex pairs joined by commas.
            Assert.Equal("10,FF,0A", sockets.ReadFromCurrentSocket(3, 2000));
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, received);

            Exception timeout = Assert.Throws<Exception>(() => sockets.ReadFromCurrentSocket(1, 300));
            Assert.Equal("Read time out occured", timeout.Message);
            // No socket exists at index 1.
            Assert.Throws<Exception>(() => sockets.SetCurrentSocket(1, "127.0.0.1", port));
            sockets.SetCurrentSocket(0, "127.0.0.1", port);
            sockets.CloseCurrentSocket();
            Assert.Throws<Exception>(() => sockets.WriteBytesToCurrentSocket("01", 100));
            Assert.Throws<Exception>(() => sockets.CloseCurrentSocket());
        }
        finally
        {
            peer.Join();
            listener.Stop();
        }
    }

    [Fact]
    public void LoadAndUnloadDllOnTarget()
    {
        // GetTempFileName creates an empty file, which LoadDLL accepts as a DotNET library on
        // target Bench.
        string dll = Path.GetTempFileName();
        DLLOperations operations = new DLLOperations { TargetName = "Bench", DLLName = dll, DLLType = "DotNET" };
        // Unloading before any load, or a second time, returns false.
        Assert.False(operations.UnloadDLL());
        Assert.True(operations.LoadDLL());
        Assert.True(operations.UnloadDLL());
        Assert.False(operations.UnloadDLL());

        operations.DLLName = dll + ".missing";
        Assert.False(operations.LoadDLL());
        File.Delete(dll);
    }
}
