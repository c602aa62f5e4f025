/*
 * Reads the job protocol Protokoll.txt from a folder and parses it line by line into jobs and
 * their STL imports, then resets nesting and ends the application. Parsing keys on line prefixes:
 * a line starting with Job opens a new job, ImportSTL opens a new import in the current job, and
 * the other keys fill the current job or its latest import.
 */
using System;
using System.Windows;

namespace DentalCAM.ViewModels.Module
{
    public static class Nornefen_WF
    {
        private struct ImportObject
        {
            public string STLfilename;
            public short Indication;
            public short Quality;
        }

        private struct tJob
        {
            public string Jobname;
            public float Blankheight;
            public ImportObject[] STL;
        }

        /// <summary>
        /// Every path past the read ends in Main.EndApplication. AutoCalc is 3 for an extra reset
        /// only when at least one Job header was found, and 0 for the final reset.
        /// </summary>
        public static void ReadMacro_Talrotor_WF(string FN)
        {
            if (GlobalV.MyComputer == 1)
            {
                Utils.Minidiator.Send("MainWindowVisibilityUpdated", true);
            }
            string[] lines = new string[1];
            // A zero return ends here without any nesting or shutdown; lines[0] is skipped, since
            // parsing starts at index 1.
            if (XML.Instance.ReadXMLExtern(FN + "\\Protokoll.txt", ref lines) == 0)
            {
                return;
            }
            // jobs[0] is a placeholder, and keys that appear before the first Job header land
            // there.
            tJob[] jobs = new tJob[1];
            short jobIndex = 0;
            short lineIndex = 1;
            while (lineIndex < lines.Length)
            {
                string line = lines[(int)lineIndex];
                if (line.StartsWith("Projektname=", StringComparison.Ordinal))
                {
                    string projectName = line.Substring("Projektname=".Length);
                }
                if (line.StartsWith("Job", StringComparison.Ordinal))
                {
                    jobIndex += 1;
                    // Growing by one per Job header keeps jobIndex as the index of the job
                    // currently being filled.
                    Array.Resize<tJob>(ref jobs, (int)(jobIndex + 1));
                    jobs[(int)jobIndex].STL = new ImportObject[1];
                }
                if (line.StartsWith("Blankheight=", StringComparison.Ordinal))
                {
                    // Convert.ToSingle and Convert.ToInt16 use the current culture and throw on
                    // text that does not parse.
                    jobs[(int)jobIndex].Blankheight = Convert.ToSingle(line.Substring("Blankheight=".Length));
                }
                if (line.StartsWith("Name=", StringComparison.Ordinal))
                {
                    jobs[(int)jobIndex].Jobname = line.Substring("Name=".Length);
                }
                if (line.StartsWith("ImportSTL", StringComparison.Ordinal))
                {
                    // Each ImportSTL header appends an empty import, so the Filename, Indication
                    // and Quality lines fill the latest one, and STL[0] stays empty.
                    Array.Resize<ImportObject>(ref jobs[(int)jobIndex].STL, jobs[(int)jobIndex].STL.Length + 1);
                }
                if (line.StartsWith("Filename=", StringComparison.Ordinal))
                {
                    jobs[(int)jobIndex].STL[jobs[(int)jobIndex].STL.Length - 1].STLfilename = line.Substring("Filename=".Length);
                }
                if (line.StartsWith("Indication=", StringComparison.Ordinal))
                {
                    jobs[(int)jobIndex].STL[jobs[(int)jobIndex].STL.Length - 1].Indication = Convert.ToInt16(line.Substring("Indication=".Length));
                }
                if (line.StartsWith("Quality=", StringComparison.Ordinal))
                {
                    jobs[(int)jobIndex].STL[jobs[(int)jobIndex].STL.Length - 1].Quality = Convert.ToInt16(line.Substring("Quality=".Length));
                }
                lineIndex += 1;
            }
            if (jobs.Length > 1)
            {
                GlobalV.AutoCalc = 3;
                Nesting.Reset_Renamed(1, false, false);
            }
            GlobalV.AutoCalc = 0;
            Nesting.Reset_Renamed(1, false, false);
            Main.EndApplication(0, null);
        }
    }
}
