// Part of the System.DirectoryServices.AccountManagement stand-in for ZALDETIX under Mono: a minimal
// synchronous LDAPv3 client (simple bind, search, unbind; BER per RFC 4511). Mono's own DirectorySearcher
// (Novell.Directory.Ldap) was not used: closing its connections, by Dispose or by finalizer, now and then
// kills the process from its reader thread (ObjectDisposedException, SIGSEGV), measured on Mono 6.8.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    internal sealed class Ldap : IDisposable
    {
        internal sealed class Entry
        {
            public string Dn;
            public readonly Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }

        readonly TcpClient tcp;
        readonly Stream stream;
        int messageId;

        // server: "host" or "host:port" (389 if none)
        public Ldap(string server, string user, string password)
        {
            int colon = server.LastIndexOf(':');
            tcp = colon > 0 ? new TcpClient(server.Substring(0, colon), int.Parse(server.Substring(colon + 1))) : new TcpClient(server, 389);
            tcp.ReceiveTimeout = tcp.SendTimeout = 30000;
            stream = tcp.GetStream();
            Send(Tlv(0x60, Int(3), Str(user ?? ""), Tlv(0x80, Encoding.UTF8.GetBytes(password ?? ""))));
            Check(Receive().Item2);
        }

        // scope: 0 base, 2 subtree; no attributes = all user attributes
        public List<Entry> Search(string baseDn, int scope, byte[] filter, params string[] attributes)
        {
            Send(Tlv(0x63, Str(baseDn), Int(scope, 0x0A), Int(0, 0x0A), Int(0), Int(0), Tlv(0x01, new byte[] { 0 }), filter,
                     Tlv(0x30, attributes.Select(Str).ToArray())));
            var found = new List<Entry>();
            for (;;)
            {
                var op = Receive();
                if (op.Item1 == 0x65) { Check(op.Item2); return found; }   // SearchResultDone
                if (op.Item1 != 0x64) continue;                              // skip referrals
                var parts = Parse(op.Item2);
                var e = new Entry { Dn = Encoding.UTF8.GetString(parts[0].Item2) };
                foreach (var a in Parse(parts[1].Item2).Select(a => Parse(a.Item2)))
                    e.Attributes[Encoding.UTF8.GetString(a[0].Item2)] = Parse(a[1].Item2).Select(v => Encoding.UTF8.GetString(v.Item2)).ToList();
                found.Add(e);
            }
        }

        public void Dispose()
        {
            try { Send(Tlv(0x42)); } catch (IOException) { }   // UnbindRequest
            tcp.Close();
        }

        // --- filters (RFC 4511 4.5.1)
        public static byte[] And(IEnumerable<byte[]> filters) => Tlv(0xA0, filters.ToArray());
        public static byte[] Not(byte[] filter) => Tlv(0xA2, filter);
        public static byte[] Present(string attribute) => Tlv(0x87, Encoding.UTF8.GetBytes(attribute));
        public static byte[] Equal(string attribute, string value) => Tlv(0xA3, Str(attribute), Str(value));
        public static byte[] Extensible(string rule, string attribute, string value) =>
            Tlv(0xA9, Tlv(0x81, Encoding.UTF8.GetBytes(rule)), Tlv(0x82, Encoding.UTF8.GetBytes(attribute)), Tlv(0x83, Encoding.UTF8.GetBytes(value)));
        // pieces between wildcards: first = initial, last = final, the others = any
        public static byte[] Substrings(string attribute, IList<string> pieces) =>
            Tlv(0xA4, Str(attribute), Tlv(0x30, pieces.Select((p, i) => p.Length == 0 ? new byte[0]
                : Tlv(i == 0 ? 0x80 : i == pieces.Count - 1 ? 0x82 : 0x81, Encoding.UTF8.GetBytes(p))).ToArray()));

        // --- BER
        static byte[] Tlv(int tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var b = new List<byte> { (byte)tag };
            if (content.Length < 128) b.Add((byte)content.Length);
            else
            {
                var len = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(x => x == 0).ToArray();
                b.Add((byte)(0x80 | len.Length)); b.AddRange(len);
            }
            b.AddRange(content);
            return b.ToArray();
        }

        static byte[] Int(int value, int tag = 0x02)
        {
            var b = new List<byte>();
            do { b.Insert(0, (byte)value); value >>= 8; } while (value > 0);
            if ((b[0] & 0x80) != 0) b.Insert(0, 0);
            return Tlv(tag, b.ToArray());
        }

        static byte[] Str(string s) => Tlv(0x04, Encoding.UTF8.GetBytes(s));

        static Tuple<int, byte[]> ReadTlv(Stream s)
        {
            int tag = s.ReadByte(), len = s.ReadByte();
            if (tag < 0 || len < 0) throw new IOException("The LDAP server closed the connection.");
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F; len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | ReadExactly(s, 1)[0];
            }
            return Tuple.Create(tag, ReadExactly(s, len));
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = s.Read(buffer, read, count - read)) <= 0) throw new IOException("The LDAP server closed the connection.");
            return buffer;
        }

        static List<Tuple<int, byte[]>> Parse(byte[] content)
        {
            var list = new List<Tuple<int, byte[]>>();
            using (var m = new MemoryStream(content))
                while (m.Position < m.Length) list.Add(ReadTlv(m));
            return list;
        }

        void Send(byte[] op)
        {
            var message = Tlv(0x30, Int(++messageId), op);
            stream.Write(message, 0, message.Length);
        }

        // the protocolOp of the next response to the last request
        Tuple<int, byte[]> Receive()
        {
            for (;;)
            {
                var m = Parse(ReadTlv(stream).Item2);
                int id = m[0].Item2.Aggregate(0, (v, x) => (v << 8) | x);
                if (id == messageId) return m[1];
                if (id == 0) throw new IOException("The LDAP server ended the session (notice of disconnection).");
            }
        }

        // LDAPResult: resultCode, matchedDN, diagnosticMessage
        static void Check(byte[] result)
        {
            var r = Parse(result);
            int code = r[0].Item2.Aggregate(0, (v, x) => (v << 8) | x);
            if (code != 0)
                throw new PrincipalOperationException("The LDAP server answered result code " + code + (code == 49 ? " (invalid credentials)" : "")
                                                      + (r[2].Item2.Length > 0 ? ": " + Encoding.UTF8.GetString(r[2].Item2) : ""));
        }
    }
}
