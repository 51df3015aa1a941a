// Stand-in for Microsoft SQL Server, for running and testing this project where no SQL Server can be had.
// It serves only the part of TDS that Mono's System.Data.SqlClient sends here (PRELOGIN, LOGIN7, SQL batches,
// RPC sp_executesql with NVARCHAR parameters) on 127.0.0.1:1433, and hands each statement to SQLite through
// Mono.Data.Sqlite: one database file a database in the data folder. Any login is accepted.
// Usage: mono sqlserver-stub.exe <data folder> [schema.sql]   (the schema runs once, when its database is missing)
namespace landelia.stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Mono.Data.Sqlite;

    public class SqlServerStub
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static string dataDir;

        Stream stream;
        int packetSize = 4096;
        SqliteConnection conn;

        public static void Main(string[] args)
        {
            dataDir = args[0];
            Directory.CreateDirectory(dataDir);
            if (args.Length > 1 && !File.Exists(DbPath(Path.GetFileNameWithoutExtension(args[1]))))
            {
                SqlServerStub schema = new SqlServerStub();
                schema.Use("master");
                foreach (string statement in Split(File.ReadAllText(args[1])))
                {
                    schema.Execute(statement, null, new BinaryWriter(new MemoryStream()), 0);
                }
                schema.conn.Close();
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433, data in " + dataDir);
            while (true)
            {
                SqlServerStub session = new SqlServerStub();
                session.stream = listener.AcceptTcpClient().GetStream();
                Thread thread = new Thread(session.Serve);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        static string DbPath(string name)
        {
            return Path.Combine(dataDir, name.ToLowerInvariant() + ".db");
        }

        void Serve()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Receive(out type)) != null)
                {
                    MemoryStream tokens = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(tokens, Encoding.Unicode);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
                        byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
                        int offset = options.Length * 5 + 1;
                        for (int i = 0; i < options.Length; i++)
                        {
                            w.Write((byte)i);
                            w.Write(BigEndian(offset));
                            w.Write(BigEndian(options[i].Length));
                            offset += options[i].Length;
                        }
                        w.Write((byte)0xFF);
                        foreach (byte[] option in options)
                        {
                            w.Write(option);
                        }
                    }
                    else if (type == 0x10)
                    {
                        Login(message, w);
                    }
                    else if (type == 0x01)
                    {
                        int start = BitConverter.ToInt32(message, 0);
                        RunBatch(Encoding.Unicode.GetString(message, start, message.Length - start), null, w);
                    }
                    else if (type == 0x03)
                    {
                        Rpc(message, w);
                    }
                    else
                    {
                        WriteDone(w, type == 0x06 ? 0x20 : 0, 0, 0);
                    }
                    Send(tokens.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                stream.Close();
                if (conn != null)
                {
                    conn.Close();
                }
            }
        }

        byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        void Send(byte[] data)
        {
            int chunk = packetSize - 8;
            for (int offset = 0, id = 1; offset == 0 || offset < data.Length; offset += chunk, id++)
            {
                int length = Math.Min(chunk, data.Length - offset);
                byte last = (byte)(offset + length >= data.Length ? 1 : 0);
                stream.Write(new byte[] { 0x04, last, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
            stream.Flush();
        }

        void Login(byte[] m, BinaryWriter w)
        {
            packetSize = BitConverter.ToInt32(m, 8);
            string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            database = database == "" ? "master" : database;
            try
            {
                Use(database);
            }
            catch (Exception ex)
            {
                WriteError(w, 4060, ex.Message);
                WriteDone(w, 2, 0, 0);
                return;
            }
            WriteEnvChange(w, 1, database);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            string program = "landelia SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + program.Length * 2));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarchar(w, program);
            w.Write(new byte[] { 11, 0, 0, 0 });
            WriteEnvChange(w, 4, packetSize.ToString());
            WriteDone(w, 0, 0, 0);
        }

        void Use(string name)
        {
            string path = DbPath(name);
            if (name != "master" && !File.Exists(path))
            {
                throw new Exception("Cannot open database \"" + name + "\". It does not exist.");
            }
            if (conn != null)
            {
                conn.Close();
            }
            conn = new SqliteConnection("Data Source=" + path);
            conn.Open();
        }

        void Rpc(byte[] m, BinaryWriter w)
        {
            int pos = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, pos);
            pos += 2;
            // A procedure is named, or numbered where it is a well-known one (10: sp_executesql).
            string procedure = nameLength != 0xFFFF ? Encoding.Unicode.GetString(m, pos, nameLength * 2)
                : BitConverter.ToUInt16(m, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, pos);
            pos += nameLength == 0xFFFF ? 4 : nameLength * 2 + 2;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (pos < m.Length)
            {
                string name = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
                pos += m[pos] * 2 + 2;
                if (m[pos] != 0xE7)
                {
                    WriteError(w, 8009, "Only NVARCHAR parameters are served, not type 0x" + m[pos].ToString("X2") + ".");
                    WriteDone(w, 2, 0, 0);
                    return;
                }
                int maxLength = BitConverter.ToUInt16(m, pos + 1);
                pos += 8;
                MemoryStream value = new MemoryStream();
                bool isNull;
                if (maxLength == 0xFFFF)
                {
                    isNull = BitConverter.ToUInt64(m, pos) == ulong.MaxValue;
                    pos += 8;
                    for (int chunk; !isNull && (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
                    {
                        value.Write(m, pos += 4, chunk);
                    }
                    pos += isNull ? 0 : 4;
                }
                else
                {
                    int length = BitConverter.ToUInt16(m, pos);
                    isNull = length == 0xFFFF;
                    value.Write(m, pos + 2, isNull ? 0 : length);
                    pos += 2 + (isNull ? 0 : length);
                }
                object text = isNull ? (object)DBNull.Value : Encoding.Unicode.GetString(value.ToArray());
                parameters.Add(new SqliteParameter(name, text));
            }
            if (procedure.ToLowerInvariant() != "sp_executesql" || parameters.Count < 1)
            {
                WriteError(w, 2812, "Could not find stored procedure '" + procedure + "'.");
                WriteDone(w, 2, 0, 0);
                return;
            }
            RunBatch((string)parameters[0].Value, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(0, parameters.Count - 2)), w);
        }

        // A T-SQL batch holds statements one after another with no separator: a new one starts on a line that
        // begins with a statement's first word, or after a semicolon.
        static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            // Statements are split by this regex, not by a parser as in SQL Server. So a semicolon
            // inside a quoted string, or a line inside a string that starts with select, insert
            // and the like, also ends a statement here.
            foreach (string part in Regex.Split(sql, @";|\n(?=\s*(?:select|insert|update|delete|create|drop|alter|exec|execute|use)\b)", I))
            {
                if (part.Trim() != "")
                {
                    statements.Add(part.Trim());
                }
            }
            return statements;
        }

        void RunBatch(string sql, List<SqliteParameter> parameters, BinaryWriter w)
        {
            List<string> statements = Split(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                try
                {
                    Execute(statements[i], parameters, w, i < statements.Count - 1 ? 1 : 0);
                }
                catch (Exception ex)
                {
                    // Any failure of a statement, SQLite's own included, is reported as number
                    // 50000 with SQLite's message, where SQL Server gives its own error number.
                    // The rest of the batch is then skipped.
                    WriteError(w, 50000, ex.Message);
                    WriteDone(w, 2, 0, 0);
                    return;
                }
            }
            if (statements.Count == 0)
            {
                WriteDone(w, 0, 0, 0);
            }
        }

        void Execute(string sql, List<SqliteParameter> parameters, BinaryWriter w, int more)
        {
            Match m = Regex.Match(sql, @"^use\s+\[?(\w+)\]?$", I);
            if (m.Success)
            {
                Use(m.Groups[1].Value);
                WriteDone(w, more, 0, 0);
                return;
            }
            m = Regex.Match(sql, @"^create\s+database\s+\[?(\w+)\]?", I);
            if (m.Success)
            {
                if (File.Exists(DbPath(m.Groups[1].Value)))
                {
                    throw new Exception("Database '" + m.Groups[1].Value + "' already exists. Choose a different database name.");
                }
                using (SqliteConnection created = new SqliteConnection("Data Source=" + DbPath(m.Groups[1].Value)))
                {
                    created.Open();
                }
                WriteDone(w, more, 0, 0);
                return;
            }
            m = Regex.Match(sql, @"^exec(?:ute)?\s+sp_fulltext_(table|catalog|column)\s+(N?'[^']*'|@\w+)", I);
            if (m.Success)
            {
                // Full-text indexes have nothing to populate here: contains() below reads the rows themselves.
                string table = m.Groups[2].Value;
                if (table.StartsWith("@"))
                {
                    table = (string)parameters.Find(p => p.ParameterName == m.Groups[2].Value).Value;
                }
                table = Regex.Replace(table, @"^N?'|'$|^\[?dbo\]?\.|[\[\]]", "", RegexOptions.IgnoreCase);
                if (m.Groups[1].Value.ToLowerInvariant() != "catalog" && TableExists(table) == false)
                {
                    throw new Exception("Cannot find the object '" + table + "' because it does not exist.");
                }
                WriteDone(w, more, 0, 0);
                return;
            }
            int top = int.MaxValue;
            // TOP is understood only right after a leading select, and it is applied by stopping
            // the read after that many rows. A TOP anywhere else, as in a subquery, reaches SQLite
            // unchanged, and SQLite has no TOP.
            m = Regex.Match(sql, @"^select\s+top\s+(\d+)\s", I);
            if (m.Success)
            {
                top = int.Parse(m.Groups[1].Value);
                sql = "select " + sql.Substring(m.Length);
            }
            // getdate() becomes SQLite's local time as text with whole seconds, not a SQL Server
            // datetime value.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "(datetime('now','localtime'))", I);
            sql = Regex.Replace(sql, @"^delete\s+(?!from\b)", "delete from ", I);
            // contains(column, @p) becomes a case-sensitive substring test with instr. It needs no
            // full-text index and does not match by words or search terms as SQL Server's CONTAINS
            // does.
            sql = Regex.Replace(sql, @"\bcontains\s*\(\s*([\w.]+)\s*,\s*(@\w+)\s*\)", "(instr($1,$2)>0)", I);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+constraint\s+\w+)?(\s+primary\s+key)?", "integer primary key autoincrement", I);
            // Length limits such as nvarchar(50) are dropped together with the type, so longer
            // strings are stored whole, where SQL Server refuses a string too long for its column.
            if (Regex.IsMatch(sql, @"^create\s+table\b", I))
            {
                // STRICT: an int column refuses a value that is not an integer, as SQL Server does; other types are text.
                sql = Regex.Replace(sql, @"\b(?:n?(?:var)?char\s*\(\s*\d+\s*\)|ntext|datetime(?!\s*\())", "text", I) + " strict";
            }
            using (SqliteCommand command = new SqliteCommand(sql, conn))
            {
                if (parameters != null)
                {
                    foreach (SqliteParameter p in parameters)
                    {
                        command.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value));
                    }
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        WriteDone(w, 0x10 | more, 0xC3, Math.Max(0, reader.RecordsAffected));
                        return;
                    }
                    List<object[]> rows = new List<object[]>();
                    while (rows.Count < top && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    WriteResult(w, reader, rows, more);
                }
            }
        }

        bool TableExists(string table)
        {
            using (SqliteCommand command = new SqliteCommand("select count(*) from sqlite_master where type='table' and name=@name collate nocase", conn))
            {
                command.Parameters.Add(new SqliteParameter("@name", table));
                return (long)command.ExecuteScalar() > 0;
            }
        }

        // Integer columns go out as INT, all others as NVARCHAR(MAX).
        static void WriteResult(BinaryWriter w, SqliteDataReader reader, List<object[]> rows, int more)
        {
            bool[] integer = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // A column's type is chosen from the returned values alone, not from its
                // declaration. With no rows, every column is declared INT, unlike SQL Server,
                // which sends each column's own type.
                integer[i] = rows.TrueForAll(row => row[i] is DBNull || row[i] is long || row[i] is int || row[i] is short || row[i] is byte);
                w.Write(0);
                w.Write((ushort)0x0001);
                if (integer[i])
                {
                    w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                WriteBVarchar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (integer[i])
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : 4));
                        if (!(row[i] is DBNull))
                        {
                            w.Write(Convert.ToInt32(row[i]));
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write(ulong.MaxValue);
                    }
                    else
                    {
                        string text = row[i] is DateTime ? ((DateTime)row[i]).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        byte[] bytes = Encoding.Unicode.GetBytes(text);
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            w.Write(bytes.Length);
                            w.Write(bytes);
                        }
                        w.Write(0);
                    }
                }
            }
            WriteDone(w, 0x10 | more, 0xC1, rows.Count);
        }

        // The client counts the rows of a DONE as affected rows unless its command is a SELECT (0xC1).
        static void WriteDone(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        static void WriteError(BinaryWriter w, int number, string message)
        {
            Console.WriteLine("error " + number + ": " + message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }

        static void WriteEnvChange(BinaryWriter w, byte type, string value)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + value.Length * 2));
            w.Write(type);
            WriteBVarchar(w, value);
            w.Write((byte)0);
        }

        static void WriteBVarchar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        static byte[] BigEndian(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
    }
}
