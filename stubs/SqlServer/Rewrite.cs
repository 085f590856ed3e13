// Part of the SQL Server stand-in (see Server.cs): turns the T-SQL that the project and EF 6 send
// into SQLite statements, runs them and writes their results as TDS tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Rewrite
    {
        internal const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>Splits a batch into statements: on ';' and before the SELECT that EF puts
        /// straight after an INSERT ... VALUES (...).</summary>
        public static List<string> Split(string sql)
        {
            sql = Regex.Replace(sql, @"^\s*IF\s+(.+?)\s+SELECT\s+(.+?)\s+ELSE\s+SELECT\s+(.+)$",
                "SELECT CASE WHEN $1 THEN (SELECT $2) ELSE (SELECT $3) END", Options);
            var statements = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    int end = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                    while (c == '\'' && end >= 0 && end + 1 < sql.Length && sql[end + 1] == '\'') end = sql.IndexOf('\'', end + 2);
                    if (end < 0) end = sql.Length - 1;
                    current.Append(sql, i, end - i + 1);
                    i = end;
                    continue;
                }
                if (c == '(') depth++;
                if (c == ')') depth--;
                bool select = depth == 0 && string.Compare(sql, i, "SELECT", 0, 6, true) == 0 && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]))
                    && Regex.IsMatch(current.ToString(), @"^\s*INSERT\b.*\bVALUES\b", Options);
                if ((c == ';' && depth == 0) || select)
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    if (c == ';') continue;
                }
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>Applies change to the parts of sql outside string literals; the flags tell
        /// whether a literal stands before and after the part.</summary>
        public static string Code(string sql, Func<string, bool, bool, string> change)
        {
            var result = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                int quote = sql.IndexOf('\'', i);
                if (quote < 0) { result.Append(change(sql.Substring(i), i > 0, false)); break; }
                result.Append(change(sql.Substring(i, quote - i), i > 0, true));
                int end = quote + 1;
                while (end < sql.Length && !(sql[end] == '\'' && (end + 1 == sql.Length || sql[end + 1] != '\''))) end += sql[end] == '\'' ? 2 : 1;
                result.Append(sql, quote, Math.Min(end, sql.Length - 1) - quote + 1);
                i = end + 1;
            }
            return result.ToString();
        }

        public static string Sql(string sql)
        {
            if (Regex.IsMatch(sql, @"^CREATE\s+TABLE\b", Options)) sql = CreateTable(sql);
            // SQLite needs index names that are unique across the database, while SQL Server needs
            // them unique only within a table, so the stub puts the table name in front. CLUSTERED
            // and NONCLUSTERED are dropped, so every index becomes a plain SQLite index.
            sql = Regex.Replace(sql, @"^CREATE\s+(UNIQUE\s+)?(?:(?:NON)?CLUSTERED\s+)?INDEX\s+\[?(\w+)\]?\s+ON\s+\[?(\w+)\]?",
                "CREATE $1INDEX [$3_$2] ON [$3]", Options);
            sql = Code(sql, (code, afterLiteral, beforeLiteral) =>
            {
                if (afterLiteral) code = Regex.Replace(code, @"^(\s*)\+", "$1||");
                if (beforeLiteral) code = Regex.Replace(Regex.Replace(code, @"(?<![\w@\]])N$", ""), @"\+(\s*)$", "||$1");
                code = Regex.Replace(code, @"\b0x([0-9A-F]*)", "X'$1'", Options);
                code = Regex.Replace(code, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", Options);
                code = Regex.Replace(code, @"(?<!\bON\s+)\bDELETE\s+(?!FROM\b)", "DELETE FROM ", Options);
                code = Regex.Replace(code, @"@@ROWCOUNT", "changes()", Options);
                code = Regex.Replace(code, @"\bscope_identity\(\)", "last_insert_rowid()", Options);
                code = Regex.Replace(code, @"\bsys\.databases\b", "temp.sys_databases", Options);
                code = Regex.Replace(code, @"\bcast\(\s*([01])\s+as\s+bit\s*\)", "$1", Options);
                // Only dbo tables, all typed BASE TABLE, are listed, and there is no TABLE_CATALOG
                // column; SQL Server also lists views and gives the catalog.
                return Regex.Replace(code, @"\bINFORMATION_SCHEMA\.TABLES\b",
                    "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')", Options);
            });
            // Only a parenthesized TOP at the very start of a statement becomes LIMIT. TOP without
            // parentheses, or TOP inside a subquery, passes through unchanged, though SQL Server
            // accepts both.
            var top = Regex.Match(sql, @"^SELECT\s+TOP\s*\(\s*(\d+)\s*\)", Options);
            if (top.Success) sql = "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        /// <summary>Types lose their brackets and (max); an IDENTITY column becomes SQLite's
        /// AUTOINCREMENT key, and text columns compare without case as SQL Server's default
        /// collation does.</summary>
        static string CreateTable(string sql)
        {
            var m = Regex.Match(sql, @"^CREATE\s+TABLE\s+(\S+)\s*\((.*)\)\s*$", Options);
            var parts = Parts(m.Groups[2].Value);
            bool identity = parts.Any(p => Regex.IsMatch(p, @"\bIDENTITY\b", Options));
            var columns = new List<string>();
            foreach (var part in parts)
            {
                if (Regex.IsMatch(part, @"^(CONSTRAINT|PRIMARY)\b", Options))
                {
                    if (!(identity && Regex.IsMatch(part, @"\bPRIMARY\s+KEY\b", Options)))
                        columns.Add(Regex.Replace(part, @"\b(NON)?CLUSTERED\b", "", Options));
                    continue;
                }
                var c = Regex.Match(part, @"^(\[[^\]]+\]|\w+)\s+\[?(\w+)\]?\s*(\((?:\s*max\s*|[\d\s,]+)\))?(.*)$", Options);
                if (Regex.IsMatch(c.Groups[4].Value, @"\bIDENTITY\b", Options))
                {
                    columns.Add(c.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT");
                    continue;
                }
                var size = c.Groups[3].Value.Contains("max", StringComparison.OrdinalIgnoreCase) ? "" : c.Groups[3].Value;
                var collate = Regex.IsMatch(c.Groups[2].Value, "char|text", Options) ? " COLLATE NOCASE" : "";
                columns.Add(c.Groups[1].Value + " " + c.Groups[2].Value + size + " " + c.Groups[4].Value.Trim() + collate);
            }
            return "CREATE TABLE " + m.Groups[1].Value + " (" + string.Join(", ", columns) + ")";
        }

        static List<string> Parts(string body)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == '(') depth++;
                if (body[i] == ')') depth--;
                if (body[i] == ',' && depth == 0) { parts.Add(body.Substring(start, i - start).Trim()); start = i + 1; }
            }
            parts.Add(body.Substring(start).Trim());
            return parts;
        }

        /// <summary>SQLite's failures under the numbers SQL Server gives them.</summary>
        public static SqlError Translate(Exception e)
        {
            var message = e is SqliteException s ? s.Message.Replace("SQLite Error " + s.SqliteErrorCode + ": ", "").Trim('\'', '.') : e.Message;
            Match m;
            if ((m = Regex.Match(message, @"no such table: (\S+)")).Success)
                return new SqlError(208, "Invalid object name '" + m.Groups[1].Value + "'.");
            if ((m = Regex.Match(message, @"(?:table|index) (\S+) already exists")).Success)
                return new SqlError(2714, "There is already an object named '" + m.Groups[1].Value.Trim('"', '[', ']') + "' in the database.");
            // Every UNIQUE failure comes out as 2627. SQL Server gives that number for a PRIMARY
            // KEY or UNIQUE constraint, but it gives 2601 for a duplicate in a unique index.
            if (message.Contains("UNIQUE constraint failed"))
                return new SqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key (" + message + ").", 14);
            if (message.Contains("FOREIGN KEY constraint failed"))
                return new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint.");
            // Any other SQLite failure keeps SQLite's own text under number 50000, not under the
            // number SQL Server would give for the same fault.
            return new SqlError(50000, message);
        }
    }

    partial class Session
    {
        const RegexOptions Options = Rewrite.Options;

        void Statement(string sql, Dictionary<string, object> parameters, byte done)
        {
            sql = Rewrite.Code(sql, (code, afterLiteral, beforeLiteral) => Regex.Replace(code, @"\[dbo\]\.|\bdbo\.", "", Options)).Trim();
            Match m;
            string Name() => m.Groups[1].Value;
            if ((m = Regex.Match(sql, @"^USE\s+\[?([^\]]+?)\]?$", Options)).Success) Use(Name());
            else if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[?([^\]]+?)\]?$", Options)).Success)
            {
                lock (server)
                {
                    if (server.Exists(Name())) throw new SqlError(1801, "Database '" + Name() + "' already exists. Choose a different database name.");
                    // The new database is an empty SQLite file; unlike SQL Server, nothing is
                    // copied from a model database.
                    File.WriteAllBytes(server.PathOf(Name()), new byte[0]);
                }
            }
            else if ((m = Regex.Match(sql, @"^DROP\s+DATABASE\s+\[?([^\]]+?)\]?$", Options)).Success)
            {
                if (!server.Exists(Name()) || Name().Equals("master", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3701, "Cannot drop the database '" + Name() + "', because it does not exist or you do not have permission.");
                EndSessions(Name());
                File.Delete(server.PathOf(Name()));
            }
            else if ((m = Regex.Match(sql, @"^ALTER\s+DATABASE\s+\[?([^\]]+?)\]?\s+SET\s+(OFFLINE|ONLINE)\b", Options)).Success)
            {
                // SET OFFLINE only ends the other sessions, and the database stays open to new
                // ones. SQL Server instead refuses connections until the database is set ONLINE
                // again.
                if (m.Groups[2].Value.Equals("OFFLINE", StringComparison.OrdinalIgnoreCase)) EndSessions(Name());
            }
            else if (Regex.IsMatch(sql, @"^(SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)|if\s+serverproperty\([^)]*\)\s*<>\s*5\s+execute\s+sp_executesql\s+N?'[^']*')$", Options)) { }
            else if ((m = Regex.Match(sql, @"^ALTER\s+TABLE\s+\[?(\w+)\]?\s+ADD\s+(CONSTRAINT\s+\S+\s+FOREIGN\s+KEY\b.*)$", Options)).Success)
                AddForeignKey(Name(), Rewrite.Sql(m.Groups[2].Value));
            else
            {
                Query(sql, parameters, done);
                return;
            }
            Done(done, 0x01, 0, 0);
        }

        /// <summary>Ends the other sessions on a database, as ROLLBACK IMMEDIATE does.</summary>
        void EndSessions(string database)
        {
            List<Session> others;
            lock (server.Sessions) others = server.Sessions.Where(s => s != this && s.CurrentDb.Equals(database, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var session in others) session.End();
        }

        /// <summary>SQLite cannot add a foreign key in place, so the table is built again with it.</summary>
        void AddForeignKey(string table, string constraint)
        {
            using var cmd = new SqliteCommand("SELECT sql FROM sqlite_master WHERE tbl_name = $t AND sql IS NOT NULL ORDER BY type DESC", conn);
            cmd.Parameters.AddWithValue("$t", table);
            var schema = new List<string>();
            using (var reader = cmd.ExecuteReader()) while (reader.Read()) schema.Add(reader.GetString(0));
            if (schema.Count == 0) throw new SqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
            var create = Regex.Replace(schema[0], @"^CREATE\s+TABLE\s+(""[^""]+""|\[[^\]]+\]|\S+)", "CREATE TABLE [" + table + "__rebuild]", Options);
            create = create.Substring(0, create.LastIndexOf(')')) + ", " + constraint + ")";
            foreach (var sql in new[] { create, "INSERT INTO [" + table + "__rebuild] SELECT * FROM [" + table + "]", "DROP TABLE [" + table + "]",
                "ALTER TABLE [" + table + "__rebuild] RENAME TO [" + table + "]" }.Concat(schema.Skip(1)))
                Execute(conn, sql);
        }

        void Query(string sql, Dictionary<string, object> parameters, byte done)
        {
            bool bit = Regex.IsMatch(sql, @"\bcast\(\s*[01]\s+as\s+bit\s*\)", Options);
            sql = Rewrite.Sql(sql);
            if (sql.Contains("temp.sys_databases"))
            {
                Execute(conn, "CREATE TEMP TABLE IF NOT EXISTS sys_databases (name TEXT COLLATE NOCASE); DELETE FROM temp.sys_databases");
                foreach (var name in server.Databases())
                {
                    using var insert = new SqliteCommand("INSERT INTO temp.sys_databases VALUES ($n)", conn);
                    insert.Parameters.AddWithValue("$n", name);
                    insert.ExecuteNonQuery();
                }
            }
            using var cmd = new SqliteCommand(sql, conn);
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.Key, p.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) : p.Value);
            using var reader = cmd.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                ushort command = Regex.Match(sql, @"^\w+").Value.ToUpperInvariant() switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                Done(done, (ushort)(command != 0 ? 0x11 : 0x01), command, command != 0 ? reader.RecordsAffected : 0);
                return;
            }
            var rows = new List<object[]>();
            var types = new string[reader.FieldCount];
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (int i = 0; i < row.Length; i++)
                    if (types[i] == null && row[i] != DBNull.Value) types[i] = reader.GetDataTypeName(i).ToLowerInvariant();
                rows.Add(row);
            }
            var meta = new MemoryStream();
            meta.Write(BitConverter.GetBytes((ushort)reader.FieldCount));
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == null) try { types[i] = reader.GetDataTypeName(i).ToLowerInvariant(); } catch (Exception) { types[i] = "text"; }
                // Every column goes out as one of five wire types (int, bit, datetime,
                // varbinary(max) or nvarchar(max)), not as its declared SQL Server type. An
                // integer column is sent as bit only when the statement contained a cast of 0 or 1
                // as bit.
                types[i] = bit && types[i] == "integer" ? "bit" : types[i].Contains("int") ? "int" : types[i].Contains("bit") ? "bit"
                    : types[i].Contains("date") ? "date" : types[i].Contains("bin") || types[i].Contains("blob") ? "binary" : "text";
                meta.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                meta.Write(types[i] switch
                {
                    "int" => new byte[] { 0x26, 4 },
                    "bit" => new byte[] { 0x68, 1 },
                    "date" => new byte[] { 0x6F, 8 },
                    "binary" => new byte[] { 0xA5, 0xFF, 0xFF },
                    _ => new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 },
                });
                meta.Write(BVarChar(reader.GetName(i)));
            }
            output.WriteByte(0x81);
            output.Write(meta.ToArray());
            foreach (var row in rows)
            {
                output.WriteByte(0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(types[i], row[i]);
            }
            Done(done, 0x11, 0xC1, rows.Count);
        }

        void WriteValue(string type, object value)
        {
            if (value == DBNull.Value)
            {
                if (type == "text" || type == "binary") output.Write(BitConverter.GetBytes(ulong.MaxValue));
                else output.WriteByte(0);
                return;
            }
            switch (type)
            {
                case "int": output.WriteByte(4); output.Write(BitConverter.GetBytes(Convert.ToInt32(value))); return;
                case "bit": output.WriteByte(1); output.WriteByte((byte)(Convert.ToInt64(value) != 0 ? 1 : 0)); return;
                case "date":
                    var d = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    output.WriteByte(8);
                    output.Write(BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days));
                    output.Write(BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                    return;
            }
            var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            output.Write(BitConverter.GetBytes((ulong)bytes.Length));
            if (bytes.Length > 0) { output.Write(BitConverter.GetBytes(bytes.Length)); output.Write(bytes); }
            output.Write(BitConverter.GetBytes(0));
        }
    }
}
