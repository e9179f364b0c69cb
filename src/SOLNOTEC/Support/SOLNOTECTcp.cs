/*
 * Link starts one background thread running run, which repeats session until Dispose is called or
 * reconnecting is turned off. session connects within connectTimeout, then loops, polling the
 * socket every 0.2 s. Each pass it fires onHeartbeat when due, ends the session when no data
 * follows a heartbeat in time, and passes each chunk of received data to onRx. TxSend may be
 * called from any thread. It writes to the current client under a lock, and only while connected.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /* A TCP client that keeps its link: heartbeats while connected, drops a silent link, reconnects. */
    public class SOLNOTECTcp : IDisposable
    {
        public bool autoReconnect;
        /// <summary>
        /// Seconds run waits between the end of one session and the next attempt. Dispose cuts the
        /// wait short.
        /// </summary>
        public int reconnectDelay = 20;
        public int connectTimeout = 5;
        /// <summary>
        /// Seconds between heartbeats. Zero or less turns heartbeats off, and then a silent link is
        /// never dropped.
        /// </summary>
        public int heartbeatInterval;
        /// <summary>
        /// Seconds allowed after a heartbeat for any data to arrive. With interval 30 and timeout
        /// 10, a beat at 30 s and no data by 40 s ends the session.
        /// </summary>
        public int heartbeatTimeout;
        public bool traceRx;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected;
        public Action onDisconnected;
        public Action<byte[]> onRx;
        public Action onHeartbeat;

        public bool isConnected { get; private set; }

        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke($"SOLNOTECTcp.Link({host}:{port})");
            _host = host;
            _port = port;
            new Thread(run) { IsBackground = true, Name = "SOLNOTECTcp " + host }.Start();
            // With wait false this returns true at once. With wait true it returns false if no
            // connection comes within connectTimeout, but the thread keeps trying either way.
            return !wait || SpinWait.SpinUntil(() => isConnected, TimeSpan.FromSeconds(connectTimeout));
        }

        public bool TxSend(byte[] data)
        {
            // The field is read once into a local, so a reconnect that swaps _client partway
            // through cannot change which client is written to.
            var client = _client;
            if (!isConnected || client == null) return false;
            try
            {
                // The lock keeps writes from several threads from interleaving their bytes on the
                // stream.
                lock (_txLock) client.GetStream().Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECTcp.TxSend", e);
                return false;
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECTcp.Dispose()");
            _disposed = true;
            _stop.Set();
            _client?.Close();
        }

        private void run()
        {
            while (!_disposed)
            {
                try
                {
                    session();
                }
                catch (Exception e)
                {
                    if (!_disposed) onException?.Invoke($"SOLNOTECTcp {_host}:{_port}", e);
                }
                // isConnected is cleared and the client closed after every session, whether it
                // ended normally or by exception, so TxSend refuses data until the next connect.
                var was = isConnected;
                isConnected = false;
                _client?.Close();
                if (_disposed) return;
                // onDisconnected fires only if this session had connected. A failed connect
                // attempt raises no event.
                if (was) onDisconnected?.Invoke();
                // WaitOne returns true when Dispose sets _stop, so the thread exits at once
                // instead of sleeping through the delay.
                if (!autoReconnect || _stop.WaitOne(TimeSpan.FromSeconds(reconnectDelay))) return;
            }
        }

        private void session()
        {
            _client = new TcpClient();
            if (!_client.ConnectAsync(_host, _port).Wait(TimeSpan.FromSeconds(connectTimeout)))
            {
                // The exception ends the session. run reports it and then follows the normal
                // reconnect path.
                throw new TimeoutException("no connection within " + connectTimeout + " seconds");
            }
            // Dispose may have run while connecting was in progress. Returning here avoids
            // reporting a connection that is already being torn down.
            if (_disposed) return;
            isConnected = true;
            onConsole?.Invoke($"SOLNOTECTcp connected to {_host}:{_port}");
            onConnected?.Invoke();

            var buffer = new byte[4096];
            var lastRx = DateTime.Now;
            var lastBeat = DateTime.Now;
            var awaiting = false;
            while (!_disposed)
            {
                // Only one heartbeat is outstanding at a time. awaiting clears on any received
                // data, not on a specific reply.
                if (heartbeatInterval > 0 && !awaiting && (DateTime.Now - lastBeat).TotalSeconds >= heartbeatInterval)
                {
                    lastBeat = DateTime.Now;
                    awaiting = true;
                    onHeartbeat?.Invoke();
                }
                if (awaiting && lastRx < lastBeat && (DateTime.Now - lastBeat).TotalSeconds >= heartbeatTimeout)
                {
                    onConsole?.Invoke($"SOLNOTECTcp {_host}:{_port} silent after heartbeat");
                    return;
                }
                // The wait is 200000 microseconds, so when no data arrives the heartbeat checks
                // above still run about five times a second.
                if (!_client.Client.Poll(200000, SelectMode.SelectRead)) continue;

                var n = _client.GetStream().Read(buffer, 0, buffer.Length);
                // A read of zero bytes means the remote end closed the connection, and the session
                // ends.
                if (n <= 0) return;
                lastRx = DateTime.Now;
                awaiting = false;
                // The copy holds exactly n bytes. The handler can keep it while the buffer is
                // reused for the next read.
                var data = new byte[n];
                Array.Copy(buffer, data, n);
                if (traceRx) onConsole?.Invoke("SOLNOTECTcp rx " + BitConverter.ToString(data));
                onRx?.Invoke(data);
            }
        }

        private readonly object _txLock = new object();
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private volatile bool _disposed;
        private TcpClient _client;
        private string _host;
        private int _port;
    }
}
