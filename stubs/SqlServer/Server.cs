// A stand-in for Microsoft SQL Server, for the tests and the example only (SQL Server cannot be had
// here). It speaks enough TDS 7.4 on a loopback port for System.Data.SqlClient and EF 6, keeps each
// database in a SQLite file and runs every statement there after the rewrite in Rewrite.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Server
    {
        readonly TcpListener listener;
        internal readonly string User, Password, Folder;
        internal readonly List<Session> Sessions = new List<Session>();

        public static void Main(string[] args)
        {
            var folder = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "sqlserver-standin");
            Start(int.Parse(args[0]), args[1], args[2], folder);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0] + ", data in " + folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, string user, string password, string folder)
        {
            return new Server(port, user, password, folder);
        }

        Server(int port, string user, string password, string folder)
        {
            User = user; Password = password; Folder = folder;
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var session = new Session(this, listener.AcceptTcpClient());
                    lock (Sessions) Sessions.Add(session);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        internal string PathOf(string db) => Path.Combine(Folder, db.ToLowerInvariant() + ".db");
        internal bool Exists(string db) => db.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(PathOf(db));
        internal List<string> Databases() =>
            new[] { "master" }.Concat(Directory.GetFiles(Folder, "*.db").Select(Path.GetFileNameWithoutExtension)).Distinct().ToList();
    }

    class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    partial class Session
    {
        readonly Server server;
        readonly TcpClient client;
        readonly Stream stream;
        readonly MemoryStream output = new MemoryStream();
        string loginDb = "master";
        internal string CurrentDb = "master";
        SqliteConnection conn;
        byte[] transaction;

        public Session(Server server, TcpClient client)
        {
            this.server = server; this.client = client; client.NoDelay = true; stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type = ReadMessage(out byte status, out byte[] data);
                    if ((status & 0x08) != 0) Reset();
                    else if (conn == null && type != 0x12 && type != 0x10) return;
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: if (!Login(data)) return; break;
                        case 0x01: Batch(data); break;
                        case 0x03: Rpc(data); break;
                        case 0x0E: TransactionRequest(data); break;
                        // An attention gets only a DONE with the attention bit. Each request runs
                        // whole before the next message is read, so the batch it was meant to
                        // cancel has already finished; SQL Server stops the running batch instead.
                        case 0x06: Done(0xFD, 0x20, 0, 0); break;
                    }
                    Flush();
                }
            }
            catch (Exception) { }
            finally { Kill(); }
        }

        void Kill()
        {
            client.Close();
            End();
            lock (server.Sessions) server.Sessions.Remove(this);
        }

        /// <summary>Ends the session's work on its database, as ROLLBACK IMMEDIATE does; a pooled
        /// connection that is reset afterwards starts again on its login database, any other
        /// request closes the connection.</summary>
        internal void End()
        {
            lock (this) { conn?.Dispose(); conn = null; transaction = null; }
        }

        /// <summary>Reads packets up to end-of-message; the status is the first packet's, where
        /// the reset bit stands.</summary>
        byte ReadMessage(out byte status, out byte[] data)
        {
            var message = new MemoryStream();
            byte[] header;
            byte? first = null;
            do
            {
                header = ReadExactly(8);
                first ??= header[1];
                message.Write(ReadExactly(((header[2] << 8) | header[3]) - 8));
            } while ((header[1] & 0x01) == 0);
            status = first.Value;
            data = message.ToArray();
            return header[0];
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        void Flush()
        {
            var all = output.ToArray();
            output.SetLength(0);
            int offset = 0, number = 1;
            do
            {
                int size = Math.Min(4088, all.Length - offset);
                bool last = offset + size == all.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0x33, (byte)number++, 0 });
                stream.Write(all, offset, size);
                offset += size;
            } while (offset < all.Length);
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS
            output.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
        }

        bool Login(byte[] data)
        {
            string Field(int at) => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
            string user = Field(40), database = Field(68);
            var pwd = new byte[BitConverter.ToUInt16(data, 46) * 2];
            for (int i = 0; i < pwd.Length; i++)
            {
                int b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
                pwd[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
            }
            if (user != server.User || Encoding.Unicode.GetString(pwd) != server.Password)
                return LoginFailed(new SqlError(18456, "Login failed for user '" + user + "'.", 14));
            if (database == "") database = "master";
            if (!server.Exists(database))
                return LoginFailed(new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11));
            loginDb = database;
            Use(database);
            EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            var ack = new MemoryStream();
            ack.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            ack.Write(name);
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Token(0xAD, ack.ToArray());
            // The packet size is reported as 4096 whatever the login asked for, and Flush always
            // splits at that size, whereas SQL Server grants the client's requested size.
            EnvChange(4, BVarChar("8000"), BVarChar("4096"));
            Done(0xFD, 0, 0, 0);
            return true;
        }

        bool LoginFailed(SqlError error)
        {
            Error(error);
            Done(0xFD, 0x02, 0, 0);
            Flush();
            return false;
        }

        void Reset()
        {
            EndTransaction("ROLLBACK");
            if (conn == null || CurrentDb != loginDb) Use(loginDb);
        }

        internal void Use(string database)
        {
            if (!server.Exists(database)) throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
            var open = new SqliteConnection("Data Source=" + server.PathOf(database) + ";Pooling=False");
            open.Open();
            // Ids come from the position in Databases(), so a database's id shifts when another is
            // created or dropped, unlike SQL Server's fixed database_id.
            open.CreateFunction("db_id", (string name) => server.Exists(name) ? server.Databases().IndexOf(name.ToLowerInvariant()) + 1 : (long?)null);
            // Only EngineEdition is answered, always with the same number, and every other
            // property gives null, whereas SQL Server answers with its real values.
            open.CreateFunction("serverproperty", (string name) => name.Equals("EngineEdition", StringComparison.OrdinalIgnoreCase) ? 4 : (long?)null);
            Execute(open, "PRAGMA foreign_keys=ON");
            lock (this) { conn?.Dispose(); conn = open; }
            var old = CurrentDb;
            CurrentDb = database;
            EnvChange(1, BVarChar(database), BVarChar(old));
        }

        static void Execute(SqliteConnection connection, string sql)
        {
            using var cmd = new SqliteCommand(sql, connection);
            cmd.ExecuteNonQuery();
        }

        void Batch(byte[] data)
        {
            int start = BitConverter.ToInt32(data, 0);
            Run(Encoding.Unicode.GetString(data, start, data.Length - start), new Dictionary<string, object>(), false);
        }

        void Rpc(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.ReadBytes(r.ReadInt32() - 4);
            // Any procedure sent by number is run as sp_executesql, and one sent by name fails
            // with 2812; SQL Server runs whichever procedure was asked for.
            if (r.ReadUInt16() == 0xFFFF) r.ReadUInt16(); else throw new SqlError(2812, "Only sp_executesql is supported.");
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < data.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value);
            Run((string)values[0].Value, parameters, true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6F:
                    {
                        r.ReadByte();
                        int len = r.ReadByte();
                        if (len == 0) return DBNull.Value;
                        var b = r.ReadBytes(len);
                        if (type == 0x6F) return FromDateTime(b);
                        return len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
                    }
                case 0x2A:
                    {
                        int scale = r.ReadByte(), len = r.ReadByte();
                        if (len == 0) return DBNull.Value;
                        var b = r.ReadBytes(len);
                        long time = 0;
                        for (int i = len - 4; i >= 0; i--) time = (time << 8) | b[i];
                        int days = b[len - 3] | (b[len - 2] << 8) | (b[len - 1] << 16);
                        return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
                    }
                case 0xE7: case 0xA5:
                    {
                        int max = r.ReadUInt16();
                        if (type == 0xE7) r.ReadBytes(5);
                        byte[] b;
                        if (max == 0xFFFF)
                        {
                            if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                            var plp = new MemoryStream();
                            for (int chunk; (chunk = r.ReadInt32()) != 0;) plp.Write(r.ReadBytes(chunk));
                            b = plp.ToArray();
                        }
                        else
                        {
                            int len = r.ReadUInt16();
                            if (len == 0xFFFF) return DBNull.Value;
                            b = r.ReadBytes(len);
                        }
                        return type == 0xA5 ? b : Encoding.Unicode.GetString(b);
                    }
                case 0x63:
                    {
                        r.ReadInt32(); r.ReadBytes(5);
                        int len = r.ReadInt32();
                        return len < 0 ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(len));
                    }
            }
            // Parameters of any other type, such as decimal, float or uniqueidentifier, fail here,
            // while SQL Server accepts them.
            throw new SqlError(8016, "The stand-in cannot read a parameter of TDS type 0x" + type.ToString("X2") + ".");
        }

        static DateTime FromDateTime(byte[] b) =>
            new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3);

        void TransactionRequest(byte[] data)
        {
            int start = BitConverter.ToInt32(data, 0);
            switch (BitConverter.ToUInt16(data, start))
            {
                case 5:
                    Execute(conn, "BEGIN");
                    transaction = BitConverter.GetBytes(DateTime.Now.Ticks);
                    EnvChange(8, new byte[] { 8 }.Concat(transaction).ToArray(), new byte[] { 0 });
                    break;
                case 7: EndTransaction("COMMIT"); break;
                case 8: EndTransaction("ROLLBACK"); break;
            }
            Done(0xFD, 0, 0, 0);
        }

        void EndTransaction(string sql)
        {
            if (transaction == null) return;
            // A failing COMMIT or ROLLBACK is ignored, and the end of the transaction is still
            // reported, whereas SQL Server returns the error.
            try { Execute(conn, sql); } catch (SqliteException) { }
            EnvChange((byte)(sql == "COMMIT" ? 9 : 10), new byte[] { 0 }, new byte[] { 8 }.Concat(transaction).ToArray());
            transaction = null;
        }

        void Run(string sql, Dictionary<string, object> parameters, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                foreach (var statement in Rewrite.Split(sql))
                    Statement(statement, parameters, done);
            }
            catch (Exception e)
            {
                if (Environment.GetEnvironmentVariable("STANDIN_LOG") is string log) File.AppendAllText(log, sql + " => " + e + "\n");
                Error(e as SqlError ?? Rewrite.Translate(e));
                Done(done, 0x02, 0, 0);
            }
            if (rpc)
            {
                output.WriteByte(0x79);
                output.Write(BitConverter.GetBytes(0));
                Done(0xFE, 0, 0, 0);
            }
            else Done(0xFD, 0, 0, 0);
        }

        void Error(SqlError e)
        {
            var t = new MemoryStream();
            t.Write(BitConverter.GetBytes(e.Number));
            t.WriteByte(1);
            t.WriteByte(e.Class);
            t.Write(BitConverter.GetBytes((ushort)e.Message.Length));
            t.Write(Encoding.Unicode.GetBytes(e.Message));
            t.Write(BVarChar("STANDIN"));
            t.WriteByte(0);
            t.Write(BitConverter.GetBytes(1));
            Token(0xAA, t.ToArray());
        }

        void Token(byte token, byte[] body)
        {
            output.WriteByte(token);
            output.Write(BitConverter.GetBytes((ushort)body.Length));
            output.Write(body);
        }

        void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

        static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        void Done(byte token, ushort status, ushort command, long count)
        {
            output.WriteByte(token);
            output.Write(BitConverter.GetBytes(status));
            output.Write(BitConverter.GetBytes(command));
            output.Write(BitConverter.GetBytes(count));
        }
    }
}
