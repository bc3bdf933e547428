// Stand-in for SQL Server, used on machines without one: speaks TDS to the program's own SqlClient
// and hands the SQL on to SQLite. This file: one connection's TDS 7.4 messages and tokens, unencrypted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace EnterpriseInstaller.Stubs.SqlServer
{
    /// <summary>One client connection, served on its own thread.</summary>
    internal partial class Session
    {
        #region Fields

        private static readonly Encoding U = Encoding.Unicode;

        /// <summary>SQL_Latin1_General_CP1_CI_AS, sent with every string column.</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>The logged-in connections, for sp_who.</summary>
        private static readonly List<Session> All = new List<Session>();

        private static int _nextSpid = 51;
        private readonly TcpClient _client;
        private readonly MemoryStream _out = new MemoryStream();
        private readonly BinaryWriter _w;
        private byte _packetId;
        private int _spid;
        private string _login = Environment.UserName, _loginDb;

        #endregion

        /// <summary>Wraps an accepted client.</summary>
        public Session(TcpClient client)
        {
            _client = client;
            _w = new BinaryWriter(_out);
        }

        /// <summary>Answers each message until the client leaves or its login fails.</summary>
        public void Run()
        {
            try
            {
                byte[] m;
                for (bool go = true; go && (m = Read()) != null; Flush())
                    switch (_type)
                    {
                        case 0x12: // PRELOGIN: version 15.0.2000, encryption not supported, no MARS
                            _w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
                            break;
                        case 0x10: go = Login7(m); break;
                        case 0x11: go = CompleteLogin(m); break;
                        case 0x01: Guard(() => Run(U.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)), null)); break;
                        case 0x03: Rpc(m); break;
                        case 0x06: Done(0xFD, 0x20, 0); break;
                    }
            }
            catch (Exception e)
            {
                if (!(e is IOException))
                    Console.Error.WriteLine(e);
            }
            finally
            {
                lock (All)
                    All.Remove(this);
                if (_db != null)
                    _db.Dispose();
                _client.Close();
            }
        }

        #region Packets

        private byte _type;

        /// <summary>Reads one message (all its packets); null when the client has gone.</summary>
        private byte[] Read()
        {
            var body = new MemoryStream();
            for (byte[] h = new byte[8]; ; )
            {
                byte[] b = Fill(h) ? new byte[(h[2] << 8 | h[3]) - 8] : null;
                if (b == null || !Fill(b))
                    return null;
                body.Write(b, 0, b.Length);
                _type = h[0];
                if ((h[1] & 1) == 1)
                    return body.ToArray();
            }
        }

        private bool Fill(byte[] b)
        {
            for (int n = 0, r = 1; n < b.Length; n += r)
                if ((r = _client.GetStream().Read(b, n, b.Length - n)) <= 0)
                    return false;
            return true;
        }

        /// <summary>Sends the tokens written so far as a tabular result, in packets of 4096 bytes.</summary>
        private void Flush()
        {
            byte[] data = _out.ToArray();
            _out.SetLength(0);
            for (int pos = 0, n; pos < data.Length; pos += n)
            {
                n = Math.Min(4088, data.Length - pos);
                byte[] p = { 4, (byte)(pos + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), (byte)(_spid >> 8), (byte)_spid, ++_packetId, 0 };
                Array.Resize(ref p, n + 8);
                Array.Copy(data, pos, p, 8, n);
                _client.GetStream().Write(p, 0, p.Length);
            }
        }

        #endregion

        #region Login

        /// <summary>
        /// LOGIN7: a SQL login is refused (18456); an integrated one gets an SSPI token with the NTLM
        /// CHALLENGE, in a SPNEGO NegTokenResp when the client's token was SPNEGO.
        /// </summary>
        private bool Login7(byte[] m)
        {
            Func<int, string> field = o => U.GetString(m, BitConverter.ToUInt16(m, o), BitConverter.ToUInt16(m, o + 2) * 2);
            _loginDb = field(68);
            if ((m[25] & 0x80) == 0)
            {
                Message(0xAA, 18456, 14, "Login failed for user '" + field(40) + "'.");
                Done(0xFD, 2, 0);
                return false;
            }
            int n = Ntlm(m);
            byte[] token = Challenge(n < 0 ? 0 : BitConverter.ToUInt32(m, n + 12));
            if (m[BitConverter.ToUInt16(m, 78)] == 0x60)
                token = Der(0xA1, Der(0x30, Der(0xA0, Der(0x0A, new byte[] { 1 })),
                    Der(0xA1, Der(0x06, new byte[] { 0x2B, 6, 1, 4, 1, 0x82, 0x37, 2, 2, 0x0A })), Der(0xA2, Der(0x04, token))));
            _w.Write((byte)0xED);
            _w.Write((ushort)token.Length);
            _w.Write(token);
            return true;
        }

        /// <summary>
        /// The client's AUTHENTICATE, not verified (integrated logins are accepted as sysadmin): takes its
        /// user name, opens the login's database and acknowledges the login.
        /// </summary>
        private bool CompleteLogin(byte[] m)
        {
            int a = Ntlm(m);
            Func<int, string> field = o => U.GetString(m, a + BitConverter.ToInt32(m, a + o + 4), BitConverter.ToUInt16(m, a + o));
            if (a >= 0)
                _login = (field(28).Length > 0 ? field(28) + "\\" : "") + field(36);
            try
            {
                Use(_loginDb.Length == 0 ? "master" : _loginDb);
            }
            catch (Exception e)
            {
                Message(0xAA, e is SqlError ? ((SqlError)e).Number : 4060, 11, e.Message);
                Done(0xFD, 2, 0);
                return false;
            }
            _w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            byte[] name = U.GetBytes("SQL Server stand-in");
            _w.Write((byte)0xAD);
            _w.Write((ushort)(10 + name.Length));
            _w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            _w.Write(name);
            _w.Write(new byte[] { 15, 0, 7, 0xD0 });
            Done(0xFD, 0, 0);
            lock (All)
            {
                _spid = _nextSpid++;
                All.Add(this);
            }
            return true;
        }

        /// <summary>Where the NTLM message ("NTLMSSP\0") starts in a message, or -1.</summary>
        private static int Ntlm(byte[] b)
        {
            for (int i = 0; i + 8 <= b.Length; i++)
                if (Encoding.ASCII.GetString(b, i, 8) == "NTLMSSP\0")
                    return i;
            return -1;
        }

        /// <summary>An NTLM CHALLENGE answering a NEGOTIATE with these flags; its target is this machine.</summary>
        private static byte[] Challenge(uint flags)
        {
            byte[] host = U.GetBytes(Environment.MachineName.ToUpperInvariant());
            int n = host.Length;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            foreach (long v in new long[] { 2, n | n << 16, 56, flags & 0xE2088235 | 0x00820201 })
                w.Write((int)v);
            w.Write(Guid.NewGuid().ToByteArray());
            w.Write((n * 4 + 32) * 0x10001);
            w.Write(56 + n);
            w.Write(0x0F00000063450AL);
            w.Write(host);
            for (short av = 1; av < 5; av++)
            {
                w.Write(av);
                w.Write((short)n);
                w.Write(host);
            }
            w.Write(0x00080007);
            w.Write(DateTime.UtcNow.ToFileTimeUtc());
            w.Write(0);
            return ms.ToArray();
        }

        /// <summary>A DER element: tag, length, contents.</summary>
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            int n = body.Length;
            return (n < 128 ? new[] { tag, (byte)n } : new[] { tag, (byte)0x82, (byte)(n >> 8), (byte)n }).Concat(body).ToArray();
        }

        #endregion

        #region Requests

        /// <summary>An RPC: sp_executesql (by id 10 or by name), sp_attach_db, sp_detach_db, sp_who.</summary>
        private void Rpc(byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0), n = BitConverter.ToUInt16(m, p);
            string proc = n == 0xFFFF ? "sp_executesql" : U.GetString(m, p + 2, n * 2);
            var args = new List<KeyValuePair<string, object>>();
            _rpc = true;
            Guard(() =>
            {
                for (p += n == 0xFFFF ? 6 : 4 + n * 2; p < m.Length && m[p] != 0xFF; )
                {
                    string name = U.GetString(m, p + 1, m[p] * 2);
                    p += 2 + m[p] * 2;
                    args.Add(new KeyValuePair<string, object>(name, Value(m, ref p)));
                }
                Proc(proc.Substring(proc.LastIndexOf('.') + 1).ToLowerInvariant(), args);
            });
            _rpc = false;
        }

        /// <summary>Reads one RPC parameter (TYPE_INFO, value) as a value for SQLite: int, nvarchar, varbinary, image.</summary>
        private static object Value(byte[] m, ref int p)
        {
            byte t = m[p++];
            int len = m[p + 1];
            var ms = new MemoryStream();
            if (t == 0x26) // INTN
            {
                p += 2 + len;
                return len == 0 ? DBNull.Value : (object)(len == 1 ? m[p - 1] : len == 2 ? BitConverter.ToInt16(m, p - 2) : len == 4 ? BitConverter.ToInt32(m, p - 4) : BitConverter.ToInt64(m, p - 8));
            }
            if (t != 0x22 && t != 0xA5 && t != 0xE7)
                throw new SqlError(8016, "Parameter type 0x" + t.ToString("X2") + " is not supported.");
            bool plp = t != 0x22 && BitConverter.ToUInt16(m, p) == 0xFFFF;
            p += t == 0x22 ? 4 : t == 0xA5 ? 2 : 7; // maximum length (and collation)
            len = plp ? (BitConverter.ToInt64(m, p) == -1 ? -1 : 0) : t == 0x22 ? BitConverter.ToInt32(m, p) : BitConverter.ToInt16(m, p);
            p += plp ? 8 : t == 0x22 ? 4 : 2;
            for (int c; plp && len >= 0 && (c = BitConverter.ToInt32(m, p)) > 0; p += 4 + c)
                ms.Write(m, p + 4, c);
            if (!plp && len > 0)
                ms.Write(m, (p += len) - len, len);
            p += plp && len >= 0 ? 4 : 0;
            return len < 0 ? DBNull.Value : t == 0xE7 ? U.GetString(ms.ToArray()) : (object)ms.ToArray();
        }

        #endregion

        #region Tokens

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF) with its status, command and row count.</summary>
        private void Done(int token, int status, long count, int command = 0)
        {
            _w.Write((byte)(token == 0xFD && _rpc ? 0xFF : token));
            _w.Write((ushort)status);
            _w.Write((ushort)command);
            _w.Write(count);
        }

        /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
        private void Message(byte token, int number, byte cls, string text)
        {
            byte[] t = U.GetBytes(text), s = U.GetBytes(Environment.MachineName);
            _w.Write(token);
            _w.Write((ushort)(14 + t.Length + s.Length));
            _w.Write(number);
            _w.Write((byte)1);
            _w.Write(cls);
            _w.Write((ushort)text.Length);
            _w.Write(t);
            Name(Environment.MachineName);
            _w.Write((byte)0);
            _w.Write(1);
        }

        /// <summary>A B_VARCHAR: length in characters, then UTF-16.</summary>
        private void Name(string s)
        {
            _w.Write((byte)s.Length);
            _w.Write(U.GetBytes(s));
        }

        /// <summary>
        /// A result set: COLMETADATA, ROWs, DONE with the count. Each column's type follows its values:
        /// integers INTN(8), reals FLTN(8), blobs varbinary(max), any other (and all-NULL) nvarchar(max).
        /// </summary>
        private void Table(string[] names, List<object[]> rows)
        {
            byte[] kind = new byte[names.Length];
            foreach (object[] row in rows)
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    kind[i] = Math.Max(kind[i], (byte)(v == null ? 0 : v is byte[] ? 3 : v is double || v is float || v is decimal ? 2 : v is long || v is int || v is short || v is byte || v is bool ? 1 : 4));
                }
            _w.Write((byte)0x81);
            _w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                kind[i] = kind[i] == 0 ? (byte)4 : kind[i];
                _w.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                _w.Write(kind[i] < 3 ? new byte[] { (byte)(kind[i] == 1 ? 0x26 : 0x6D), 8 } : new byte[] { (byte)(kind[i] == 3 ? 0xA5 : 0xE7), 0xFF, 0xFF });
                if (kind[i] == 4)
                    _w.Write(Collation);
                Name(names[i]);
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    byte[] b = v == null ? null : kind[i] == 1 ? BitConverter.GetBytes(Convert.ToInt64(v)) : kind[i] == 2 ? BitConverter.GetBytes(Convert.ToDouble(v))
                        : v as byte[] ?? U.GetBytes(v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (kind[i] < 3)
                        _w.Write((byte)(b == null ? 0 : 8));
                    else
                        _w.Write(b == null ? -1L : b.Length);
                    if (b != null && kind[i] > 2 && b.Length > 0)
                        _w.Write(b.Length);
                    if (b != null)
                        _w.Write(b);
                    if (b != null && kind[i] > 2)
                        _w.Write(0);
                }
            }
            Done(0xFD, 0x11, rows.Count, 0xC1);
        }

        #endregion
    }
}
