/*
 * Holds a job's list of works and the output folders they are written to. Works sit in an array
 * whose slot 0 is a placeholder, so real works run from index 1 and every count, loop and lookup
 * skips or allows for that slot. Job folders are numbered by scanning the transfer folder for the
 * highest existing "job" number and adding one, and each chosen path is appended to the CNC folder
 * list. For block blanks, GenerateMaterialToReferencePointMap must run before CountWorkToMill,
 * which reads the map it builds.
 */
using DentalCAM.Utils;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    public class MP
    {
        private List<string> _CNCFolders;
        private Work[] Works;
        private List<string> _mainDirList ;
        private int _calculationMachine;
        /// <summary>
        /// Maps a blank shape's MaterialID to the 1-based reference points of the works placed on
        /// shapes of that material, e.g. works at points 1 and 3 on two shapes with MaterialID 7
        /// give {7: [1, 3]}.
        /// </summary>
        public Dictionary<int,List<int> > MaterialToReferencePointBlockMap { get; private set; }
        public MP() // Konstruktor
        {
            // Slot 0 holds a placeholder Work, so a new instance reports zero works.
            Works = new Work[1];
            object[] FGrow = new object[1];
            Works[0] = new Work();
            _CNCFolders = new List<string>();
        }

        public MP DeepCopy()
        {
           // DeepCloner copies the whole object graph, so the copy's works and folder list are
           // separate from this instance.
           return this.DeepClone();
        }

        private void OnDirectoryListUpdated(object args)
        {
            // The as cast leaves the field null when args is not a List<string>.
            _mainDirList = args as List<string>;
        }

        public void SetCalculationMachine(int machineCode)
        {
            _calculationMachine = machineCode;
        }
        public int GetCalculationMachine()
        {
            return _calculationMachine;
        }
        public void Reset() /// Werte der Msp auf Anfangswerte zurücksetzen
        {
            for(int i= 1; i < Works.Length; i++)
                Works[i] = null;
            // The CNC folder list is kept here, unlike in NewMP.
            Works = new Work[1];
            Works[Works.Length - 1] = new Work();  
        }
        
        public void GenerateMaterialToReferencePointMap()
        {
            // A fresh map is assigned on every call, so for non-block materials it stays empty
            // rather than null.
            MaterialToReferencePointBlockMap = new Dictionary<int,List<int>>();

            if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true) ) == CAMMaterialShape.Block)
            {
                var shape = Nesting.GetBlank().GetShapes();

                // Reads works through the global GlobalV.Mp instance rather than this one.
                for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
                {
                    Work w = GlobalV.Mp.SendWork(i);
                    // A reference point is 1-based, so point 3 selects shape[2], and that shape's
                    // MaterialID is the key.
                    if (MaterialToReferencePointBlockMap.ContainsKey(shape[Convert.ToInt32(w.GetParameter(WorkConstants.ReferencePoint))-1].MaterialID))
                    {
                        MaterialToReferencePointBlockMap[shape[Convert.ToInt32(w.GetParameter(WorkConstants.ReferencePoint))-1].MaterialID].Add(Convert.ToInt32(w.GetParameter(WorkConstants.ReferencePoint)));

                    }
                    else
                    {
                        MaterialToReferencePointBlockMap[shape[Convert.ToInt32(w.GetParameter(WorkConstants.ReferencePoint))-1].MaterialID] = new List<int>() {Convert.ToInt32(w.GetParameter(WorkConstants.ReferencePoint)) };
                    }
                }
            }
        }

        public string GetNextJobFolder(string MustName = "")
        {
            if (String.IsNullOrEmpty(MustName))
            {
                // With no name given, the next free numbered folder is appended to the transfer
                // folder path as returned by Main.GetPathBS.
                return Main.GetPathBS(GlobalV.S[(int)HK.Set.TransferFolder].GetVal().ToString(), 1) + CreateJobFolder();
            }
            else
            {
                return Main.GetPathBS(GlobalV.S[(int)HK.Set.TransferFolder].GetVal().ToString(), 1) + MustName;
            }
                
        }

        public void DefineCNCfolder(string MustName = "")
        {
            string FN = GetNextJobFolder(MustName);

            // The path is recorded even when the directory already exists.
            _CNCFolders.Add(FN);
            if (!Directory.Exists(FN))
            {
                Directory.CreateDirectory(FN);
            }
        }
        public string CreateJobFolder()
        {
            int jobNumber;
            string TransferPath = GlobalV.S[(int) HK.Set.TransferFolder].GetVal().ToString();

            // A trailing backslash is removed before the path is listed.
            if(TransferPath.Substring(TransferPath.Length-1) == "\\")
            {
                TransferPath = TransferPath.Substring(0,TransferPath.Length-1);
            }

            if (!Directory.Exists(TransferPath))
            {
                Directory.CreateDirectory(TransferPath);
            }

            OnDirectoryListUpdated( Directory.GetDirectories(TransferPath).ToList<string>() );

            int last = 0;
            // Subfolders not named "job..." count as 0; names too short for Substring or without a
            // numeric six-character tail throw and are skipped by the empty catch.
            for (int i = 0; i <= _mainDirList.Count - 1; i++)
            {
                try
                {
                    string str = (string)_mainDirList[i];
                    if (Path.GetFileName(str).Substring(0, 3) != "job")
                    {
                        jobNumber = 0;
                    }
                    else
                    {
                        jobNumber = System.Convert.ToInt32(str.Substring(str.Length - 6));
                    }
                    if (i == 0 | jobNumber > last)
                    {
                        last = jobNumber;
                    }
                }
                catch (Exception)
                {
                }
            }
            last += 1;
            // For a highest existing folder ending in 000042, this returns "\job_000043", with a
            // leading backslash that GetNextJobFolder relies on when concatenating.
            return "\\job_" + Format.fctAddZeros(last.ToString(), 6);
        }

        public void SetCNCFolder(string FN)
        {
            _CNCFolders.Add(FN);
        }

        public string GetCNCFolder(int index = 0, List<int> deletedBlocksPrefixSum = null)
        {
            // An empty list gives null, while an index past the end of a non-empty list throws.
            if(!_CNCFolders.Any())
            {
                return null;
            }
            return _CNCFolders[index];
        }

        public List<string> GetCNCFolders()
        {
            // Returns a copy, so callers cannot change the stored list.
            return new List<string>(_CNCFolders);
        }

        public Work AddWork()
        {
            // Grows the array by one on each call and copies the existing references.
            Array.Resize(ref Works, Works.Length+1);
            Works[Works.Length - 1] = new Work();
            return Works[Works.Length - 1];
        }

        public Int16 CountWorks()
        {
            // Excludes the placeholder in slot 0.
            return (Int16)(Works.Length-1);
        }

        public Int16 CountWorkToMill()
        {
            Int16 i = 0;
            Blank b = Nesting.GetBlank();
            List<Blank.Shape>  shape = b.GetShapes();

            for (int i1 = 1; i1 < Works.Length; i1++)
            {
                // Only works whose Nest_MMill value is exactly 1 are counted.
                if (Convert.ToDouble(Works[i1].GetParameter(WorkConstants.Nest_MMill)) == 1.0)
                {
                    if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == CAMMaterialShape.Block)
                    {

                        // For block blanks, the work counts only if its material's entry in
                        // MaterialToReferencePointBlockMap contains the active shape's 1-based
                        // index.
                        if (MaterialToReferencePointBlockMap[shape[Convert.ToInt32(Works[i1].GetParameter(WorkConstants.ReferencePoint))-1].MaterialID].Contains(b.ActiveShapeIndex+1))
                        {

                            i++;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            return i;
        }

        public Int16 CountWorkToSave()
        {
            Int16 i = 0;
            for (int i1 = 1; i1 < Works.Length; i1++)
            {
                // Counts works whose Nest_MMill is below 2, so values 0 and 1 both count.
                if (Convert.ToDouble(Works[i1].GetParameter(WorkConstants.Nest_MMill)) < 2.0)
                {
                    i++;
                }
            }
            return i;
        }

        public Work SendWork(Int16 Index)
        {
            // Index 0 returns the placeholder, not a real work.
            if (Index >= Works.Length)
            {
                return null;
            }
            return Works[Index];
        }

        public List<Work> GetWorkList()
        {
            List<Work> list = new List<Work>();
            // The list includes the placeholder at position 0.
            foreach (Work Work in Works)
            {
                list.Add(Work);
            }
            return list;
        }


        public Int16 GetWorkIndex(Work work)
        {
            Int16 result = -1;
            for (Int16 i = 0; i < Works.Length; i++)
            {
                // Compares references, so an equal but different Work object gives -1.
                if ((object)work == Works[i])
                {
                    return i;
                }
            }

            return result;
        }

        public bool HasLoadedWork()
        {
            return Works.Length > 1;
        }


        public void FillFGrow(Int16 WNr)
        {
            // Adds a single list entry when the size reported through the Mediator is below WNr,
            // then refreshes that work's view.
            if (System.Convert.ToInt32(Mediator.Instance.Send("MainGetWorkArraySize", null)) < WNr)
                Mediator.Instance.Send("MainAddWorkToList", null);

            Nesting.RefreshUCW(WNr);
        }


        public void NewMP()
        {
            for (Int32 i = 1; i < Works.Length; i++)
            {
                Works[i] = null;
            }

            Works = new Work[1];
            Works[0] = new Work();
            // Resets the selected work to the placeholder slot along with clearing the works and
            // folders.
            Mousecontrol.Instance.SelWork = 0;

            _CNCFolders.Clear();
        }

        public bool AllWorksMaterialAreGrinding()
        {
            // With only the placeholder present the loop never runs, so the result is true.
            if (Works == null || Works.Length == 0)
                return false;

            var res = true;
            for (int i = 1; i < Works.Length; i++)
            {
                // The work's 1-based reference point is shifted to a 0-based index before the
                // material lookup.
                if (Material.GetStrategieTyp(
                        Material.GetMaterialIndex(
                            Nesting.GetMaterialID(
                                Convert.ToInt32(Works[i].GetParameter(WorkConstants.ReferencePoint)) - 1, true),
                            -1)) != CAMStrategyType.BlockGrinding)
                {
                    res = false;
                    break;
                }
            }

            return res;
        }
    }

}
