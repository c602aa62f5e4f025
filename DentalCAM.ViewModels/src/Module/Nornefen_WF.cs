using System;
using System.Windows;

namespace DentalCAM.ViewModels.Module
{
    public static class Nornefen_WF
    {
        /// <summary>
        /// One entry per ImportSTL section; the file name, indication and quality lines that follow
        /// fill the newest entry.
        /// </summary>
        private struct ImportObject
        {
            public string STLfilename;
            public short Indication;
            public short Quality;
        }

        /// <summary>
        /// Slot 0 of the job array is a placeholder that receives lines seen before the first Job
        /// header.
        /// </summary>
        private struct tJob
        {
            public string Jobname;
            public float Blankheight;
            public ImportObject[] STL;
        }

        public static void ReadMacro_Talrotor_WF(string FN)
        {
            if (GlobalV.MyComputer == 1)
            {
                Utils.Minidiator.Send("MainWindowVisibilityUpdated", true);
            }
            string[] array = new string[1];
            // A zero return ends here without any nesting or shutdown; array[0] is skipped, since
            // parsing starts at index 1.
            if (XML.Instance.ReadXMLExtern(FN + "\\Protokoll.txt", ref array) == 0)
            {
                return;
            }
            tJob[] array2 = new tJob[1];
            short num = 0;
            short num2 = 1;
            // Lines are matched by prefix and not exclusively, so any line starting with "Job"
            // opens a new job even if it also matches another key.
            while (num2 < array.Length)
            {
                string text = array[(int)num2];
                if (text.StartsWith("Projektname=", StringComparison.Ordinal))
                {
                    string text2 = text.Substring("Projektname=".Length);
                }
                if (text.StartsWith("Job", StringComparison.Ordinal))
                {
                    num += 1;
                    // Growing by one per Job header keeps num as the index of the job currently
                    // being filled.
                    Array.Resize<tJob>(ref array2, (int)(num + 1));
                    array2[(int)num].STL = new ImportObject[1];
                }
                if (text.StartsWith("Blankheight=", StringComparison.Ordinal))
                {
                    array2[(int)num].Blankheight = Convert.ToSingle(text.Substring("Blankheight=".Length));
                }
                if (text.StartsWith("Name=", StringComparison.Ordinal))
                {
                    array2[(int)num].Jobname = text.Substring("Name=".Length);
                }
                if (text.StartsWith("ImportSTL", StringComparison.Ordinal))
                {
                    // A new import slot is appended and Filename, Indication and Quality fill the
                    // last slot; before any ImportSTL line they write into slot 0.
                    Array.Resize<ImportObject>(ref array2[(int)num].STL, array2[(int)num].STL.Length + 1);
                }
                if (text.StartsWith("Filename=", StringComparison.Ordinal))
                {
                    array2[(int)num].STL[array2[(int)num].STL.Length - 1].STLfilename = text.Substring("Filename=".Length);
                }
                if (text.StartsWith("Indication=", StringComparison.Ordinal))
                {
                    array2[(int)num].STL[array2[(int)num].STL.Length - 1].Indication = Convert.ToInt16(text.Substring("Indication=".Length));
                }
                if (text.StartsWith("Quality=", StringComparison.Ordinal))
                {
                    array2[(int)num].STL[array2[(int)num].STL.Length - 1].Quality = Convert.ToInt16(text.Substring("Quality=".Length));
                }
                num2 += 1;
            }
            // Length above 1 means at least one Job header was read; nesting then runs with
            // AutoCalc 3 before the reset to 0 and the application exit.
            if (array2.Length > 1)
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
