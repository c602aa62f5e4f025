/*
 * Wraps ADODB access to Access database files through the ACE OLE DB provider. fctGetDBconnection
 * opens every connection the other methods use; when opening throws a COMException, it runs the
 * bundled 64-bit database engine installer from Data\Redistributables under modMain.baseDirectory
 * and retries once per process. fctGetRS reads a query result into a two-dimensional array laid
 * out [field, row], and fctSaveRS writes that same layout back, replacing a whole table inside a
 * transaction. The single-record methods each open their own connection, select by an ID column,
 * then insert, update or delete the first match and close.
 */
using ADODB;
using DentalCAM.Utils;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DentalCAMSetup.Utils.Modules
{
    public static class modSQL
    {
        ///************************************
        ///Auf SETUP.UTILS.DLL angepasste Funktionen
        ///*************************************
        private static bool hasTriedDriverInstallation;

        /// <summary>
        /// Returns true only when CN was opened. A missing file returns false before CN is
        /// replaced, so the caller's object stays as it was. Other exceptions are traced and give
        /// false.
        /// </summary>
        public static System.Boolean fctGetDBconnection(System.String DBName, ref ADODB.Connection CN, System.String Password = "")
        {
            System.Boolean ret = false;
            if (System.IO.File.Exists(DBName) == false)
            {
                ret = false;
                ExceptionHandler.TraceMessage("Connection error: Missing data base");
                return ret;
            }
            try
            {
                CN = new Connection();

                var cs = "";
                // A null or empty password leaves the Jet password clause out of the connection
                // string.
                if (!string.IsNullOrEmpty(Password))
                {
                    cs = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={DBName};Jet OLEDB:Database Password={Password}";
                }
                else
                {
                    cs = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={DBName}";
                }

                CN.Open(cs, "admin");
                ExceptionHandler.TraceMessage("Connection : " + CN.Properties.ToString());
                ret = true;
            }
            catch (COMException)
            {
                // The installer runs silently and is waited for on every COMException, including
                // the one that follows the single retry.
                var param = "/QUIET";
                var accessPath = Path.Combine(modMain.baseDirectory, "Data\\Redistributables");
                modShell.ShellWait(Path.Combine(accessPath, "AccessDatabaseEngine_X64.exe"), $"\"AccessDatabaseEngine_X64.exe\" " + param, accessPath, true);
                if (!hasTriedDriverInstallation)
                {
                    hasTriedDriverInstallation = true;
                    // The flag is set before the recursive call, so a second COMException inside
                    // it falls through to return false instead of recursing again.
                    return modSQL.fctGetDBconnection(DBName, ref CN, Password);
                }
                return false;
            }
            catch (System.Exception ex)
            {
                ExceptionHandler.TraceMessage("Connection error: " + ex.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Counts the rows by walking the cursor, rewinds, then copies them with GetRows. An empty
        /// result returns true and leaves Datenfeld untouched, so callers must not read it as
        /// cleared. Any exception is traced and returns false.
        /// </summary>
        public static System.Boolean fctGetRS(ref ADODB.Connection CN, System.String SQLstring, ref System.Object[,] Datenfeld)
        {
            System.Boolean ret = false;
            ADODB.Recordset RS = new Recordset();
            System.Int32 NZ = 0;
            try
            {
                ExceptionHandler.TraceMessage("fctGetRS");
                RS.Open(SQLstring, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
                ExceptionHandler.TraceMessage("fctGetRS bof: " + RS.BOF);
                // BOF right after Open means the query returned no rows.
                if (RS.BOF == false)
                {
                    ExceptionHandler.TraceMessage("fctGetRS MoveFirst");
                    RS.MoveFirst();
                }
                else
                {
                    ret = true;
                    RS.Close();
                    ExceptionHandler.TraceMessage("fctGetRS RS.close()");
                    return ret;
                }

                ExceptionHandler.TraceMessage("fctGetRS bof: " + RS.EOF);
                // Row count is needed because GetRows is asked for exactly NZ rows; for example, 3
                // records give NZ = 3.
                while (!RS.EOF)
                {
                    RS.MoveNext();
                    NZ++;
                }

                ExceptionHandler.TraceMessage("fctGetRS AnzahlDatensaetze: " + NZ);
                ExceptionHandler.TraceMessage("fctGetRS bof: " + RS.BOF);

                // The cursor must be back on the first record or GetRows would start at EOF.
                if (RS.BOF == false)
                {
                    RS.MoveFirst();
                }

                // ADO returns the array as [field, record]: 2 columns and 3 rows give Object[2,3],
                // which is the layout fctSaveRS expects back.
                Datenfeld = (System.Object[,])RS.GetRows(NZ);
                ExceptionHandler.TraceMessage("fctGetRS Datenfeld: " + Datenfeld);
                RS.Close();
                ret = true;
                return ret;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceMessage("fctGetRS exception: " + ex.Message);
                ret = false;
            }

            ExceptionHandler.TraceMessage("fctGetRS res: " + ret.ToString());
            return ret;

        }

        /// <summary>
        /// Replaces every row of table RecSetName with the rows of Datenfeld, all inside one
        /// transaction on CN. Any exception rolls back and returns false, so the table is either
        /// fully replaced or left as it was. CN must already be open.
        /// </summary>
        public static System.Boolean fctSaveRS(ref ADODB.Connection CN, ref System.String RecSetName, ref System.Object[,] Datenfeld)
        {
            System.Boolean ret = false;
            System.Boolean inTrans = false;
            try
            {
                ADODB.Recordset RS = new Recordset();

                CN.BeginTrans();
                inTrans = true;
                RS.Open("SELECT * FROM " + RecSetName, CN, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic);
                // The counter is reused: first it counts the existing rows, then it is the row
                // index into Datenfeld.
                dynamic i = 0;
                if (!RS.BOF)
                {
                    RS.MoveFirst();
                }
                while (!(RS.EOF))
                {
                    RS.MoveNext();
                    i = i + 1;
                }
                System.Int16 j;
                System.Int16 loopTo = (short)i;
                // Deletes exactly as many records as were counted, taking the last one each time;
                // 3 existing rows mean 3 MoveLast/Delete pairs.
                for (j = 1; j <= loopTo; j++)
                {
                    RS.MoveLast();
                    RS.Delete();
                }
                // VB UBound with rank 2 is the last row index, matching GetRows output: for
                // Object[4,2] it is 1, so rows 0 and 1 are added, each filling fields 0 to 3.
                var I = Microsoft.VisualBasic.Information.UBound(Datenfeld, 2);
                i = 0;
                while (i <= I)
                {
                    RS.AddNew();
                    System.Int16 k;
                    System.Int16 loopTo1 = (short)Microsoft.VisualBasic.Information.UBound(Datenfeld, 1);
                    for (k = 0; k <= loopTo1; k++)
                    {
                        // Fields are filled by position, so the first dimension of Datenfeld must
                        // follow the table's column order.
                        ADODB.Field F = RS.Fields[k];
                        F.Value = Datenfeld[k, (int)i];
                    }
                    RS.Update();
                    i++;
                }
                RS.Close();
                CN.CommitTrans();
                inTrans = false;
                ret = true;
                return ret;
            }
            catch
            {
                // Rollback is tried only after BeginTrans succeeded; an error from the rollback
                // itself is swallowed so the method still returns false.
                if (inTrans)
                {
                    try
                    {
                        CN.RollbackTrans();
                    }
                    catch
                    {
                    }
                }
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Inserts or updates one record whose IDFieldname equals ID, on its own connection. A
        /// numeric ID, or the field name "Time", is put into the WHERE clause unquoted; anything
        /// else is quoted with its single quotes doubled. No match means a new record; otherwise
        /// the first match is overwritten. There is no try block, so ADO errors reach the caller.
        /// </summary>
        public static System.Boolean fctSaveDataSet(System.String DBName, ref System.String RSname, ref System.String Passwort, ref System.String IDFieldname, System.String ID, ref System.Object[] Ds, [Optional, DefaultParameterValue(false)] ref System.Boolean ScipIDfield)
        {
            ADODB.Connection CN = new Connection();
            if (fctGetDBconnection(DBName, ref CN, Passwort) == false)
            {
                return false;
            }
            ADODB.Recordset RS = new Recordset();
            if (Microsoft.VisualBasic.Information.IsNumeric(ID) | IDFieldname == "Time")
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            else
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + EscapeSqlText(ID) + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            if (RS.BOF)
            {
                RS.AddNew();
            }
            else
            {
                RS.MoveFirst();
            }
            System.Int16 i;
            // ScipIDfield leaves field 0 untouched and starts copying at Ds[1].
            if (ScipIDfield)
            {
                i = 1;
            }
            else
            {
                i = 0;
            }

            // Ds is indexed by field position up to Fields.Count - 1. For example, 5 fields with
            // ScipIDfield set copy Ds[1] through Ds[4].
            System.Int16 loopTo = (short)(RS.Fields.Count - 1);
            for (; i <= loopTo; i++)
                RS.Fields[i].Value = Ds[i];
            RS.Update();
            RS.Close();
            CN.Close();
            return true;
        }

        /// <summary>
        /// Deletes the first record whose IDFieldname equals ID. It returns false when the
        /// connection fails or nothing matches. Unlike the save methods, only a numeric ID is left
        /// unquoted.
        /// </summary>
        public static System.Boolean fctDeleteDataSet(ref System.String DBName, ref System.String RSname, System.String Passwort, System.String IDFieldname, System.String ID)
        {
            System.Boolean ret = false;
            ADODB.Connection CN = new Connection();
            if (fctGetDBconnection(DBName, ref CN, Passwort) == false)
            {
                ret = false;
                return ret;
            }
            ADODB.Recordset RS = new Recordset();
            if (Microsoft.VisualBasic.Information.IsNumeric(ID))
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            else
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + EscapeSqlText(ID) + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            if (RS.BOF)
            {
                ret = false;
            }
            else
            {
                RS.MoveFirst();
                RS.Delete();
                ret = true;
            }
            RS.Close();
            CN.Close();
            return ret;
        }

        /// <summary>
        /// Close errors, such as on an already closed connection, are swallowed so cleanup cannot
        /// throw.
        /// </summary>
        public static void CloseCN(ref ADODB.Connection CN)
        {
            try
            {
                CN.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a connection, runs fctGetRS on it and closes it again, returning fctGetRS's
        /// result, or false if the connection could not be opened. Datafield keeps its old contents
        /// when the query returns no rows.
        /// </summary>
        public static System.Boolean fctGetDirectRS(System.String DBName, System.String SQLstring, ref System.Object[,] Datafield, System.String Password = "")
        {
            System.Boolean ret = false;
            ExceptionHandler.TraceMessage("fctGetDirectRS DBName: " + DBName);
            ret = false;
            ADODB.Connection CN = new Connection();
            ExceptionHandler.TraceMessage("fctGetDirectRS CN: " + CN.ToString());
            if (fctGetDBconnection(DBName, ref CN, Password) == false)
            {
                return ret;
            }

            var fctGetDirectRSRet = fctGetRS(ref CN, SQLstring, ref Datafield);
            ExceptionHandler.TraceMessage("fctGetDirectRS fctGetDirectRSRet: " + fctGetDirectRSRet.ToString());
            CloseCN(ref CN);
            return fctGetDirectRSRet;
        }

        public static System.Boolean fctSaveIDDataSet(ref System.String DBName, ref System.String RSname, ref System.String Passwort, ref System.String IDFieldname, System.String ID, ref System.Object[] Ds, ref Int32 NewID)
        {
            ADODB.Connection CN = new Connection();
            if (fctGetDBconnection(DBName, ref CN, Passwort) == false)
            {
                return false;
            }
            ADODB.Recordset RS = new Recordset();
            // An empty ID becomes "0", which is numeric, so the WHERE clause is built unquoted.
            if (string.IsNullOrEmpty(ID))
            {
                ID = 0.ToString();
            }
            if (Microsoft.VisualBasic.Information.IsNumeric(ID) | IDFieldname == "Time")
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = " + ID, CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            else
            {
                RS.Open("SELECT * FROM " + RSname + " WHERE " + IDFieldname + " = '" + EscapeSqlText(ID) + "'", CN, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockOptimistic);
            }
            if (RS.BOF)
            {
                RS.AddNew();
            }
            else
            {
                RS.MoveFirst();
            }

            // Field 0 is read after AddNew or MoveFirst and before Update, so for a match it holds
            // the stored ID, and for a new record the value the provider gives at AddNew.
            NewID = (Int32)RS.Fields[0].Value;

            System.Int16 i;
            // The bound comes from Ds, not from the field count, and copying starts at 1, so Ds[0]
            // is never written; a Ds of length 4 fills fields 1 to 3.
            System.Int16 loopTo = (short)Microsoft.VisualBasic.Information.UBound(Ds, 1);
            for (i = 1; i <= loopTo; i++)
            {
                if (Ds[i] != null)
                {

                    RS.Fields[i].Value = Ds[i];
                }
                else
                {

                    RS.Fields[i].Value = null;
                }
            }

            RS.Update();
            RS.Close();
            CN.Close();
            return true;
        }

        /// <summary>
        /// Doubles each single quote for a quoted SQL literal, for example it's becomes it''s; null
        /// is returned as null.
        /// </summary>
        private static System.String EscapeSqlText(System.String value)
        {
            return value?.Replace("'", "''");
        }
    }
}
