/*
 * Wraps one IPv4 UDP socket bound to localPort, with a background thread that passes each received
 * datagram and its sender to onDataBytes. Start applies the options chosen in the constructor, and
 * Stop closes the socket, which ends the receive loop. The static helpers split a configured
 * address list and work out broadcast endpoints. These come from the SOLNOTEC_BROADCAST variable,
 * or else from the subnet of each IPv4 interface that is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A UDP socket with a receive loop that hands every datagram to onDataBytes.
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        /// <summary>
        /// The environment variable that names the broadcast targets (addresses separated by
        /// commas, semicolons or spaces) in place of those of this machine's interfaces.
        /// </summary>
        public const string cTargetsSetting = "SOLNOTEC_BROADCAST";

        public Action<string>? onConsole;
        public Action<string, Exception>? onException;
        public Action<IPEndPoint, byte[]>? onDataBytes;
        /// <summary>The local port to bind; 0 takes any free one.</summary>
        public int localPort;
        /// <summary>Trace every received datagram through onConsole.</summary>
        public bool traceRx;

        readonly string name_;
        /// <summary>
        /// Fixed at construction and applied again on each Start.
        /// </summary>
        readonly bool reuseAddress_, dontFragment_, broadcast_, multicastLoopback_;
        Socket? socket_;
        Thread? thread_;

        public SOLNOTECUdp(string name, int port, bool reuseAddress, bool dontFragment, bool broadcast, bool multicastLoopback)
        {
            name_ = name;
            localPort = port;
            reuseAddress_ = reuseAddress;
            dontFragment_ = dontFragment;
            broadcast_ = broadcast;
            multicastLoopback_ = multicastLoopback;
        }

        /// <summary>
        /// True from a successful Start until Stop; it does not check whether the thread still
        /// runs.
        /// </summary>
        public bool IsRunning { get { return thread_ != null; } }

        public void Start()
        {
            onConsole?.Invoke($"SOLNOTECUdp.Start({name_}) port:{localPort}");
            try
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // ReuseAddress is set before Bind, the only point where it has effect.
                if (reuseAddress_) socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                if (dontFragment_) socket.DontFragment = true;
                if (broadcast_) socket.EnableBroadcast = true;
                if (multicastLoopback_) socket.MulticastLoopback = true;
                // Binds on all interfaces; localPort 0 lets the system pick a free port.
                socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
                socket_ = socket;
                // The thread gets the socket itself, so a later Stop or Start that changes socket_
                // does not change which socket this loop reads.
                thread_ = new Thread(() => Receive(socket)) { IsBackground = true, Name = name_ };
                thread_.Start();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"SOLNOTECUdp.Start({name_})", ex);
                // Stop clears socket_ and thread_, so IsRunning is false after a failed start.
                Stop();
            }
        }

        void Receive(Socket socket)
        {
            byte[] buffer = new byte[2048];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = socket.ReceiveFrom(buffer, ref remote); }
                catch (Exception) { return; } // stopped
                // Each datagram is copied out, so a handler may keep it while the buffer is
                // reused.
                byte[] data = buffer.AsSpan(0, n).ToArray();
                if (traceRx)
                    onConsole?.Invoke($"SOLNOTECUdp.Receive({name_}) from {remote}: {BitConverter.ToString(data)}");
                // A handler exception is reported and receiving goes on.
                try { onDataBytes?.Invoke((IPEndPoint)remote, data); }
                catch (Exception ex) { onException?.Invoke($"SOLNOTECUdp.Receive({name_})", ex); }
            }
        }

        public void Send(byte[] bytes, IPEndPoint endPoint)
        {
            try
            {
                // After Stop socket_ is null and nothing is sent; send errors are reported, not
                // thrown.
                socket_?.SendTo(bytes, endPoint);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"SOLNOTECUdp.Send({name_}) to {endPoint}", ex);
            }
        }

        public void Stop()
        {
            // The fields are cleared before the socket is disposed.
            Socket? socket = socket_;
            socket_ = null;
            thread_ = null;
            socket?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The configured addresses, split at commas, semicolons and spaces, blanks dropped.</summary>
        public static List<string> addressList(string text, Action<string>? console)
        {
            List<string> list = (text ?? string.Empty).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            console?.Invoke("SOLNOTECUdp.addressList() " + string.Join(",", list));
            return list;
        }

        /// <summary>
        /// The broadcast address of every IPv4 interface that is up, or the targets that the
        /// setting cTargetsSetting names.
        /// </summary>
        public static List<IPEndPoint> broadcastTargets(int port, Action<string>? console, Action<string, Exception>? exception)
        {
            List<IPEndPoint> targets = new List<IPEndPoint>();
            try
            {
                string? setting = Environment.GetEnvironmentVariable(cTargetsSetting);
                // An unset or whitespace-only setting falls back to the interfaces.
                if (!string.IsNullOrWhiteSpace(setting))
                {
                    foreach (string address in addressList(setting, console))
                        targets.Add(new IPEndPoint(IPAddress.Parse(address), port));
                }
                else
                {
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (nic.OperationalStatus != OperationalStatus.Up)
                            continue;
                        foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                                continue;
                            byte[] address = unicast.Address.GetAddressBytes();
                            byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                            for (int i = 0; i < 4; i++)
                                address[i] |= (byte)~mask[i];
                            IPEndPoint target = new IPEndPoint(new IPAddress(address), port);
                            // Addresses on the same subnet give the same target, which is added
                            // once.
                            if (!targets.Contains(target))
                                targets.Add(target);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the targets collected so far are still returned.
                exception?.Invoke("SOLNOTECUdp.broadcastTargets()", ex);
            }
            console?.Invoke("SOLNOTECUdp.broadcastTargets() " + string.Join(",", targets));
            return targets;
        }
    }
}
