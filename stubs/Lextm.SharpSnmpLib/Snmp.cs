// Replacement for Lextm.SharpSnmpLib (not served here): SNMP v1/v2c GetRequest over UDP with a small BER codec.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// Sends one SNMP GetRequest over UDP with a small BER encoder and decoder, waits for the
    /// GetResponse that carries the same request id, and turns its varbinds into Variables. Every
    /// value other than an octet string or object identifier comes back as the one SnmpValue class,
    /// where the library has a class for each type.
    /// </summary>
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    public interface ISnmpData { }

    public sealed class OctetString : ISnmpData
    {
        public OctetString(string content) : this(Encoding.UTF8.GetBytes(content)) { }
        public OctetString(byte[] raw) { this.Raw = raw; }
        public byte[] Raw { get; }
        public override string ToString() => Encoding.UTF8.GetString(this.Raw);
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        public ObjectIdentifier(string text) : this(text.Trim('.').Split('.').Select(uint.Parse).ToArray()) { }
        public ObjectIdentifier(uint[] numbers) { this.Numbers = numbers; }
        public uint[] Numbers { get; }
        public override string ToString() => "." + string.Join(".", this.Numbers);
    }

    /// <summary>Any other value: INTEGER, NULL, the v2c exceptions, counters, gauges, time ticks, IP addresses.</summary>
    public sealed class SnmpValue : ISnmpData
    {
        public SnmpValue(byte tag, byte[] raw) { this.Tag = tag; this.Raw = raw; }
        public byte Tag { get; }
        public byte[] Raw { get; }
        public override string ToString() => this.Tag switch
        {
            0x02 => Messaging.Messenger.ToLong(this.Raw).ToString(),
            0x05 => "Null",
            0x40 => string.Join(".", this.Raw),
            0x41 or 0x42 or 0x43 or 0x46 => this.Raw.Aggregate(0UL, (v, b) => v << 8 | b).ToString(),
            0x80 => "NoSuchObject",
            0x81 => "NoSuchInstance",
            0x82 => "EndOfMibView",
            _ => Convert.ToHexString(this.Raw),
        };
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new SnmpValue(0x05, [])) { }
        public Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>The agent answered with a non-zero error-status.</summary>
    public sealed class ErrorException(string message) : Exception(message) { }

    public static class Messenger
    {
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            int id = Random.Shared.Next(1, int.MaxValue);
            byte[] varbinds = Tlv(0x30, variables.Select(v => Tlv(0x30, Oid(v.Id.Numbers), [0x05, 0x00])).ToArray());
            byte[] message = Tlv(0x30, Int((int)version), Tlv(0x04, community.Raw), Tlv(0xA0, Int(id), Int(0), Int(0), varbinds));
            using var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.SendTo(message, endpoint);
            long deadline = Environment.TickCount64 + timeout;
            byte[] buffer = new byte[65536];
            while (true)
            {
                long left = deadline - Environment.TickCount64;
                if (left <= 0 || !socket.Poll(TimeSpan.FromMilliseconds(left), SelectMode.SelectRead))
                    throw new TimeoutException($"No SNMP response from {endpoint} within {timeout} ms");
                EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length = socket.ReceiveFrom(buffer, ref from);
                int p = 0;
                byte[] body = Read(buffer[..length], ref p, out _);
                p = 0;
                Read(body, ref p, out _);
                Read(body, ref p, out _);
                byte[] pdu = Read(body, ref p, out byte pduTag);
                p = 0;
                if (pduTag != 0xA2 || ToLong(Read(pdu, ref p, out _)) != id)
                    continue;
                long status = ToLong(Read(pdu, ref p, out _));
                long index = ToLong(Read(pdu, ref p, out _));
                if (status != 0)
                    throw new ErrorException($"SNMP error-status {status} at index {index}");
                byte[] list = Read(pdu, ref p, out _);
                var result = new List<Variable>();
                for (int q = 0; q < list.Length;)
                {
                    byte[] vb = Read(list, ref q, out _);
                    int r = 0;
                    var oid = new ObjectIdentifier(ToOid(Read(vb, ref r, out _)));
                    byte[] raw = Read(vb, ref r, out byte tag);
                    result.Add(new Variable(oid, tag switch { 0x04 => new OctetString(raw), 0x06 => new ObjectIdentifier(ToOid(raw)), _ => new SnmpValue(tag, raw) }));
                }
                return result;
            }
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(x => x).ToArray();
            var head = new List<byte> { tag };
            if (body.Length < 0x80)
                head.Add((byte)body.Length);
            else
            {
                byte[] n = BitConverter.GetBytes(body.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                head.Add((byte)(0x80 | n.Length));
                head.AddRange(n);
            }
            return head.Concat(body).ToArray();
        }

        private static byte[] Int(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            } while (!(value == 0 && bytes[0] < 0x80 || value == -1 && bytes[0] >= 0x80));
            return Tlv(0x02, bytes.ToArray());
        }

        private static byte[] Oid(uint[] numbers)
        {
            var bytes = new List<byte>();
            foreach (uint n in numbers.Skip(2).Prepend(numbers[0] * 40 + numbers[1]))
            {
                var group = new Stack<byte>();
                uint v = n;
                group.Push((byte)(v & 0x7F));
                while ((v >>= 7) > 0)
                    group.Push((byte)(0x80 | v & 0x7F));
                bytes.AddRange(group);
            }
            return Tlv(0x06, bytes.ToArray());
        }

        private static byte[] Read(byte[] data, ref int p, out byte tag)
        {
            tag = data[p++];
            int length = data[p++];
            if (length > 0x80)
            {
                int n = length & 0x7F;
                for (length = 0; n > 0; n--)
                    length = length << 8 | data[p++];
            }
            p += length;
            return data[(p - length)..p];
        }

        internal static long ToLong(byte[] raw) => raw.Skip(1).Aggregate((long)(sbyte)raw[0], (v, b) => v << 8 | b);

        private static uint[] ToOid(byte[] raw)
        {
            var numbers = new List<uint>();
            uint v = 0;
            foreach (byte b in raw)
            {
                v = v << 7 | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    numbers.Add(v);
                    v = 0;
                }
            }
            uint first = Math.Min(numbers[0] / 40, 2);
            return numbers.Skip(1).Prepend(numbers[0] - first * 40).Prepend(first).ToArray();
        }
    }
}
