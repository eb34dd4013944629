/*
 * Reads holding registers from a Modbus device in one of two ways. It sends RTU frames over a
 * connected UDP socket, whose answers carry a 0xAA 0x55 prefix, or uses Modbus/TCP with an MBAP
 * header. A caller first connects with ConnectUdp or Connect, then calls ReadHolding. ReadHolding
 * spaces requests by gapMs, repeats after no answer or a socket error up to retries times, and
 * leaves the reason for a null result in lastError and lastException. The static helpers text,
 * uint32 and int32 turn returned registers into strings and 32-bit numbers. All calls share one
 * socket and one transaction counter, and nothing here locks them.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A Modbus client reading holding registers: RTU frames over UDP, as the inverters' WiFi kit
    /// speaks (its answers start with 0xAA 0x55), or Modbus/TCP.
    /// </summary>
    public class SOLNOTECModbus : IDisposable
    {
        public Action<string>? onConsole;
        public Action<string, Exception>? onException;
        /// <summary>Wait for an answer, milliseconds.</summary>
        public int timeoutMs = 2000;
        /// <summary>Wait for a TCP connection, seconds.</summary>
        public int connectTimeout = 5;
        /// <summary>Least pause between two requests, milliseconds.</summary>
        public int gapMs = 0;
        /// <summary>Repeats of a request that got no answer.</summary>
        public int retries = 0;

        /// <summary>The Modbus exception code of the last failed read, 0 when none came.</summary>
        public int lastException { get; private set; }
        /// <summary>
        /// Set by a failed Open and by every failed read; ReadHolding clears it on entry.
        /// </summary>
        public string lastError { get; private set; } = string.Empty;

        /// <summary>
        /// Null while not connected; ReadHolding then fails with "not connected".
        /// </summary>
        Socket? socket_;
        bool rtu_;
        /// <summary>
        /// Incremented for each TCP request; as a ushort it wraps from 65535 to 0.
        /// </summary>
        ushort transaction_;
        /// <summary>
        /// Tick count of the last request, read by Pause to keep gapMs between requests.
        /// </summary>
        long lastRequest_;

        /// <summary>Modbus RTU over UDP. A ":port" on the host gives way to the port argument.</summary>
        public bool ConnectUdp(string host, int port)
        {
            return Open(host, port, true);
        }

        /// <summary>Modbus/TCP. A ":port" on the host gives way to the port argument.</summary>
        public bool Connect(string host, int port)
        {
            return Open(host, port, false);
        }

        bool Open(string host, int port, bool rtu)
        {
            onConsole?.Invoke($"SOLNOTECModbus.Open({host}, {port}) rtu:{rtu}");
            // Any earlier socket is closed first, so a failed Open leaves the client unconnected.
            Disconnect();
            rtu_ = rtu;
            try
            {
                string name = host.Split(':')[0];
                IPAddress? address;
                if (!IPAddress.TryParse(name, out address))
                    address = Array.Find(Dns.GetHostAddresses(name), a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    return Fail("no address for " + name);
                socket_ = rtu ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                    : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint endPoint = new IPEndPoint(address, port);
                // For UDP, Connect only fixes the remote end for Send and Receive and sends
                // nothing; for TCP the connect waits at most connectTimeout seconds, at least one.
                if (rtu)
                    socket_.Connect(endPoint);
                else if (!socket_.ConnectAsync(endPoint).Wait(Math.Max(1, connectTimeout) * 1000))
                    return Fail("connect timed out");
                return true;
            }
            catch (Exception ex)
            {
                // Waiting on ConnectAsync wraps failures in an AggregateException, so the inner
                // message is the one kept.
                return Fail((ex.InnerException ?? ex).Message);
            }
        }

        bool Fail(string error)
        {
            lastError = error;
            // Fail also closes the socket, so a later read reports "not connected".
            Disconnect();
            return false;
        }

        /// <summary>Function 3. The registers, or null with lastException and lastError set.</summary>
        public ushort[]? ReadHolding(byte unit, int address, int count)
        {
            lastException = 0;
            lastError = string.Empty;
            if (socket_ == null)
            {
                lastError = "not connected";
                return null;
            }
            // The PDU is function 3, then start address and count as two bytes each, high byte
            // first, e.g. address 0x0100, count 2 gives 03 01 00 00 02.
            byte[] pdu = { 3, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
            // With retries 0 there is one attempt, with 2 there are three.
            for (int attempt = 0; attempt <= retries; ++attempt)
            {
                try
                {
                    Pause();
                    byte[]? answer = rtu_ ? ExchangeRtu(unit, pdu) : ExchangeTcp(unit, pdu);
                    // A null exchange means a timeout or only bad frames; the next attempt runs,
                    // and if none is left lastError keeps the exchange's reason.
                    if (answer == null)
                        continue;
                    // 0x83 is function 3 with its high bit set, a Modbus exception reply whose
                    // next byte is the code; it is not repeated.
                    if (answer[0] == 0x83)
                    {
                        lastException = answer[1];
                        lastError = "Modbus exception " + answer[1];
                        return null;
                    }
                    // The byte count must be twice the register count, e.g. count 3 needs
                    // answer[1] equal to 6 and at least 8 bytes.
                    if (answer[0] != 3 || answer[1] != count * 2 || answer.Length < 2 + count * 2)
                    {
                        lastError = "unexpected answer";
                        return null;
                    }
                    ushort[] registers = new ushort[count];
                    for (int i = 0; i < count; i++)
                        registers[i] = (ushort)(answer[2 + i * 2] << 8 | answer[3 + i * 2]);
                    return registers;
                }
                catch (SocketException ex)
                {
                    // A socket error is retried on the next attempt; any other exception is
                    // reported and ends the read.
                    lastError = ex.Message; // e.g. nothing listens on the port
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    onException?.Invoke("SOLNOTECModbus.ReadHolding()", ex);
                    return null;
                }
            }
            return null;
        }

        void Pause()
        {
            // E.g. gapMs 100 with the last request 30 ms ago sleeps 70 ms; with gapMs 0 the wait
            // is never positive.
            long wait = lastRequest_ + gapMs - Environment.TickCount64;
            if (wait > 0)
                Thread.Sleep((int)wait);
            lastRequest_ = Environment.TickCount64;
        }

        /// <summary>The answer's PDU, or null with lastError set when no valid answer came in time.</summary>
        byte[]? ExchangeRtu(byte unit, byte[] pdu)
        {
            // The RTU frame is the unit, the PDU and two CRC bytes, low byte first.
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = unit;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            ushort crc = crc16(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            socket_!.Send(frame);
            byte[] buffer = new byte[512];
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                // Poll waits only for what is left of timeoutMs, so a run of bad datagrams cannot
                // stretch the wait past it.
                if (!socket_.Poll((int)(timeoutMs - clock.ElapsedMilliseconds) * 1000, SelectMode.SelectRead))
                    break;
                int n = socket_.Receive(buffer);
                // The answer is 0xAA 0x55, the unit, the PDU and a CRC; 7 bytes is the least that
                // leaves a PDU of two bytes.
                if (n < 7 || buffer[0] != 0xAA || buffer[1] != 0x55 || buffer[2] != unit)
                {
                    lastError = "bad frame";
                    continue;
                }
                // The CRC covers the unit and the PDU, starting after the prefix, and is compared
                // with the last two bytes read low byte first.
                if (crc16(buffer, 2, n - 4) != (buffer[n - 2] | buffer[n - 1] << 8))
                {
                    lastError = "bad CRC";
                    continue;
                }
                // Returns the PDU alone, e.g. for two registers n is 11 and bytes 3 to 8 are
                // returned: function, byte count and four data bytes.
                return buffer.AsSpan(3, n - 5).ToArray();
            }
            // A bad frame or bad CRC reason from the last datagram is kept rather than replaced by
            // "timed out".
            if (lastError == string.Empty)
                lastError = "timed out";
            return null;
        }

        byte[]? ExchangeTcp(byte unit, byte[] pdu)
        {
            ushort id = ++transaction_;
            // The MBAP header is the transaction id, protocol id 0 in bytes 2 and 3, a length in
            // bytes 4 and 5 counting the unit and PDU, then the unit; for the 5-byte PDU the
            // length is 6.
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unit;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            socket_!.Send(frame);
            // ReceiveTimeout bounds each Receive call in ReceiveAll, not the exchange as a whole.
            socket_.ReceiveTimeout = timeoutMs;
            while (true)
            {
                byte[]? header = ReceiveAll(7);
                if (header == null)
                    return null;
                // The length field counts the unit byte already read in the header, hence the
                // minus one.
                byte[]? body = ReceiveAll((header[4] << 8 | header[5]) - 1);
                if (body == null)
                    return null;
                // An answer with another transaction id, such as a late reply to an earlier
                // request, is read in full and dropped, and the loop reads on.
                if ((header[0] << 8 | header[1]) == id)
                    return body;
            }
        }

        /// <summary>
        /// Loops because a TCP Receive can return fewer bytes than asked; a socket error other than
        /// a timeout goes up to ReadHolding.
        /// </summary>
        byte[]? ReceiveAll(int count)
        {
            // A length field of 0 asks for -1 bytes, which becomes an empty array.
            byte[] data = new byte[Math.Max(0, count)];
            int read = 0;
            try
            {
                while (read < data.Length)
                {
                    int n = socket_!.Receive(data, read, data.Length - read, SocketFlags.None);
                    if (n == 0)
                    {
                        lastError = "connection closed";
                        return null;
                    }
                    read += n;
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                lastError = "timed out";
                return null;
            }
            return data;
        }

        public void Disconnect()
        {
            socket_?.Dispose();
            socket_ = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>Modbus CRC-16 (polynomial 0xA001, start 0xFFFF).</summary>
        static ushort crc16(byte[] data, int offset, int count)
        {
            // Each byte is XORed into the low byte, then eight shifts apply the polynomial
            // whenever the bit shifted out is 1.
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>ASCII text, two characters a register, high byte first, trailing NULs and spaces trimmed.</summary>
        public static string text(ushort[] registers, int index, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = index; i < index + count; i++)
            {
                // Each register gives two characters, e.g. 0x4142 0x4300 gives "ABC" once the
                // trailing NUL is trimmed.
                sb.Append((char)(registers[i] >> 8));
                sb.Append((char)(registers[i] & 0xFF));
            }
            return sb.ToString().TrimEnd('\0', ' ');
        }

        /// <summary>Two registers as one value; lowWordFirst false: the high word comes first.</summary>
        public static uint uint32(ushort[] registers, int index, bool lowWordFirst)
        {
            // E.g. registers 0x0001, 0x0002 give 0x00010002 = 65538 high word first, and
            // 0x00020001 = 131073 low word first.
            return lowWordFirst ? (uint)(registers[index + 1] << 16 | registers[index])
                : (uint)(registers[index] << 16 | registers[index + 1]);
        }

        public static int int32(ushort[] registers, int index, bool lowWordFirst)
        {
            // The cast keeps the bits, so 0xFFFFFFFE becomes -2.
            return (int)uint32(registers, index, lowWordFirst);
        }
    }
}
