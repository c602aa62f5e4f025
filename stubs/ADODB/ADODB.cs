// Stand-in for the ADODB COM library (ADO connections and recordsets), which no registry serves.
// Real work over Microsoft.Data.Sqlite: it opens the SQLite database file that a connection string names
// (Database= of the SQLite ODBC form, Data Source= of the ACE OLE DB form) and reads a query into a snapshot
// cursor; for "SELECT * FROM table ..." it writes AddNew/Update/Delete back by rowid, within the connection's
// transaction where BeginTrans opened one. A file that is not an SQLite database (e.g. an Access .mdb, which
// needs the ACE provider) fails with a COMException as ADO does.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ADODB
{
    public enum CursorTypeEnum { adOpenForwardOnly = 0, adOpenKeyset = 1 }

    public enum LockTypeEnum { adLockOptimistic = 3 }

    public class Connection
    {
        internal SqliteConnection Db;
        private SqliteTransaction tx;

        public object Properties => Db?.ConnectionString;

        public void Open(string ConnectionString, string UserID)
        {
            var cs = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            var file = (cs.TryGetValue("Database", out var d) ? d : cs.TryGetValue("Data Source", out d) ? d : null) as string;
            if (!IsSqlite(file))
                throw new COMException("Provider cannot be found. It may not be properly installed.", unchecked((int)0x800A0E7A));
            Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
            Db.Open();
        }

        private static bool IsSqlite(string file)
        {
            if (file == null || !File.Exists(file)) return false;
            var head = new byte[16];
            using (var s = File.OpenRead(file))
                return s.Read(head, 0, 16) == 16 && Encoding.ASCII.GetString(head) == "SQLite format 3\0";
        }

        public int BeginTrans()
        {
            tx = Db.BeginTransaction();
            return 1;
        }

        public void CommitTrans() { tx.Commit(); tx = null; }

        public void RollbackTrans() { tx.Rollback(); tx = null; }

        // a command on a connection with an open transaction must take part in it
        internal SqliteCommand CreateCommand()
        {
            var cmd = Db.CreateCommand();
            cmd.Transaction = tx;
            return cmd;
        }

        public void Close()
        {
            Db?.Dispose();
            Db = null;
        }
    }

    public class ConnectionClass : Connection { }

    public class Recordset
    {
        private class Row { public long? RowId; public object[] Values; }

        private Connection cn;
        private string table;
        internal string[] Names;
        internal Type[] Types;
        private List<Row> rows = new List<Row>();
        private int pos;

        public bool BOF => rows.Count == 0;
        public bool EOF => rows.Count == 0 || pos >= rows.Count;
        public Fields Fields => new Fields(this);

        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType)
        {
            cn = (Connection)ActiveConnection;
            var sql = (string)Source;
            // a single-table SELECT * also reads the rowid, so that changes can be written back
            var m = Regex.Match(sql, @"^\s*SELECT\s+\*\s+FROM\s+(\[[^\]]+\]|\w+)", RegexOptions.IgnoreCase);
            table = m.Success ? m.Groups[1].Value.Trim('[', ']') : null;
            if (m.Success) sql = "SELECT _rowid_, * FROM " + sql.Substring(m.Groups[1].Index);
            int skip = m.Success ? 1 : 0;
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            Names = Enumerable.Range(skip, r.FieldCount - skip).Select(r.GetName).ToArray();
            Types = Enumerable.Range(skip, r.FieldCount - skip).Select(i => DeclaredType(r.GetDataTypeName(i))).ToArray();
            rows.Clear();
            while (r.Read())
                rows.Add(new Row
                {
                    RowId = m.Success ? r.GetInt64(0) : null,
                    Values = Enumerable.Range(0, Names.Length).Select(i => Coerce(r.GetValue(i + skip), i)).ToArray()
                });
            pos = 0;
        }

        public void MoveFirst() => pos = 0;
        public void MoveNext() => pos++;
        public void MoveLast() => pos = rows.Count - 1;

        /// <summary>Copies up to Rows records from the current one on as [field, row] and moves past them.</summary>
        public object GetRows(int Rows)
        {
            int n = Math.Min(Rows, rows.Count - pos);
            var a = new object[Names.Length, n];
            for (int j = 0; j < n; j++, pos++)
                for (int i = 0; i < Names.Length; i++)
                    a[i, j] = rows[pos].Values[i];
            return a;
        }

        /// <summary>Appends a record; an integer first column gets the next number, as an autonumber key would.</summary>
        public void AddNew()
        {
            var v = Enumerable.Repeat((object)DBNull.Value, Names.Length).ToArray();
            if (Types.Length > 0 && Types[0] == typeof(int))
                v[0] = Coerce(Scalar($"SELECT IFNULL(MAX([{Names[0]}]), 0) + 1 FROM [{table}]"), 0);
            rows.Add(new Row { Values = v });
            pos = rows.Count - 1;
        }

        public void Update()
        {
            var row = rows[pos];
            using var cmd = cn.CreateCommand();
            var cols = string.Join(", ", Names.Select(n => $"[{n}]"));
            var ps = string.Join(", ", Names.Select((n, i) => "$p" + i));
            cmd.CommandText = row.RowId == null
                ? $"INSERT INTO [{table}] ({cols}) VALUES ({ps}); SELECT last_insert_rowid();"
                : $"UPDATE [{table}] SET {string.Join(", ", Names.Select((n, i) => $"[{n}] = $p{i}"))} WHERE _rowid_ = $id; SELECT $id;";
            for (int i = 0; i < Names.Length; i++)
                cmd.Parameters.AddWithValue("$p" + i, row.Values[i]);
            cmd.Parameters.AddWithValue("$id", (object)row.RowId ?? DBNull.Value);
            row.RowId = (long)cmd.ExecuteScalar();
        }

        public void Delete()
        {
            var row = rows[pos];
            if (row.RowId != null)
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = $"DELETE FROM [{table}] WHERE _rowid_ = $id";
                cmd.Parameters.AddWithValue("$id", row.RowId);
                cmd.ExecuteNonQuery();
            }
            rows.RemoveAt(pos);
        }

        public void Close()
        {
            rows.Clear();
            cn = null;
        }

        internal object Get(int i) => rows[pos].Values[i];
        internal void Set(int i, object value) => rows[pos].Values[i] = Coerce(value, i);

        private object Scalar(string sql)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            return cmd.ExecuteScalar();
        }

        // SQLite stores integers as Int64 and dates as text: values come back in the column's declared type
        private object Coerce(object value, int i) =>
            value == null || value is DBNull ? DBNull.Value
            : Types[i] == null ? value
            : Convert.ChangeType(value, Types[i], CultureInfo.InvariantCulture);

        private static readonly (string Key, Type Type)[] TypeNames =
        {
            ("CHAR", typeof(string)), ("TEXT", typeof(string)), ("MEMO", typeof(string)),
            ("BIGINT", typeof(long)), ("SMALLINT", typeof(short)), ("TINYINT", typeof(byte)), ("BYTE", typeof(byte)),
            ("BIT", typeof(bool)), ("BOOL", typeof(bool)), ("INT", typeof(int)), ("LONG", typeof(int)), ("COUNTER", typeof(int)),
            ("SINGLE", typeof(float)), ("REAL", typeof(double)), ("FLOA", typeof(double)), ("DOUB", typeof(double)),
            ("DEC", typeof(decimal)), ("NUM", typeof(decimal)), ("CURRENCY", typeof(decimal)), ("MONEY", typeof(decimal)),
            ("DATE", typeof(DateTime)), ("TIME", typeof(DateTime)),
        };

        private static Type DeclaredType(string name) =>
            TypeNames.FirstOrDefault(t => name.ToUpperInvariant().Contains(t.Key)).Type;
    }

    public class RecordsetClass : Recordset { }

    public class Fields
    {
        private readonly Recordset rs;
        internal Fields(Recordset rs) { this.rs = rs; }

        public int Count => rs.Names.Length;

        public Field this[object Index] =>
            new Field(rs, Index is string s ? Array.FindIndex(rs.Names, n => string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(Index));
    }

    public class Field
    {
        private readonly Recordset rs;
        private readonly int i;
        internal Field(Recordset rs, int i) { this.rs = rs; this.i = i; }

        public object Value
        {
            get => rs.Get(i);
            set => rs.Set(i, value);
        }
    }
}
