// GoodWe inverter stand-in: not a real inverter, a small simulation that lets the driver run on
// this machine. Each simulated inverter sits on its own loopback address (127.0.0.2, ...) and
// answers the WiFi kit's discovery datagram on UDP 48899 (also sent as a broadcast to
// 127.255.255.255), Modbus RTU over UDP on 8899 (answers prefixed with 0xAA 0x55) and Modbus/TCP
// on a port of choice. It holds the nameplate (35000), live (35100) and battery (37000) registers;
// others are refused with Modbus exception 2. It answers loopback senders only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GoodWeStandIn
{
    public class SimulatedInverter
    {
        public string Address = "127.0.0.2";
        public string Serial = "SN0000000001";
        public string Model = "GW5000-EH";
        public string Firmware = "V1.0";
        /// <summary>Reports a battery in the live block and holds the battery block.</summary>
        public bool Battery;
        /// <summary>Reports a battery in the live block but refuses the battery block.</summary>
        public bool RefuseBattery;
        /// <summary>Refuses the nameplate block.</summary>
        public bool NoNameplate;

        /// <summary>"ADDRESS,SERIAL,MODEL,FIRMWARE[,battery][,refuse-battery][,noplate]"</summary>
        public static SimulatedInverter Parse(string text)
        {
            string[] parts = text.Split(',');
            SimulatedInverter inverter = new SimulatedInverter { Address = parts[0] };
            if (parts.Length > 1) inverter.Serial = parts[1];
            if (parts.Length > 2) inverter.Model = parts[2];
            if (parts.Length > 3) inverter.Firmware = parts[3];
            for (int i = 4; i < parts.Length; i++)
            {
                inverter.Battery |= parts[i] == "battery";
                inverter.RefuseBattery |= parts[i] == "refuse-battery";
                inverter.NoNameplate |= parts[i] == "noplate";
            }
            return inverter;
        }

        /// <summary>The registers, or null with the Modbus exception code to answer.</summary>
        public ushort[]? Read(int start, int count, out byte exception)
        {
            exception = 2;
            ushort[]? block = null;
            int first = 0;
            // A quantity of zero inside a block gets a normal empty answer here. The Modbus
            // specification answers quantities outside 1 to 125 with exception 3, which this stub
            // never sends.
            if (start >= 35000 && start + count <= 35033 && !NoNameplate) { block = Nameplate(); first = 35000; }
            else if (start >= 35100 && start + count <= 35225) { block = Live(); first = 35100; }
            else if (start >= 37000 && start + count <= 37024 && Battery) { block = BatteryBlock(); first = 37000; }
            if (block == null)
                return null;
            return block.AsSpan(start - first, count).ToArray();
        }

        ushort[] Nameplate()
        {
            ushort[] r = new ushort[33];
            r[1] = 1; // protocol version
            PutText(r, 3, 8, Serial);
            PutText(r, 11, 5, Model);
            PutText(r, 21, 6, Firmware);
            return r;
        }

        ushort[] Live()
        {
            // PV power follows the clock, so every poll has something new to report.
            int second = (int)DateTime.Now.TimeOfDay.TotalSeconds;
            int pv1 = 1500 + 10 * (second % 100), pv2 = 800;
            int battery = Battery || RefuseBattery ? 300 : 0; // discharging
            int house = 1200;
            ushort[] r = new ushort[125];
            Put32(r, 5, pv1);
            Put32(r, 9, pv2);
            r[40] = (ushort)(short)(pv1 + pv2 + battery - house); // export positive
            r[76] = 351; // 35.1 °C
            r[80] = 512; // 51.2 V
            r[81] = (ushort)(short)(battery * 100 / 512);
            Put32(r, 82, battery);
            r[84] = (ushort)(battery != 0 ? 2 : 0); // battery mode
            r[87] = 1; // work mode
            Put32(r, 91, 123450 + second / 100);
            return r;
        }

        ushort[] BatteryBlock()
        {
            ushort[] r = new ushort[24];
            r[3] = 250; // 25.0 °C
            r[7] = (ushort)(80 - DateTime.Now.Minute % 10); // level, %
            return r;
        }

        static void PutText(ushort[] r, int index, int count, string text)
        {
            byte[] bytes = new byte[count * 2];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, bytes.Length), bytes, 0);
            for (int i = 0; i < count; i++)
                r[index + i] = (ushort)(bytes[i * 2] << 8 | bytes[i * 2 + 1]);
        }

        static void Put32(ushort[] r, int index, int value)
        {
            r[index] = (ushort)(value >> 16);
            r[index + 1] = (ushort)value;
        }

        /// <summary>The answer PDU to a request PDU.</summary>
        public byte[] Answer(byte[] pdu)
        {
            if (pdu.Length < 5 || pdu[0] != 3)
                return new byte[] { (byte)(pdu[0] | 0x80), 1 };
            ushort[]? registers = Read(pdu[1] << 8 | pdu[2], pdu[3] << 8 | pdu[4], out byte exception);
            if (registers == null)
                return new byte[] { 0x83, exception };
            byte[] answer = new byte[2 + registers.Length * 2];
            answer[0] = 3;
            answer[1] = (byte)(registers.Length * 2);
            for (int i = 0; i < registers.Length; i++)
            {
                answer[2 + i * 2] = (byte)(registers[i] >> 8);
                answer[3 + i * 2] = (byte)registers[i];
            }
            return answer;
        }
    }

    /// <summary>Serves the simulated inverters until disposed.</summary>
    public class StandIn : IDisposable
    {
        public const int cDiscoveryPort = 48899;
        public const int cRtuPort = 8899;
        public const string cDiscovery = "WIFIKIT-214028-READ";

        readonly List<SimulatedInverter> inverters_;
        readonly int tcpPort_;
        readonly List<IDisposable> sockets_ = new List<IDisposable>();
        readonly Dictionary<SimulatedInverter, Socket> discovery_ = new Dictionary<SimulatedInverter, Socket>();

        public StandIn(int tcpPort, List<SimulatedInverter> inverters)
        {
            tcpPort_ = tcpPort;
            inverters_ = inverters;
        }

        public void Start()
        {
            Socket broadcast = Udp(new IPEndPoint(IPAddress.Parse("127.255.255.255"), cDiscoveryPort));
            Loop(broadcast, (remote, data) => { foreach (SimulatedInverter inverter in inverters_) Discovered(inverter, remote, data); });
            foreach (SimulatedInverter inverter in inverters_)
            {
                IPAddress address = IPAddress.Parse(inverter.Address);
                Socket discovery = Udp(new IPEndPoint(address, cDiscoveryPort));
                discovery_[inverter] = discovery;
                Loop(discovery, (remote, data) => Discovered(inverter, remote, data));
                Socket rtu = Udp(new IPEndPoint(address, cRtuPort));
                Loop(rtu, (remote, data) => Rtu(inverter, rtu, remote, data));
                if (tcpPort_ > 0)
                {
                    TcpListener listener = new TcpListener(address, tcpPort_);
                    listener.Start();
                    sockets_.Add(listener.Server);
                    Background(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Background(() => Tcp(inverter, client)); } });
                }
                Console.WriteLine($"Inverter {inverter.Serial} ({inverter.Model}, {inverter.Firmware}{(inverter.Battery ? ", battery" : "")}) on {inverter.Address}: UDP {cDiscoveryPort}, {cRtuPort}{(tcpPort_ > 0 ? ", TCP " + tcpPort_ : "")}");
            }
        }

        Socket Udp(IPEndPoint endPoint)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(endPoint);
            sockets_.Add(socket);
            return socket;
        }

        static void Background(Action action)
        {
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        static void Loop(Socket socket, Action<IPEndPoint, byte[]> handle)
        {
            Background(() =>
            {
                byte[] buffer = new byte[1024];
                while (true)
                {
                    EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    int n = socket.ReceiveFrom(buffer, ref remote);
                    IPEndPoint sender = (IPEndPoint)remote;
                    if (IPAddress.IsLoopback(sender.Address))
                        handle(sender, buffer.AsSpan(0, n).ToArray());
                }
            });
        }

        void Discovered(SimulatedInverter inverter, IPEndPoint remote, byte[] data)
        {
            if (Encoding.ASCII.GetString(data) == cDiscovery)
                discovery_[inverter].SendTo(Encoding.ASCII.GetBytes($"{inverter.Address},{inverter.Serial},WiFi kit"), remote);
        }

        static void Rtu(SimulatedInverter inverter, Socket socket, IPEndPoint remote, byte[] frame)
        {
            if (frame.Length < 4 || Crc16(frame, frame.Length - 2) != (frame[^2] | frame[^1] << 8))
                return;
            byte[] answer = inverter.Answer(frame.AsSpan(1, frame.Length - 3).ToArray());
            byte[] reply = new byte[answer.Length + 5];
            reply[0] = 0xAA;
            reply[1] = 0x55;
            reply[2] = frame[0];
            answer.CopyTo(reply, 3);
            ushort crc = Crc16(reply.AsSpan(2).ToArray(), answer.Length + 1);
            reply[^2] = (byte)crc;
            reply[^1] = (byte)(crc >> 8);
            socket.SendTo(reply, remote);
        }

        static void Tcp(SimulatedInverter inverter, TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] pdu = new byte[(header[4] << 8 | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    byte[] answer = inverter.Answer(pdu);
                    byte[] reply = new byte[7 + answer.Length];
                    Array.Copy(header, reply, 4);
                    reply[5] = (byte)(answer.Length + 1);
                    reply[6] = header[6];
                    answer.CopyTo(reply, 7);
                    stream.Write(reply);
                }
            }
        }

        static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        public void Dispose()
        {
            foreach (IDisposable socket in sockets_)
                socket.Dispose();
        }
    }
}
