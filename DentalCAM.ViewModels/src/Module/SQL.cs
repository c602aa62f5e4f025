/*
 * Keeps one open ADODB connection per database name in a static cache and runs reads, whole-table
 * rewrites, single-record upserts and deletes through it. fctGetDBconnection records an access
 * time, then returns a cached connection or opens a new ACE OLE DB or SQLite ODBC connection and
 * caches it. The name-based helpers all go through it, while FctGetRS and fctSaveRS take an
 * already open connection. CloseCNs closes connections idle for more than 60 000 ms, and
 * ForceCloseAllConnections closes all of them. fctDeleteDataSet and the failing save paths also
 * close and evict their connection. Queries are built by concatenation: numeric IDs, or any ID
 * when the field is "Time", go in unquoted, and other IDs are quoted with embedded single quotes
 * doubled.
 */
using ADODB;
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace DentalCAM.ViewModels.Module
{
    internal static class SQL
    {
        /// <summary>
        /// Keyed by DBName exactly as passed. lastTimeAccessed holds Unix-millisecond times of the
        /// last request for each name and can keep names whose open failed.
        /// </summary>
        static Dictionary<string, Connection> connections;
        static Dictionary<string, long> lastTimeAccessed;

        static SQL()
        {
            connections = new Dictionary<string, Connection>();
            lastTimeAccessed = new Dictionary<string, long>();

            // CloseCNs is the tick handler; its interval equals the 60 000 ms idle limit that
            // CloseCNs applies.
            var timer = new DispatcherTimer();
            timer.Tick += new EventHandler(CloseCNs);
            timer.Interval = TimeSpan.FromMilliseconds(60_000);
        }

        /// <summary>
        /// A cached connection is returned as is, ignoring Password and SQLiteCon, so the first
        /// successful call fixes the provider for that name. SQLiteCon 1 selects the SQLite ODBC
        /// driver, and any other value selects ACE OLE DB. On failure the exception is traced and
        /// false is returned.
        /// </summary>
        public static bool fctGetDBconnection(string DBName, [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Retrieved connection object has to be disposed from outside.")] ref Connection CN, string Password = "", byte SQLiteCon = 0)
        {
            // The time is stamped before the cache lookup, so every request, even one that later
            // fails, counts as use.
            lastTimeAccessed[DBName] = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (connections.ContainsKey(DBName))
            {
                CN = connections[DBName];
                return true;
            }

            try
            {
                CN = new ConnectionClass();
                String CNstring;
                if (SQLiteCon == 1)
                {
                    if (!string.IsNullOrEmpty(Password))
                    {
                        CNstring = "DRIVER=SQLite3 ODBC Driver;Database=" + DBName + ";PWD=" + Password;
                    }
                    else
                    {
                        CNstring = "DRIVER=SQLite3 ODBC Driver;Database=" + DBName;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(Password))
                    {
                        CNstring = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + DBName + ";Jet OLEDB:Database Password=" + Password;
                    }
                    else
                    {
                        CNstring = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + DBName;
                    }
                }
                CN.Open(CNstring, "admin");
                // The connection is cached only after Open succeeds, so a failed open is retried
                // on the next call.
                connections.Add(DBName, CN);
                return true;
            }
            catch (Exception caughtException)
            {
                ExceptionHandler.TraceException(caughtException);
                return false;
            }
        }

        /// <summary>
        /// Fills DataField from RS.GetRows, which ADO returns indexed [field, row]. Example: 3
        /// columns and 5 rows give object[3,5]. When there are no rows, it returns true and leaves
        /// DataField unchanged. Any exception returns false.
        /// </summary>
        public static bool FctGetRS(ref Connection CN, string SQLstring, ref object[,] DataField)
        {
            var RS = new RecordsetClass();
            int anzrec = 0;

            try
            {
                RS.Open(SQLstring, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);

                if (RS.BOF)
                {
                    RS.Close();
                    return true;
                }
                else
                {
                    RS.MoveFirst();
                }

                // The counting pass moves the cursor to EOF, so it is moved back to the first
                // record before GetRows reads anzrec rows.
                while (!RS.EOF)
                {
                    RS.MoveNext();
                    anzrec += 1;
                }

                if (!RS.BOF)
                    RS.MoveFirst();

                DataField = (object[,])RS.GetRows(anzrec);

                RS.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces every record of table RecSetName with the contents of Datenfeld, where
        /// dimension 0 is the field and dimension 1 is the row. Example: a [3,2] array produces two
        /// records with fields 0..2. Exceptions are not caught here.
        /// </summary>
        public static bool fctSaveRS(ref Connection CN, ref string RecSetName, ref object[,] Datenfeld)
        {
            var RS = new RecordsetClass();
            RS.Open("SELECT * FROM " + RecSetName, CN, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic);

            dynamic RScount = 0;
            if (!RS.BOF)
                RS.MoveFirst();
            while (!RS.EOF)
            {
                RS.MoveNext();
                RScount = RScount + 1;
            }
            var Feldanzahl = (short)RScount;

            // Deletes one record per counted row, always taking the last one.
            for (int Kd = 1; Kd <= Feldanzahl; Kd++)
            {
                RS.MoveLast();
                RS.Delete();
            }

            RScount = 0;
            while (RScount < Datenfeld.GetLength(1))
            {
                RS.AddNew();
                // Field index fa maps to column position, so Datenfeld cannot have more fields
                // than the table.
                for (short fa = 0; fa < Datenfeld.GetLength(0); fa++)
                {
                    Field Rsfield = RS.Fields[fa];
                    Rsfield.Value = Datenfeld[fa, (int)RScount];
                }
                RS.Update();
                RScount = (int)RScount + 1;
            }

            RS.Close();
            return true;
        }

        /// <summary>
        /// Updates the first record whose IDFieldname equals ID, or adds one when none matches. DS
        /// is indexed by field position, so it needs at least RS.Fields.Count entries. When
        /// ScipIDfield is true, field 0 is left untouched.
        /// </summary>
        public static bool fctSaveDataSet(ref string DBName, ref string RSname, ref string Passwort, ref string IDFieldname, string ID, ref object[] DS, [Optional, DefaultParameterValue(false)] ref bool ScipIDfield)
        {
            Connection CN = new ConnectionClass();
            if (fctGetDBconnection(DBName, ref CN, Passwort) == false)
                return false;
            var RS = new RecordsetClass();

            // The non-short-circuit | evaluates both tests. "12" is inserted as is, while A'B
            // becomes 'A''B'.
            if ((float.TryParse(ID, out _)) | (IDFieldname == "Time"))
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            else
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + ID?.Replace("'", "''") + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }

            // BOF right after Open means no match, so a new record is added.
            if (RS.BOF)
                RS.AddNew();
            else
                RS.MoveFirst();

            short Feldstart;
            if (ScipIDfield == true)
            {
                Feldstart = 1;
            }
            else
            {
                Feldstart = 0;
            }

            for (var Feld = (short)Feldstart; Feld <= (RS.Fields.Count - 1); Feld++)
                RS.Fields[Feld].Value = DS[Feld];

            RS.Update();
            RS.Close();
            return true;
        }

        /// <summary>
        /// Deletes only the first matching record and returns true only if one was deleted.
        /// </summary>
        public static bool fctDeleteDataSet(ref string DBName, ref string RSname, string Passwort, string IDFieldname, string ID)
        {
            bool functionReturnValue = false;
            Connection CN = new ConnectionClass();

            if (fctGetDBconnection(DBName, ref CN, Passwort) == false)
            {
                functionReturnValue = false;
                return functionReturnValue;
            }

            var RS = new RecordsetClass();

            if (float.TryParse(ID, out _))
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            else
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + ID?.Replace("'", "''") + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }

            if (RS.BOF)
            {
                functionReturnValue = false;
            }
            else
            {
                RS.MoveFirst();
                RS.Delete();
                functionReturnValue = true;
            }

            // The connection is closed and evicted in both outcomes, so the next request for
            // DBName opens a new one.
            RS.Close();
            CN.Close();
            connections.Remove(DBName);
            lastTimeAccessed.Remove(DBName);
            return functionReturnValue;
        }

        public static void ForceCloseAllConnections()
        {
            // Keys are collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            List<string> tmp = new List<string>();
            foreach (var key in connections.Keys)
            {
                connections[key].Close();
                tmp.Add(key);
            }
            foreach (var key in tmp)
            {
                connections.Remove(key);
                lastTimeAccessed.Remove(key);
            }
        }

        /// <summary>
        /// Closes and evicts each connection whose last access is more than 60 000 ms ago. A
        /// connection used at time t is closed by a check at t + 61 000 but kept at t + 60 000.
        /// Exceptions are swallowed.
        /// </summary>
        public static void CloseCNs(object eventSender, EventArgs eventArgs)
        {
            try
            {
                List<string> tmp = new List<string>();
                foreach (var key in connections.Keys)
                {
                    var value = lastTimeAccessed[key];
                    if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - value > 60_000)
                    {
                        connections[key].Close();
                        tmp.Add(key);
                    }
                }
                foreach (var key in tmp)
                {
                    connections.Remove(key);
                    lastTimeAccessed.Remove(key);
                }
            }
            catch { }
        }

        /// <summary>
        /// Always opens through the ACE OLE DB path (SQLiteCon 0), and returns false if the
        /// connection cannot be obtained.
        /// </summary>
        public static bool FctGetDirectRS(string DBName, string SQLstring, ref object[,] DataField, string Password = "")
        {
            bool functionReturnValue = false;
            Connection CN = new ConnectionClass();

            if (fctGetDBconnection(DBName, ref CN, Password, 0) == false)
                return functionReturnValue;

            functionReturnValue = FctGetRS(ref CN, SQLstring, ref DataField);

            return functionReturnValue;
        }

        /// <summary>
        /// Upserts one record by ID. It writes DS[1..] into fields 1 onward and reports the
        /// record's field 0 through NewID. Any exception closes and evicts the connection and
        /// returns false.
        /// </summary>
        public static bool FctSaveIDDataSet(string DBName, string RSname, string Password, string IDFieldname, string ID, ref object[] DS, ref int NewID, byte SQLiteCon = 0)
        {
            Connection CN = new ConnectionClass();
            try
            {
                if (fctGetDBconnection(DBName, ref CN, Password, SQLiteCon) == false)
                    return false;

                var RS = new RecordsetClass();

                // An empty ID becomes "0", which parses as a number, so the query looks for ID 0
                // and inserts a new record when there is none.
                if (String.IsNullOrEmpty(ID))
                {
                    ID = (0).ToString();
                }

                if ((float.TryParse(ID, out _)) | (IDFieldname == "Time"))
                {
                    RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                }
                else
                {
                    RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + ID.Replace("'", "''") + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                }

                // Set to 1 only when a record is added on a SQLite connection; it triggers the ID
                // scan after Update.
                byte SQLiteInsert = 0;
                if (RS.BOF)
                {
                    RS.AddNew();
                    SQLiteInsert = SQLiteCon;
                }
                else
                    RS.MoveFirst();

                // NewID is read before Update. For a matched record it is that record's existing
                // field 0; when the value is null or DBNull, NewID keeps its incoming value.
                if (RS.Fields[0].Value != null && !(RS.Fields[0].Value is DBNull))
                    NewID = (int)RS.Fields[0].Value;

                // Starts at 1, so DS[0] and field 0 are never written, and null entries store
                // null.
                for (short Feld = 1; Feld < DS.GetLength(0); Feld++)
                {
                    if (DS[Feld] != null)
                    {
                        RS.Fields[Feld].Value = DS[Feld];
                    }
                    else
                    {
                        RS.Fields[Feld].Value = null;
                    }
                }
                RS.Update();
                RS.Close();
                // After a SQLite insert, reads the whole table and keeps field 0 of the last
                // record visited as NewID.
                if (SQLiteInsert == 1)
                {
                    RS.Open("SELECT * FROM " + RSname, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                    RS.MoveFirst();
                    while (!RS.EOF)
                    {
                        NewID = (int)RS.Fields[0].Value;
                        RS.MoveNext();
                    }
                    RS.Close();
                }
                return true;
            }
            catch
            {
                CN.Close();
                connections.Remove(DBName);
                lastTimeAccessed.Remove(DBName);
                return false;
            }
        }

        /// <summary>
        /// Sets column number Field of the record matching ID to Content, always with an empty
        /// password. A null or empty ID is replaced by the string "0", which the caller sees
        /// through ref. Exceptions close and evict the connection.
        /// </summary>
        public static bool FctSaveIDDataSetField(string DBName, string RSName, string IDFieldname, ref object ID, short Field, int Content, ref int NewID, byte SQLiteCon = 0)
        {
            string Password = "";
            Connection CN = new ConnectionClass();
            try
            {
                if (fctGetDBconnection(DBName, ref CN, Password, SQLiteCon) == false)
                    return false;

                var RS = new RecordsetClass();
                var ID_str = ID?.ToString();

                if (String.IsNullOrEmpty(ID_str))
                {
                    ID = (0).ToString();
                    ID_str = (0).ToString();
                }

                if ((float.TryParse(ID_str, out _)) | (IDFieldname == "Time"))
                {
                    RS.Open("SELECT * FROM " + RSName + " WHERE " + IDFieldname + " = " + ID?.ToString(), CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                }
                else
                {
                    RS.Open("SELECT * FROM " + RSName + " WHERE " + IDFieldname + " = '" + ID?.ToString()?.Replace("'", "''") + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                }

                if (RS.BOF)
                    RS.AddNew();
                else
                    RS.MoveFirst();

                if (RS.Fields[0].Value != null && !(RS.Fields[0].Value is DBNull))
                    NewID = (int)RS.Fields[0].Value;
                RS.Fields[Field].Value = Content;
                RS.Update();
                RS.Close();
                return true;
            }
            catch
            {
                CN.Close();
                connections.Remove(DBName);
                lastTimeAccessed.Remove(DBName);
                return false;
            }
        }
    }
}
