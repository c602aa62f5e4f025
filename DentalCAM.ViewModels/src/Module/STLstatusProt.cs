/*
 * Keeps one status row per STL in a database file. AddSTLStatusProt creates the row with the
 * InImportList code and hands its ID back through DSID. SaveSTLStatusProt later updates the status
 * and error code of the row with that ID. Both methods return silently when the file is missing
 * and swallow every exception.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    public class STLstatusProt
    {
        /// <summary>
        /// All fields are zero until DefineSTLStatusTypes runs, so before that call
        /// AddSTLStatusProt stores 0 as the status.
        /// </summary>
        public STLStatusTypes STLstatus;

        public void DefineSTLStatusTypes()
        {
            STLstatus.Deleted = -1000;
            STLstatus.InImportList = 1000;
            STLstatus.NestedInBlank = 2000;
            STLstatus.MillJobCalculated = 3000;
            STLstatus.MillprocessRunning = 4000;
            STLstatus.MillprocessFinished = 5000;
        }

        public struct STLStatusTypes
        {
            public Int16 Deleted;
            public Int16 InImportList;
            public Int16 NestedInBlank;
            public Int16 MillJobCalculated;
            public Int16 MillprocessRunning;
            public Int16 MillprocessFinished;
        }

        /// <summary>
        /// If no file exists at DBName, the template STLprot.db from the application folder is
        /// copied there first; with neither file present, DSID keeps its old value.
        /// </summary>
        public void AddSTLStatusProt(string DBName, object IDstl, ref object DSID)
        {
            int id = 0;
            try
            {
                if (!System.IO.File.Exists(DBName))
                    if (System.IO.File.Exists(System.IO.Path.Combine(DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath(), "STLprot.db")))
                        System.IO.File.Copy(System.IO.Path.Combine(DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath(), "STLprot.db"), DBName);
                if (!System.IO.File.Exists(DBName))
                    return;
                object[] ffields = { 0, IDstl, STLstatus.InImportList, -100000 };
                DentalCAM.ViewModels.Module.SQL.FctSaveIDDataSet(DBName, "STLprot", "", "ID", 0.ToString(), ref ffields, ref id, 1); //new STLprotocol...
                DSID = id;
            }
            catch
            {}
        }

        public void SaveSTLStatusProt(string DBName, ref object DSID, Int16 Status, Int32 MillProcessErrorcode = -100000)
        {
            try
            {
                if (!System.IO.File.Exists(DBName))
                    return;
                int help = 0;
                // Positions 2 and 3 are where the array saved by AddSTLStatusProt holds the status
                // and the error code.
                DentalCAM.ViewModels.Module.SQL.FctSaveIDDataSetField(DBName, "STLProt", "ID", ref DSID, (Int16) 2, Status, ref help, 1);
                // The error code is stored at full width so the default -100000 keeps its
                // "no mill process error" meaning.
                DentalCAM.ViewModels.Module.SQL.FctSaveIDDataSetField(DBName, "STLProt", "ID", ref DSID, (Int16) 3, MillProcessErrorcode, ref help, 1);
            }
            catch
            {}
        }

        /// <summary>
        /// Lazy&lt;T&gt; builds the one shared instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<STLstatusProt> _instance = new Lazy<STLstatusProt>(() => new STLstatusProt());

        public static STLstatusProt Instance
        {
            get { return _instance.Value; }
        }
    }
}
