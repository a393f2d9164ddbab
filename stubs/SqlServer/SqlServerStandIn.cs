// Stand-in for the SQL Server 2005 Express instance ELDATIX2005, not a real server. It answers the
// instance lookup on UDP 127.0.0.1:1434 and speaks, on one TCP port of 127.0.0.1, just the TDS that
// SqlClient sends for the installer's statements, on an in-memory list of attached databases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public static class SqlServerStandIn
{
    // Attached databases: name, mdf file, ldf file.
    public static readonly List<string[]> Databases = new List<string[]> { new[] { "master", "master.mdf", "mastlog.ldf" } };
    // Every line printed: the statements taken, the attaches and the detaches.
    public static readonly List<string> Output = new List<string>();

    static readonly byte[] PreloginAnswer = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
        9, 0, 5, 0x77, 0, 0, 2, 0, 0 };

    public static void Main()
    {
        Start();
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start()
    {
        TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        Background(() =>
        {
            for (;;)
            {
                IPEndPoint from = null;
                byte[] ask = udp.Receive(ref from);
                if (ask[0] != 4 || Encoding.ASCII.GetString(ask, 1, ask.Length - 1).ToUpper() != "ELDATIX2005\0")
                    continue;
                string text = "ServerName;" + Dns.GetHostName() + ";InstanceName;ELDATIX2005;IsClustered;No;Version;9.00.1399.06;tcp;" + port + ";;";
                MemoryStream answer = new MemoryStream();
                new BinaryWriter(answer).Write(new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) });
                answer.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                udp.Send(answer.ToArray(), (int)answer.Length, from);
            }
        });
        Background(() =>
        {
            for (;;)
            {
                TcpClient client = tcp.AcceptTcpClient();
                Background(() => Serve(client.GetStream()));
            }
        });
        Print("ELDATIX2005 stand-in listening on 127.0.0.1:" + port + " (TDS) and 127.0.0.1:1434 (UDP)");
    }

    static void Background(ThreadStart work)
    {
        new Thread(work) { IsBackground = true }.Start();
    }

    static void Serve(Stream s)
    {
        string db = null;
        BinaryReader r = new BinaryReader(s);
        MemoryStream body = new MemoryStream();
        try
        {
            for (byte[] header; (header = r.ReadBytes(8)).Length == 8; )
            {
                int length = (header[2] << 8 | header[3]) - 8;
                body.Write(r.ReadBytes(length), 0, length);
                // A message may span packets; its last one has bit 0 of the status set.
                if ((header[1] & 1) == 0)
                    continue;
                byte[] b = body.ToArray();
                body.SetLength(0);
                MemoryStream m = new MemoryStream();
                BinaryWriter w = new BinaryWriter(m);
                w.Write(new byte[] { 4, 1, 0, 0, 0, 0, 1, 0 });
                if (header[0] == 0x12)
                    w.Write(PreloginAnswer);
                else if (header[0] == 0x10)
                    db = Login(b, w);
                else if (header[0] == 0x01)
                    Run(db, Utf16(b, BitConverter.ToInt32(b, 0), b.Length), null, w);
                else if (header[0] == 0x03)
                    Rpc(db, b, w);
                byte[] packet = m.ToArray();
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                s.Write(packet, 0, packet.Length);
            }
        }
        catch (IOException)
        {
            // The client dropped the connection.
        }
    }

    static string Utf16(byte[] b, int from, int to)
    {
        return Encoding.Unicode.GetString(b, from, to - from);
    }

    static string Login(byte[] b, BinaryWriter w)
    {
        int at = BitConverter.ToUInt16(b, 68);
        string db = Utf16(b, at, at + 2 * BitConverter.ToUInt16(b, 70));
        if (db == "")
            db = "master";
        // Any login is accepted whatever its credentials, as long as the requested database is
        // attached, unlike SQL Server, which also checks the login.
        if (Find(db) < 0)
        {
            Fail(w, 4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
            return null;
        }
        EnvChange(w, 1, Encoding.Unicode.GetBytes(db), db.Length);
        EnvChange(w, 7, new byte[] { 9, 4, 0xD0, 0, 0x34 }, 5);
        string program = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * program.Length));
        w.Write(new byte[] { 1, 0x72, 0x09, 0, 2 });
        BVarchar(w, program);
        w.Write(new byte[] { 9, 0, 5, 0x77 });
        Done(w, 0, 0);
        return db;
    }

    static void Rpc(string db, byte[] b, BinaryWriter w)
    {
        // ALL_HEADERS, then 0xFFFF, the procedure id (sp_executesql) and the option flags.
        int p = BitConverter.ToInt32(b, 0) + 6;
        List<string> values = new List<string>();
        while (p < b.Length)
        {
            // Name, status and type (NVARCHAR), then the maximum length and the collation.
            p += 1 + 2 * b[p] + 2;
            int max = BitConverter.ToUInt16(b, p);
            p += 7;
            MemoryStream value = new MemoryStream();
            if (max == 0xFFFF)
            {
                p += 8;
                for (int chunk; (chunk = BitConverter.ToInt32(b, p)) > 0; p += 4 + chunk)
                    value.Write(b, p + 4, chunk);
                p += 4;
            }
            else
            {
                int length = BitConverter.ToUInt16(b, p);
                p += 2;
                // 0xFFFF is NULL, with no data after it.
                if (length != 0xFFFF)
                {
                    value.Write(b, p, length);
                    p += length;
                }
            }
            values.Add(Encoding.Unicode.GetString(value.ToArray()));
        }
        // The statement, its parameter declarations, then @name.
        Run(db, values[0], values.Count > 2 ? values[2] : null, w);
    }

    static void Run(string db, string sql, string name, BinaryWriter w)
    {
        // Only three statement forms have any effect here, and any other, such as a grant, is
        // answered with DONE and changes nothing, whereas SQL Server would run it.
        lock (Databases)
        {
            Print(db + "> " + Regex.Replace(sql.Trim(), @"\s+", " "));
            Match attach = Regex.Match(sql, @"^CREATE DATABASE \[((?:[^\]]|\]\])*)\] ON \( FILENAME = N'((?:[^']|'')*)' \), \( FILENAME = N'((?:[^']|'')*)' \) FOR ATTACH$");
            if (sql == "select db_id(@name)")
            {
                // COLMETADATA of one nameless INTN column, then its row.
                w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 9, 0, 0x26, 4, 0, 0xD1 });
                // The id returned is the list position plus one, so ids shift down after an
                // earlier database is detached, unlike SQL Server's database ids.
                int i = Find(name);
                if (i < 0)
                    w.Write((byte)0);
                else
                {
                    w.Write((byte)4);
                    w.Write(i + 1);
                }
                Done(w, 0x10, 1);
            }
            else if (attach.Success)
            {
                string dbName = attach.Groups[1].Value.Replace("]]", "]");
                string mdf = attach.Groups[2].Value.Replace("''", "'");
                string ldf = attach.Groups[3].Value.Replace("''", "'");
                // Only the existence of both files is checked, so files of any content attach
                // here, where SQL Server would open them as database files.
                if (!File.Exists(mdf) || !File.Exists(ldf))
                    Fail(w, 5120, "Unable to open the physical file \"" + (File.Exists(mdf) ? ldf : mdf) + "\".");
                else if (Find(dbName) >= 0)
                    Fail(w, 1801, "Database '" + dbName + "' already exists.");
                else
                {
                    Databases.Add(new[] { dbName, mdf, ldf });
                    Print("attached " + dbName + " from " + mdf + " and " + ldf);
                    Done(w, 0, 0);
                }
            }
            else if (sql.StartsWith("EXEC sp_detach_db "))
            {
                int i = Find(name);
                if (i < 0)
                    Fail(w, 15010, "The database '" + name + "' does not exist. Supply a valid database name.");
                else
                {
                    Databases.RemoveAt(i);
                    Print("detached " + name);
                    Done(w, 0, 0);
                }
            }
            else
                Done(w, 0, 0);
        }
    }

    static int Find(string name)
    {
        lock (Databases)
            return Databases.FindIndex(d => d[0].Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    static void Print(string line)
    {
        lock (Output)
            Output.Add(line);
        Console.WriteLine(line);
    }

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] value, int count)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + value.Length));
        w.Write(type);
        w.Write((byte)count);
        w.Write(value);
        w.Write((byte)0);
    }

    static void Done(BinaryWriter w, int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Fail(BinaryWriter w, int number, string message)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(36 + 2 * message.Length));
        w.Write(number);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarchar(w, "ELDATIX2005");
        BVarchar(w, "");
        w.Write(1);
        Done(w, 2, 0);
    }
}
