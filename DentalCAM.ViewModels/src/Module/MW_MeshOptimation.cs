/*
 * Reduces an STL mesh by running the external stlpathcalc.exe. OptiMesh writes a part definition
 * with the decimation settings, an empty script and a matching Start.bat into a work folder, runs
 * the tool and waits for it, then deletes the folder.
 */
using DentalCAM.Utils;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    public static class MW_MeshOptimation
    {
        public static void OptiMesh(string FNS, string FND = "", float Tolerence = 0.08f, string WorkFolder = "", bool copyLogs = false)
        {
            // An empty WorkFolder defaults to moU under the user data path. In TPC mode, both the
            // default and a given folder get a _TPC suffix.
            if (string.IsNullOrEmpty(WorkFolder))
                WorkFolder = ApplicationInfo.UserDataPath + (ApplicationInfo.InTPC ? "\\moU_TPC" : "\\moU");
            else if (ApplicationInfo.InTPC)
                WorkFolder += "_TPC";

            // An empty FND means in-place decimation: FNS is also the target, and rewrite_original
            // is written as true.
            if (string.IsNullOrEmpty(FND))
                FND = FNS;

            if (!Directory.Exists(WorkFolder))
                Directory.CreateDirectory(WorkFolder);

            using (TextWriter stream = IOStreamHelper.CreateXMLWriter(File.Open(WorkFolder + "\\PartDef_MO.xml", FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
                stream.WriteLine("<?xml version=\"1.0\"?>");
                stream.WriteLine("<partdef xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                stream.WriteLine("<part>");
                stream.WriteLine("<out_mode format=\"" + EngineSets.GetPostProcessName() + "\" nc=\"true\" onefile=\"true\" sim=\"true\" slot=\"1\" />");
                // Tolerence goes through MWtemplate.SetDecPunkt into decimation_tolerance, and
                // save_to always names FND.
                if (FND != FNS)
                    stream.WriteLine("<blank color_mask=\"0\" decimation_tolerance=\"" + MWtemplate.SetDecPunkt(Tolerence) + "\" fast_decimation=\"true\" save_to=\"" + FND + "\" rewrite_original=\"false\">" + FNS + "</blank>");
                else
                    stream.WriteLine("<blank color_mask=\"0\" decimation_tolerance=\"" + MWtemplate.SetDecPunkt(Tolerence) + "\" fast_decimation=\"true\" save_to=\"" + FND + "\" rewrite_original=\"true\">" + FNS + "</blank>");
                stream.WriteLine("</part>");
                stream.WriteLine("</partdef>");
            }

            var scriptFilename = "Script.xml";
            using (var stream = IOStreamHelper.CreateWriter(WorkFolder + "\\" + scriptFilename, FileShare.None))
            {
                // Script.xml holds only an empty line. The arguments both point the tool at it and
                // pass skipScriptReading=1.
                stream.WriteLine("");
            }

            string mwPathCalcArgs = " -script:\"" + WorkFolder + "\\" + scriptFilename + "\" -part:\"" + WorkFolder + "\\PartDef_MO.xml\" -outdir:\"" + WorkFolder + "\" -cpuCount:4 -cpuPerCycleCount:4 -mode:debug -variable:CacheEnable=0 -variable:skipScriptReading=1";
            using (var stream = IOStreamHelper.CreateWriter(WorkFolder + "\\Start.bat", FileShare.None))
            {
                // Start.bat only records the command line. ShellWait below launches
                // stlpathcalc.exe from the core directory directly, with the same arguments.
                stream.WriteLine("stlpathcalc.exe" + mwPathCalcArgs);
            }


            MW_Shell.ShellWait(MW_DataGen.GetMWCoreDir(false) + "stlpathcalc.exe", mwPathCalcArgs, WorkFolder, false, false, copyLogs, WorkFolder + "\\stlpathcalc.log", ApplicationInfo.GetUserDataPath() + "\\stlpathcalc.log", "", false);

            // The part definition and the batch file are copied out before KillFolder removes the
            // work folder.
            if (copyLogs)
            {
                File.Copy(WorkFolder + "\\PartDef_MO.xml", ApplicationInfo.GetUserDataPath() + "\\OptiPartdef.xml", true);
                File.Copy(WorkFolder + "\\Start.bat", ApplicationInfo.GetUserDataPath() + "\\OptiMeshStart.bat", true);
            }

            Transfer.KillFolder(WorkFolder);
        }
    }
}
