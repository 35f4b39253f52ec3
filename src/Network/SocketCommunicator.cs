/*
 * Keeps several open TCP connections keyed by local port, remote address and remote port, with one
 * of them marked current. CreateSocket opens a connection and makes it current, SetCurrentSocket
 * switches to one already opened, and the read, write and close tests act on whichever is current.
 * Bytes cross the test boundary as comma-separated hex text. A read runs on a single reused
 * BackgroundWorker that fills a shared byte list and signals an AutoResetEvent when done, while
 * the calling thread waits on that event for up to the timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools;


namespace RALNOZA.QTMToolKit.Network
{
    [QTMTestClass]
    public class SocketCommunicator
    {
        TcpClient currentTcpClient = null;
        NetworkStream currentStream = null;
        /// <summary>
        /// Maps each GetSocketKey string to its client; CreateSocket adds entries and only
        /// CloseCurrentSocket removes them.
        /// </summary>
        private Dictionary<string, TcpClient> tcpClientDictionary = new Dictionary<string, TcpClient>();
        /// <summary>
        /// Key of the current connection, which CloseCurrentSocket uses to find the dictionary
        /// entry to drop.
        /// </summary>
        private string currentSocketKey = "";

        private BackgroundWorker backgroundWorker = null;
        public SocketCommunicator()
        {
            // One worker serves every read; RunWorkerAsync throws on a busy worker, so reads
            // cannot overlap, and cancellation support lets a timed-out read ask DoWork to stop.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += backgroundWorker_DoWork;
            backgroundWorker.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
        }

        [QTMTest(CanAddToTestPlan = true)]
        public void CreateSocket(int localPortNumber, string remoteHostAddress, int remotePortNumber)
        {
            string socketKey = GetSocketKey(localPortNumber, remoteHostAddress, remotePortNumber);
            if (tcpClientDictionary.ContainsKey(socketKey))
            {
                throw new Exception("Socket connection already exists. Call SetCurrentSocket to use the specified socket.");
            }
            string hostName = Dns.GetHostName();
            // IPAddress.Parse accepts only a literal address, so a host name here throws
            // FormatException before any socket exists.
            IPAddress remoteAddress = IPAddress.Parse(remoteHostAddress);
            // Local addresses are filtered to the remote address's family, so an IPv4 remote never
            // gets an IPv6 local endpoint.
            IPAddress[] localIPList = Array.FindAll(Dns.GetHostAddresses(hostName), ip => ip.AddressFamily == remoteAddress.AddressFamily);
            if (localIPList.Length <= 0) { throw new Exception("No local IP address found"); }

            // Binds to the first address of the remote address's family returned for the host
            // name, which may not be the interface that reaches the remote host.
            IPEndPoint localEndpoint = new IPEndPoint(localIPList[0], localPortNumber);
            // A client that cannot connect is closed, so its local port is freed and the current
            // socket stays as it was.
            TcpClient tcpClient = new TcpClient(localEndpoint);
            try { tcpClient.Connect(remoteAddress, remotePortNumber); }
            catch { tcpClient.Close(); throw; }
            // The connection is registered and made current in one step, so a later
            // SetCurrentSocket with the same three arguments finds it.
            currentTcpClient = tcpClient;
            currentStream = currentTcpClient.GetStream();
            currentSocketKey = socketKey;
            tcpClientDictionary[socketKey] = currentTcpClient;
        }

        [QTMTest(CanAddToTestPlan = true)]
        public void SetCurrentSocket(int localPortNumber, string remoteHostAddress, int remotePortNumber)
        {
            string socketKey = GetSocketKey(localPortNumber, remoteHostAddress, remotePortNumber);
            if (tcpClientDictionary.ContainsKey(socketKey))
            {
                currentTcpClient = tcpClientDictionary[socketKey];
                // The stream is fetched again so that currentStream always belongs to the selected
                // client.
                currentStream = currentTcpClient.GetStream();
                currentSocketKey = socketKey;
            }
            else
            {
                throw new Exception("Specified Socket connection does not exist. Call CreateSocket first."); 
            }
        }

        AutoResetEvent readCompleted = new AutoResetEvent(false);
        List<byte> readByteList = new List<byte>();
        [QTMTest(CanAddToTestPlan = true)]
        public string ReadFromCurrentSocket(int numberOfBytesToBeRead, int timeout)
        {
            // TcpClient.Connected reports the state as of the last I/O operation on the socket.
            if (currentTcpClient != null)
            {
                if (!currentTcpClient.Connected)
                {
                    throw new Exception("No Socket Connection not established");
                }
            }
            else
            {
                throw new Exception("Socket not initialized properly");
            }
            // ReadTimeout bounds each blocking Read inside DoWork, which matters after a cancel
            // because DoWork checks CancellationPending only between reads.
            currentStream.ReadTimeout = timeout;

            // Shared read state is reset before the worker starts, so an exception, signal or
            // bytes left over from the previous read cannot leak into this one.
            lastException = null;
            readCompleted.Reset();
            readByteList.Clear();
            backgroundWorker.RunWorkerAsync(numberOfBytesToBeRead);
            // WaitOne returns false if RunWorkerCompleted has not signalled within timeout
            // milliseconds.
            bool receivedResponse = readCompleted.WaitOne(timeout);
            if (!receivedResponse)
            {
                // After cancelling, the thread spins until the worker is idle, so the next read
                // can start it again; this can take up to the stream's ReadTimeout if DoWork is
                // inside Read.
                backgroundWorker.CancelAsync();
                while (backgroundWorker.IsBusy);
                throw new Exception("Read time out occured");
            }
            if (lastException != null)
            {
                // An exception thrown inside DoWork arrives through RunWorkerCompleted and is
                // rethrown on the caller's thread.
                throw lastException;
            }
            // BitConverter produces dash-separated hex such as "0A-FF-10", which becomes
            // "0A,FF,10", the same form WriteBytesToCurrentSocket accepts; no bytes gives an empty
            // string.
            string hexReadString = BitConverter.ToString(readByteList.ToArray());

            hexReadString = hexReadString.Replace('-', ',');
            return hexReadString;
        }

        [QTMTest(CanAddToTestPlan = true)]
        public void WriteBytesToCurrentSocket(string csvString, int timeout)
        {
            if (currentTcpClient != null)
            {
                if (!currentTcpClient.Connected)
                {
                    throw new Exception("No Socket Connection not established");
                }
            }
            else
            {
                throw new Exception("Socket not initialized properly");
            }


            // Each token is parsed as one hex byte, so "0A,ff,10" writes 0x0A, 0xFF, 0x10; empty
            // entries are dropped, and a token above FF or a non-hex token throws before anything
            // is sent.
            string[] hexStrings = csvString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] buffer = new byte[hexStrings.Length];
            for (int i = 0; i < hexStrings.Length; i++)
            {
                buffer[i] = byte.Parse(hexStrings[i], NumberStyles.HexNumber);
            }
            currentStream.WriteTimeout = timeout;
            currentStream.Write(buffer, 0, buffer.Length);
        }

        [QTMTest(CanAddToTestPlan = true)]
        public void CloseCurrentSocket()
        {
            // The current stream and client are closed and cleared before the dictionary is
            // checked, so the exception below comes after the connection is already shut.
            if (currentStream != null)
            {
                currentStream.Close();
            }
            if (currentTcpClient != null)
            {
                currentTcpClient.Close();
            }
            currentStream = null;
            currentTcpClient = null;
            // currentSocketKey is left as is after removal, so a second close finds no entry and
            // throws.
            if (tcpClientDictionary.ContainsKey(currentSocketKey))
            {
                tcpClientDictionary.Remove(currentSocketKey);
            }
            else
            {
                throw new Exception("Cannot close socket. Socket does not exist.");
            }
        }

        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            int NumBytes = (int)e.Argument;
            int bytesToRead = 1024;
            byte[] buffer = new byte[bytesToRead];
            int bytesRead;
            // A positive count reads until at least that many bytes are collected; each Read takes
            // up to 1024 bytes, so asking for 4 while 10 are waiting returns all 10.
            if (NumBytes > 0)
            {
                while (!backgroundWorker.CancellationPending)
                {
                    if (readByteList.Count >= NumBytes)
                        break;
                    bytesRead = currentStream.Read(buffer, 0, bytesToRead);
                    for (int i = 0; i < bytesRead; i++)
                        readByteList.Add(buffer[i]);
                }
            }
            else
            {
                // A count of zero or less waits until data arrives or the read is cancelled, then
                // drains only what is already buffered, stopping as soon as DataAvailable turns
                // false.
                do
                {
                    if (backgroundWorker.CancellationPending)
                        break;
                } while (!currentStream.DataAvailable);
                while (!backgroundWorker.CancellationPending && currentStream.DataAvailable)
                {
                    bytesRead = currentStream.Read(buffer, 0, bytesToRead);
                    for (int i = 0; i < bytesRead; i++)
                        readByteList.Add(buffer[i]);
                }
            }
        }

        Exception lastException = null;
        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error is null when DoWork finished normally; setting the event wakes the thread
            // waiting in ReadFromCurrentSocket.
            lastException = e.Error;
            readCompleted.Set();
        }

        private string GetSocketKey(int localPortNumber, string remoteHostAddress, int remotePortNumber)
        {
            return String.Format("{0}:{1}:{2}", localPortNumber, remoteHostAddress, remotePortNumber.ToString());
        }
    }
}
