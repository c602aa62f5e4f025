/*
 * Holds the program's shared start-up, settings and file helpers as static members. EarlyIni and
 * Ini call ParameterAddresses.SetHK and then ReadParameters, which sizes the global P and S
 * parameter arrays, fills S with defaults and then overrides them from Set.pdt. Members such as
 * OEM_HasBarCodeScan, ShowHandbuch and EndApplication read GlobalV.S afterwards, so they depend on
 * that order. SaveSettings writes S back in the same P<index>=<value> form that ReadSettings
 * parses through CheckString, scaling numbers by 1000 except for the keys IsRawSetting lists. The
 * rest are small file, text-parsing, process and connectivity helpers, many of which log failures
 * through ExceptionHandler instead of throwing.
 */
using System.Threading.Tasks;
using MeldeRix;
using MeldeRix.CNCSim;
using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using Unclassified.TxLib;
using mwUtil;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Material = DentalCAM.ViewModels.Module.Material;

namespace DentalCAM.ViewModels.Module
{
    public static class Main
    {
        /// <summary>
        /// Shared holder whose only member is an engine type byte; it is public static, so any
        /// caller can read or set it.
        /// </summary>
        public static DummySetPP PP;

        /// <summary>
        /// Runs once before first use of the class, so every connectivity check reuses one
        /// HttpClient with a 3 second timeout instead of building a new one per call.
        /// </summary>
        static Main()
        {
            _httpClient = new HttpClient {Timeout = TimeSpan.FromSeconds(3)};
        }

        /// <summary>
        /// ANSI entry point of the Win32 volume query; SerNum uses it only to read the serial
        /// number of drive C.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetVolumeInformationA")]
        private static extern int GetVolumeInformation(
            string lpRootPathName,
            string pVolumeNameBuffer,
            int nVolumeNameSize,
            ref int lpVolumeSerialNumber,
            ref int lpMaximumComponentLength,
            ref int lpFileSystemFlags,
            string lpFileSystemNameBuffer,
            int nFileSystemNameSize);

        /// <summary>
        /// ANSI entry point of the Win32 shell launcher. WindowStyle defaults to 2 (show minimized
        /// in the Win32 show-window codes); ShowHandbuch passes 1 to show the document normally.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecuteA")]
        public static extern int ShellExecute(
            int hwnd,
            string Operation,
            [MarshalAs(UnmanagedType.LPStr)]
#pragma warning disable SA1305 // FieldNamesMustNotUseHungarianNotation
            string FileName,
#pragma warning restore SA1305 // FieldNamesMustNotUseHungarianNotation
            [MarshalAs(UnmanagedType.LPStr)] string Parameters = "",
            [MarshalAs(UnmanagedType.LPStr)] string Directory = "",
            int WindowStyle = 2);

        /// <summary>
        /// Re-entry guard for SelectWork: set while the selection message is being sent, so a
        /// handler that calls back into SelectWork during that send returns at once instead of
        /// recursing.
        /// </summary>
        private static bool _isSelWlistCalled;
        /// <summary>
        /// Buffer length passed to GetVolumeInformation for both name buffers; the buffer strings
        /// in SerNum are created with this many spaces so the declared size matches.
        /// </summary>
        private const int MAX_FILENAME_LEN = 256;
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Leaves the folder existing and empty: any existing folder is deleted with all its
        /// contents and then created again. Folname must not be empty, because the
        /// trailing-character check reads its last character.
        /// </summary>
        public static void PrepFolder(string Folname)
        {
            // Drops one trailing backslash so that Directory.Exists and Delete get the plain
            // folder path, for example "C:\\Temp\\" becomes "C:\\Temp".
            if (Folname.Substring(Folname.Length - 1, 1) == "\\")
            {
                Folname = Folname.Substring(0, Folname.Length - 1);
            }

            if (Directory.Exists(Folname))
            {
                Directory.Delete(Folname, true);
                // Pause through MW_Shell.apiSleep(200) between the recursive delete and the
                // re-creation before CreateDirectory runs.
                MW_Shell.apiSleep(200);
            }

            Directory.CreateDirectory(Folname);
        }

        /// <summary>
        /// Returns 1 when any of the listed OEM IDs is active, when the Series setting equals 6, or
        /// when GlobalV.MyComputer is 1; otherwise 0. It reads GlobalV.S, so ReadParameters must
        /// have run first.
        /// </summary>
        public static byte OEM_HasBarCodeScan()
        {
            if ((OEM.Instance.OEMID() == 20 || OEM.Instance.OEMID() == 26) || (OEM.Instance.OEMID() == 29 || OEM.Instance.OEMID() == 50) ||
                Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 6 || GlobalV.MyComputer == 1)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Returns the volume serial number of drive C as a signed int, so large serial numbers
        /// come back negative. The result stays 0 when the call throws, and also when the API fails
        /// without throwing, because its return value is not checked and felsort then keeps its
        /// initial 0.
        /// </summary>
        public static int SerNum()
        {
            int sN = 0;
            int felsort = 0;
            string SN = new(' ', MAX_FILENAME_LEN);

            try
            {
                string lpVolumeName = "c:\\";

                int MaximumComponentLength = 0;
                int dwVolFlags = 0;

                GetVolumeInformation(
                    lpVolumeName, SN,
                    MAX_FILENAME_LEN, ref felsort, ref MaximumComponentLength, ref dwVolFlags, SN, MAX_FILENAME_LEN);
                // The serial number arrives through the by-ref lpVolumeSerialNumber argument, here
                // felsort; the two string buffers are only there to satisfy the signature.
                sN = felsort;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            return sN;
        }

        /// <summary>
        /// Reports whether the machine can reach the internet, trying a ping first and an HTTP
        /// request second. Both steps swallow their exceptions, so the method itself never throws.
        /// </summary>
        public static async Task<bool> CheckInternetWithPing()
        {
            try
            {
                using (Ping ping = new())
                {
                    // Ping to a fixed public address with a 2 second timeout; any status other
                    // than Success, or an exception, falls through to the HTTP check below.
                    PingReply reply = await ping.SendPingAsync("8.8.8.8", 2000).ConfigureAwait(false);
                    if (reply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Any HTTP response counts as online, including error status codes, because only an
            // exception (no connection, DNS failure or the 3 second client timeout) leads to
            // false. ResponseHeadersRead stops after the headers, and the using disposes the
            // response without reading the body.
            try
            {
                using HttpResponseMessage _ = await _httpClient.GetAsync("http://www.msftncsi.com/ncsi.txt", HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false); //16 Bytes
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static byte MWincluded()
        {
            return 1;
        }

        /// <summary>
        /// Returns the file length in bytes, or -1 when FileInfo cannot read it (missing file, bad
        /// path, no access); the failure is logged, not thrown.
        /// </summary>
        public static int FileSize(string sFile)
        {
            int Result = -1;
            try
            {
                Result = (int)new FileInfo(sFile).Length;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            return Result;
        }

        /// <summary>
        /// Appends one line to the log file named by FileName and does nothing for a null or blank
        /// name. The writer is opened with FileShare.None and nothing here catches errors, so a
        /// file already opened elsewhere makes this throw; DCCP wraps it for that reason.
        /// </summary>
        public static void Protocol(string Expression, string FileName)
        {
            if (!string.IsNullOrWhiteSpace(FileName))
            {
                using (StreamWriter fw = IOStreamHelper.CreateWriter(FileName, FileMode.Append, FileShare.None))
                {
                    fw.WriteLine(Expression);
                }
            }
        }

        /// <summary>
        /// True when another process with the same process name exists whose main window title is
        /// not the excluded dialog title. The current process is skipped by comparing Ids.
        /// </summary>
        public static bool IsAlreadyRunning()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (Process process in processes)
            {
                if (process.Id != currentProcess.Id && process.ProcessName == currentProcess.ProcessName)
                {
                    if (process.MainWindowTitle != "dentalcam 9") // exclude DentalCAM-Dialog
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lists every process with the same name as self, including self. With sort set they are
        /// ordered by StartTime, oldest first, which Ini relies on to find the instance started
        /// just before the current one.
        /// </summary>
        public static List<Process> GetRunningProcesses(Process self, bool sort = false)
        {
            Process[] processes = Process.GetProcessesByName(self.ProcessName);
            List<Process> list = new List<Process>();
            foreach (Process process in processes)
            {
                if (process.ProcessName == self.ProcessName)
                {
                    list.Add(process);
                }
            }

            if (sort)
            {
                list.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
            }

            return list;
        }

        /// <summary>
        /// Copies S to D and overwrites an existing D. With checkExists true a missing source is
        /// silently skipped; with false the copy is attempted anyway and the resulting error is
        /// only logged.
        /// </summary>
        public static void CopyF(string S, string D, bool checkExists = true)
        {
            try
            {
                if (!checkExists || File.Exists(S))
                {
                    File.Copy(S, D, true);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Deletes the file and logs any failure instead of throwing.
        /// </summary>
        public static void DeleteFile(string FN)
        {
            try
            {
                File.Delete(FN);
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        public static byte FileInUse(string sFile)
        {
            return 0;
        }

        /// <summary>
        /// Byte-flag wrapper around SelectWork: only SetGrafic == 1 also updates the visualizer.
        /// </summary>
        public static void SelWlist(short Index, byte SetGrafic = 0)
        {
            SelectWork(Index, SetGrafic == 1);
        }

        /// <summary>
        /// The index is one-based; the selection message carries index - 1, so index 1 selects the
        /// first entry. The visualizer's selected work is updated only when requested and only for
        /// index &gt; 0, so index 0 or below never touches it.
        /// </summary>
        public static void SelectWork(short index, bool applyToVisualizer = false)
        {
            if (_isSelWlistCalled)
            {
                return;
            }

            _isSelWlistCalled = true;
            Minidiator.Send("PropertiesUpdateSTLSelection", index - 1);
            _isSelWlistCalled = false;
            if (applyToVisualizer && index > 0)
            {
                Mousecontrol.Instance.SelWork = index;
            }
        }

        /// <summary>
        /// Returns 1 only when the password dialog returns 1 and the entry equals the fixed
        /// password for Index 1 to 4. Any other Index, a cancelled dialog or a wrong entry gives 0.
        /// After a confirmed dialog that does not match, a second message is shown.
        /// </summary>
        public static int PasswortInput(short Index)
        {
            int Result = 0;
            string PW = null;
            if (MessageWindowLogic.OpenDialog(Language.GEx(155).ToString(), 100, ref PW) == 1)
            {
                Result = 0;
                switch (Index)
                {
                    case 1:
                        if (PW == "PASSWORD_PLACEHOLDER_1")
                        {
                            Result = 1;
                        }

                        break;
                    case 2:
                        if (PW == "PASSWORD_PLACEHOLDER_2")
                        {
                            Result = 1;
                        }

                        break;
                    case 3:
                        if (PW == "PASSWORD_PLACEHOLDER_3")
                        {
                            Result = 1;
                        }

                        break;
                    case 4:
                        if (PW == "PASSWORD_PLACEHOLDER_4")
                        {
                            Result = 1;
                        }

                        break;
                }

                if (Result == 0)
                {
                    MessageWindowLogic.OpenDialog(Language.GEx(157).ToString(), 1, ref PW);
                }
            }

            return Result;
        }

        /// <summary>
        /// Index is zero-based into four localized texts, so only 0 to 3 are valid; any other value
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static string GetStatusText(short Index)
        {
            object[] strA = {
                Language.GEx(109),
                Language.GEx(110),
                Language.GEx(145),
                Language.GEx(146)
            };
            return strA[Index].ToString();
        }

        /// <summary>
        /// Rebuilds both parameter arrays with one extra slot so that parameter numbers can be used
        /// directly as indexes starting at 1; slot 0 is never filled. ParameterAddresses.SetHK must
        /// have run first, because the sizes and addresses come from ParameterAddresses.HK.
        /// </summary>
        public static void ReadParameters(string pdtFN = "")
        {
            // read set-parameters
            Array.Resize(ref GlobalV.P, ParameterAddresses.HK.NumParasP + 1);
            for (short i = 1; i <= ParameterAddresses.HK.NumParasP; i++)
            {
                GlobalV.P[i] = new Parameter();
            }

            Array.Resize(ref GlobalV.S, ParameterAddresses.HK.Set.NumParas + 1);
            for (short i = 1; i <= ParameterAddresses.HK.Set.NumParas; i++)
            {
                GlobalV.S[i] = new Parameter();
            }

            // Default print area of -50 to 50 in X and Y. P is not read from Set.pdt by
            // ReadSettings, so these values stay unless other code changes them.
            GlobalV.P[ParameterAddresses.HK.Grafic.PrintAreaXs].SetValue(-50);
            GlobalV.P[ParameterAddresses.HK.Grafic.PrintAreaXe].SetValue(50);
            GlobalV.P[ParameterAddresses.HK.Grafic.PrintAreaYs].SetValue(-50);
            GlobalV.P[ParameterAddresses.HK.Grafic.PrintAreaYe].SetValue(50);

            ReadSettings(pdtFN);
        }

        /// <summary>
        /// Fills every known S key with its default, then overrides the keys found in the settings
        /// file, and finally resolves the "$" folder placeholders and forces a few values. The
        /// defaults matter whenever the file lacks a key, for example on first start.
        /// </summary>
        private static void ReadSettings(string pdtFN = "")
        {
            string S = "";
            short Pi = 0;
            object PS = null;

            // The "$" placeholder is replaced further down by a folder under the user data path
            // whenever the settings file does not supply a real folder.
            GlobalV.S[ParameterAddresses.HK.Set.ArchiveFolder].SetValue("$");
            GlobalV.S[ParameterAddresses.HK.Set.AutoEnd].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.AutoSave].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.DDrops].SetValue(1.8);
            GlobalV.S[ParameterAddresses.HK.Set.DDrops1].SetValue(1.2);
            GlobalV.S[ParameterAddresses.HK.Set.InternBars].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.LastFilename].SetValue("C:\\");
            GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.PWD_FP].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.Language].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.Angle].SetValue(14);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.D0].SetValue(1.1);
            GlobalV.S[ParameterAddresses.HK.Set.OpenSTLFilter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.OpenSTLPreview].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.LastHeight].SetValue(20);
            GlobalV.S[ParameterAddresses.HK.Set.STLimp_Quality].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.ShowReport].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.TransferFolder].SetValue("$");
            GlobalV.S[ParameterAddresses.HK.Set.STLImp_IndicationType].SetValue("0");
            GlobalV.S[ParameterAddresses.HK.Set.MillingSequence].SetValue("0");
            GlobalV.S[ParameterAddresses.HK.Set.ShowWDetails].SetValue("1");
            GlobalV.S[ParameterAddresses.HK.Set.LastBlank].SetValue("0");
            GlobalV.S[ParameterAddresses.HK.Set.Bar.FinishingSurface].SetValue(30);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.DefaultType].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.SinBarB].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.SinBarH].SetValue(8);
            GlobalV.S[ParameterAddresses.HK.Set.Last4AxModi].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.Last4AxPriority].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.Series].SetValue(8);
            GlobalV.S[ParameterAddresses.HK.Set.SeriesAvailable].SetValue(8000);
            GlobalV.S[ParameterAddresses.HK.Set.MouseRotSlider].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.CNCfolderCouter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.RootDir].SetValue("C:\\");
            GlobalV.S[ParameterAddresses.HK.Set.OpenSTLPreviewSA].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.STLimp_PassDif].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.STLImp_IsDetectDrillingsActivated].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.Bar.SinBarStyle].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.BlankIDcounter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.STLimp_ViewStyle].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.CloudEnvironmentIndex].SetValue(Constants.CloudEnvironmentIndex);
            GlobalV.S[ParameterAddresses.HK.Set.STLimp_LastFilenameClassic].SetValue("C:\\");

            // OEM ID 29 gets 0 for both of these settings; every other OEM gets 2 and 1.
            if (OEM.Instance.OEMID() == 29)
            {
                GlobalV.S[ParameterAddresses.HK.Set.WorkStatusMilled].SetValue(0);
                GlobalV.S[ParameterAddresses.HK.Set.SmallSupport].SetValue(0);
            }
            else
            {
                GlobalV.S[ParameterAddresses.HK.Set.WorkStatusMilled].SetValue(2);
                GlobalV.S[ParameterAddresses.HK.Set.SmallSupport].SetValue(1);
            }

            GlobalV.S[ParameterAddresses.HK.Set.AlowMultiCalc].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.MultiScal].SetValue(OEM.Instance.OEM_HasMultiScal());
            GlobalV.S[ParameterAddresses.HK.Set.VisuImportOptions].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.SingleMilling].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.WetModuleAvailable].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.UserLabel].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.UserlabelCounter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.STLsim].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.MWoutFolCounter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.CountDaysDataBackup].SetValue(30);
            GlobalV.S[ParameterAddresses.HK.Set.UseZDtool].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.User].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.mBDside0].SetValue(1.4d);
            GlobalV.S[ParameterAddresses.HK.Set.mBDside1].SetValue(2.2d);
            GlobalV.S[ParameterAddresses.HK.Set.UseMetadata].SetValue(1);
            // OEM ID 43 uses a fixed folder on drive C as the STL import path; every other OEM
            // uses STLimpExtern under the user data path.
            GlobalV.S[ParameterAddresses.HK.Set.STLimpPath].SetValue(
                OEM.Instance.OEMID() == 43
                    ? @"C:\DTX Studio\design\Milling"
                    : Path.Combine(ApplicationInfo.UserDataPath, "STLimpExtern"));
            GlobalV.S[ParameterAddresses.HK.Set.IsCScam].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.UseM200R4].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.SilentGrindMode].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.Ax5SimLimit].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.DataID].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.HSC].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.Directory_STL_Log].SetValue("C:\\");
            GlobalV.S[ParameterAddresses.HK.Set.NornefenSpezial].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.SB_Typ].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.SB_H1].SetValue(8);
            GlobalV.S[ParameterAddresses.HK.Set.SB_H2].SetValue(16);
            GlobalV.S[ParameterAddresses.HK.Set.SB_H3].SetValue(12);
            GlobalV.S[ParameterAddresses.HK.Set.SB_S].SetValue(4);
            GlobalV.S[ParameterAddresses.HK.Set.WorkspaceIndividual].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.DownloadCAMdcm].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.CrescentHolder4].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.CrescentHolder5].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.CrescentHolder9].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.Aiditehalter].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.DirectDiskK5].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.FileFilterIndex].SetValue(2);
            GlobalV.S[ParameterAddresses.HK.Set.AutomaticPositioningEnabled].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.AutomaticPinningEnabled].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.CurrentlyExecutedVersion].SetValue("9.0");
            GlobalV.S[ParameterAddresses.HK.Set.OemID].SetValue(1);
            GlobalV.S[ParameterAddresses.HK.Set.UpdateDialogVersion].SetValue("0");
            GlobalV.S[ParameterAddresses.HK.Set.DefaultBlankTabSortKey].SetValue(-1);
            GlobalV.S[ParameterAddresses.HK.Set.DefaultBlankTabSortDirection].SetValue(-1);
            GlobalV.S[ParameterAddresses.HK.Set.DefaultBlankArchiveSortKey].SetValue(-1);
            GlobalV.S[ParameterAddresses.HK.Set.DefaultBlankArchiveSortDirection].SetValue(-1);

            GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsFavouriteFilteringChecked].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsGenericFilteringChecked].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsMultiLayerFilteringChecked].SetValue(0);

            GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsFavouriteFilteringChecked].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsGenericFilteringChecked].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsMultiLayerFilteringChecked].SetValue(0);
            GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsAvailableSizesFilteringChecked].SetValue(0);

            // The default file is Set.pdt in the user data folder. A caller-supplied path is used
            // only when that file exists, so a wrong path silently falls back to the default.
            string fn = ApplicationInfo.UserDataPath + "\\Set.pdt";
            if (!string.IsNullOrEmpty(pdtFN))
            {
                if (File.Exists(pdtFN))
                {
                    fn = pdtFN;
                }
            }

#pragma warning disable SA1129 // DoNotUseDefaultValueTypeConstructors
            using StreamReader fr = IOStreamHelper.CreateReader(fn);
#pragma warning restore SA1129 // DoNotUseDefaultValueTypeConstructors
            // Each line has the form P<index>=<value>. A line that fails to parse or convert is
            // logged and skipped, so one bad line does not stop the rest of the file from loading.
            while (!fr.EndOfStream)
            {
                try
                {
                    S = fr.ReadLine();
                    if (!string.IsNullOrWhiteSpace(S))
                    {
                        CheckString(S, ref Pi, ref PS);
                        // Raw keys keep the text as read. Every other value was saved multiplied
                        // by 1000 and is divided back here: "P7=1800" stores 1.8 in S[7].
                        if (IsRawSetting(Pi))
                        {
                            // Indexes beyond the array are ignored, so a file written with more
                            // parameters than this build knows still loads.
                            if (Pi <= GlobalV.S.Length - 1)
                            {
                                GlobalV.S[Pi].SetValue(PS);
                            }
                        }
                        else if (Pi <= GlobalV.S.Length - 1)
                        {
                            GlobalV.S[Pi].SetValue(Convert.ToDouble(PS) / 1000.0);
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandler.TraceException(e);
                }
            }

            // The placeholder check runs after the file is read, so a "$" stored in the file is
            // resolved the same way as the default.
            if (GlobalV.S[ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString() == "$")
            {
                GlobalV.S[ParameterAddresses.HK.Set.ArchiveFolder].SetValue(Path.Combine(ApplicationInfo.UserDataPath, "Archiv"));
            }

            if (GlobalV.S[ParameterAddresses.HK.Set.TransferFolder].GetVal().ToString() == "$")
            {
                GlobalV.S[ParameterAddresses.HK.Set.TransferFolder].SetValue(Path.Combine(ApplicationInfo.UserDataPath, "CNCTransfer"));
            }

            // These values are set after reading, so whatever the file holds for STLsim, and for
            // the two holder flags on every OEM but 35, is overwritten.
            GlobalV.S[ParameterAddresses.HK.Set.STLsim].SetValue(1);
            if (OEM.Instance.OEMID() != 35)
            {
                GlobalV.S[ParameterAddresses.HK.Set.Aiditehalter].SetValue(0);
                GlobalV.S[ParameterAddresses.HK.Set.CrescentHolder4].SetValue(0);
            }
        }

        /// <summary>
        /// These keys hold paths or version text and are stored exactly as read. Every other key is
        /// stored as an integer scaled by 1000. ReadSettings and SaveSettings both use this list.
        /// </summary>
        private static bool IsRawSetting(int Pi)
        {
            return Pi == ParameterAddresses.HK.Set.ArchiveFolder
                || Pi == ParameterAddresses.HK.Set.LastFilename
                || Pi == ParameterAddresses.HK.Set.TransferFolder
                || Pi == ParameterAddresses.HK.Set.STLimpPath
                || Pi == ParameterAddresses.HK.Set.Directory_STL_Log
                || Pi == ParameterAddresses.HK.Set.RootDir
                || Pi == ParameterAddresses.HK.Set.STLimp_LastFilenameClassic
                || Pi == ParameterAddresses.HK.Set.SeriesAvailable
                || Pi == ParameterAddresses.HK.Set.UpdateDialogVersion
                || Pi == ParameterAddresses.HK.Set.DefaultMachineTypeForMeshType
                || Pi == ParameterAddresses.HK.Set.CurrentlyExecutedVersion;
        }

        /// <summary>
        /// Splits "P&lt;index&gt;=&lt;value&gt;" into the number between the first character and
        /// '=' and the text after '='. For "P12=3400" the '=' is at zero-based 3, so iC is 4, Pi
        /// becomes 12 and PS "3400". Without '=' Pi becomes 0 and PS keeps its previous value.
        /// </summary>
        public static void CheckString(string Expression, ref short Pi, ref object PS)
        {
            Pi = 0;
            short iC = (short)(Expression.IndexOf("=") + 1);
            if (iC == 0)
            {
                return;
            }

            Pi = Convert.ToInt16(Expression.Substring(1, iC - 2));
            PS = Expression.Substring(iC);
        }

        /// <summary>
        /// Builds "Major.Minor" from Constants.Version, rounding the minor part up once Patch
        /// exceeds 99: 9.1.100 gives "9.2", while 9.1.5 gives "9.1".
        /// </summary>
        public static string GetMaterialDatabaseVersion()
        {
            VhfVersion currentVersion = VhfVersion.Parse(Constants.Version);
            if (currentVersion.Patch > 99)
            {
                return currentVersion.Major + "." + (currentVersion.Minor + 1);
            }

            return currentVersion.Major + "." + currentVersion.Minor;
        }

        /// <summary>
        /// Converts text with a comma or period as decimal mark into a double using the current
        /// culture. The later of the last ',' or '.' is taken as the decimal mark and every other
        /// separator is dropped. Without any separator it returns a double if the text parses, or
        /// the text unchanged.
        /// </summary>
        public static object CheckKomma(string Expression)
        {
            object Pw = null;
            string sPN, sK;

            short iCc = (short)(Expression.LastIndexOf(",") + 1);
            short iCp = (short)(Expression.LastIndexOf(".") + 1);
            if (iCp > iCc)
            {
                iCc = iCp;
            }

            if (iCc == 0)
            {
                if (double.TryParse(Expression, out double felsort))
                {
                    Pw = felsort;
                }
                else
                {
                    Pw = Expression;
                }

                return Pw;
            }

            // Example "1.234,5": the last ',' wins over the last '.', so the integer part "1.234"
            // becomes "1234", the fraction is "5", and joining them with the culture's own decimal
            // character gives 1234.5.
            string sVK = Expression.Substring(0, iCc - 1).Replace(",", "").Replace(".", "");
            sK = Expression.Substring(iCc);
            sPN = 0.5.ToString().Substring(1, 1);
            Pw = Convert.ToDouble(sVK + sPN + sK);
            return Pw;
        }

        /// <summary>
        /// Writes every S entry from index 1 up to the end as one P&lt;index&gt;=&lt;value&gt;
        /// line, replacing the whole file, in the form ReadSettings reads back. The running version
        /// is stored first, so the saved file records which version wrote it. It ends by saving the
        /// equipment options.
        /// </summary>
        public static void SaveSettings()
        {
            GlobalV.S[ParameterAddresses.HK.Set.CurrentlyExecutedVersion].SetValue(Constants.Version);
            using StreamWriter fr = IOStreamHelper.CreateWriter(ApplicationInfo.UserDataPath + "\\Set.pdt", FileMode.Create, FileShare.None);
            int iC = GlobalV.S.Length;
            for (short i = 1; i < iC; i++)
            {
                // The keys ReadSettings stores raw are excluded even when they look numeric. A
                // version string such as "9.0" must not come back as 9000.
                if (double.TryParse(GlobalV.S[i].GetVal().ToString(), out double felsort) && !IsRawSetting(i))
                {
                    // Numbers are stored as whole thousandths, so 1.8 is written as 1800 and
                    // 0.0004 rounds to 0.
                    fr.WriteLine("P" + i + "=" + Math.Round(felsort * 1000.0, 0));
                }
                else
                {
                    // Raw keys and text that does not parse are written as they are; an empty
                    // value is written as 0.
                    fr.WriteLine("P" + i + "=" + (GlobalV.S[i].GetVal().ToString() == "" ? 0 : GlobalV.S[i].GetVal()));
                }
            }

            EquipmentOptions.Instance.SaveAON();
        }

        /// <summary>
        /// Reads the file in 100-byte ASCII chunks and splits the text into statements ending in
        /// ';'. Each statement keeps its ';', is trimmed and has its line feeds removed by TrimClf,
        /// and is appended to DF. DF[0] stays null, so statements start at index 1, and text after
        /// the last ';' is dropped. Returns false when the file is missing or reading fails.
        /// </summary>
        public static bool ReadCNCfile(string FN, ref string[] DF)
        {
            bool Result = false;
            string S;
            string sP = new(' ', 100);
            if (!File.Exists(FN))
            {
                return Result;
            }

            try
            {
                using (BinaryReader br = new BinaryReader(File.Open(FN, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Create a byte array to hold the information.
                    byte[] BArr = new byte[100];
                    DF = new string[1];
                    S = "";
                    while (br.BaseStream.Position != br.BaseStream.Length)
                    {
                        BArr = br.ReadBytes(100);
                        sP = Encoding.ASCII.GetString(BArr);
                        S += sP;
                        // Chunk borders can fall inside a statement, so the unfinished tail stays
                        // in S and is completed by the next chunk before it is split.
                        while (S.IndexOf(";") + 1 != 0)
                        {
                            string s2 = S.Substring(0, S.IndexOf(";") + 1);
                            S = S.Substring(S.IndexOf(";") + 1);
                            Array.Resize(ref DF, DF.Length + 1);
                            DF[DF.Length - 1] = TrimClf(s2.Trim());
                        }
                    }

                    br.Close();
                }

                Result = true;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            return Result;
        }

        /// <summary>
        /// Splits text into up to four fields stored in Pos[1] to Pos[4]; Pos[0] is unused. Any
        /// character that is not a digit, '-' or '.' ends a field. For "1.5,-2,3;" the commas and
        /// the ';' give Pos[1]="1.5", Pos[2]="-2" and Pos[3]="3". A final field with no character
        /// after it is not stored.
        /// </summary>
        public static void DevidePosString(string Expression, ref object[] Pos)
        {
            short iS = 1, iC = 1;
            Pos = new object[5];
            for (short i = 1; i <= Expression.Length; i++)
            {
                if (!double.TryParse(Expression.Substring(i - 1, 1), out double felsort)
                    && Expression.Substring(i - 1, 1) != "-" && Expression.Substring(i - 1, 1) != "." && iC <= 4)
                {
                    Pos[iC] = Expression.Substring(iS - 1, i - iS);
                    iS = (short)(i + 1);
                    iC++;
                }
            }
        }

        /// <summary>
        /// Removes every line feed together with the character just before it, normally the
        /// carriage return of a CRLF pair; a line feed at the very start is removed alone. For
        /// example "G1\r\nX2" becomes "G1X2".
        /// </summary>
        private static string TrimClf(string Expression)
        {
            string S = Expression;
            int iC = S.IndexOf(((char)10).ToString()) + 1;
            while (iC != 0)
            {
                if (iC == 1)
                {
                    S = S.Substring(iC);
                }
                else
                {
                    S = S.Substring(0, iC - 2) + S.Substring(iC);
                }

                iC = S.IndexOf(((char)10).ToString()) + 1;
            }

            return S;
        }

        /// <summary>
        /// Opens the handbook PDF for the current language setting and falls back to language 2,
        /// the default language ReadSettings sets, when that file is missing. If neither file
        /// exists nothing happens; errors are logged.
        /// </summary>
        public static void ShowHandbuch()
        {
            try
            {
                string fN = ApplicationInfo.GetDentalCAMPath() + "\\Doku\\Doku_" + GlobalV.S[ParameterAddresses.HK.Set.Language].GetVal() + ".pdf";
                if (!File.Exists(fN))
                {
                    fN = ApplicationInfo.GetDentalCAMPath() + "\\Doku\\Doku_" + 2 + ".pdf";
                }

                if (File.Exists(fN))
                {
                    ShellExecute(0, "Open", fN, "", "", 1);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Reads the next integer in Ex, starting at the one-based StartIndex. Characters are
        /// skipped until a digit or '-', then digits and '-' are collected. For "X=-12;" from 1 it
        /// skips "X=" and reads "-12". It returns 1 and sets V on success; on failure, such as no
        /// digit before the end, it logs, sets V to 0 and returns 0.
        /// </summary>
        public static byte ExtractNextVal(string Ex, short StartIndex, ref int V)
        {
            try
            {
                while (!double.TryParse(Ex.Substring(StartIndex - 1, 1), out double felsort) && !(Ex.Substring(StartIndex - 1, 1) == "-"))
                {
                    StartIndex++;
                }

                short i = StartIndex;
                while (i <= Ex.Length && (double.TryParse(Ex.Substring(i - 1, 1), out double felsort) || Ex.Substring(i - 1, 1) == "-"))
                {
                    i++;
                }

                V = Convert.ToInt32(Ex.Substring(StartIndex - 1, i - StartIndex));
                StartIndex = i;
                return 1;
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            V = 0;
            return 0;
        }

        /// <summary>
        /// Appends a time-stamped line to DCCP.txt in the given folder, but only when the folder
        /// already exists; write errors are logged instead of thrown.
        /// </summary>
        public static void DCCP(string folderName, string Expression)
        {
            if (!Directory.Exists(folderName))
            {
                return;
            }

            try
            {
                Protocol(string.Format("{0:dd.MM.yyyy HH.mm.ss}  {1}", DateTime.Now, Expression), folderName + "\\DCCP.txt");
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Normalizes one trailing backslash: it removes one if present and adds one back only when
        /// EndWithBackslash is 1. "C:\\data\\" with 0 gives "C:\\data", and "C:\\data" with 1 gives
        /// "C:\\data\\". An empty path is returned unchanged.
        /// </summary>
        public static string GetPathBS(string Path, byte EndWithBackslash)
        {
            string S = Path;
            if (Path.Length == 0)
            {
                return Path;
            }

            if (S.Substring(S.Length - 1, 1) == "\\")
            {
                S = S.Substring(0, S.Length - 1);
            }

            if (EndWithBackslash == 1)
            {
                S += "\\";
            }

            return S;
        }

        /// <summary>
        /// Returns the CAM file name for this version and deletes the older ones. For version 9.1.3
        /// the patch is above 0, so the minor part becomes 2; the name is "CAM_9." followed by the
        /// minor part through Format.fctAddZeros with ".dcm". The files for minor parts 1 and 0 are
        /// deleted, while the current one is kept. A format other than ".dcm" returns
        /// "Materials.json" but still runs the same deletions.
        /// </summary>
        public static string GetCAMdcmName(string format = ".dcm")
        {
            string[] VS = Constants.Version.Split(new[] { '.' });
            short i, CH = Convert.ToInt16(VS[0]), CL = Convert.ToInt16(VS[1]);
            if (Convert.ToInt16(VS[2]) > 0)
            {
                CL++;
            }

            string sREL = format == ".dcm" ? "CAM_" + CH + "." + Format.fctAddZeros(CL.ToString(), 2) + format : "Materials.json";
            for (i = 1; i <= CL; i++)
            {
                Transfer.KillFile(ApplicationInfo.UserDataPath + "\\CAM_" + CH + "." + Format.fctAddZeros((CL - i).ToString(), 2) + ".dcm");
            }

            return sREL;
        }

        /// <summary>
        /// Creates three separate simulators, each with its own machine definition node, so that
        /// the main, CL and DXF views do not share machine state.
        /// </summary>
        public static (Simulator sim, Simulator clSim, Simulator dxfSim) InitializeVisualizer()
        {
            // CNCSim visualization
            Simulator sim = new();
            Simulator clSim = new();
            Simulator dxfSim = new();

            sim.MachineDefinition = sim.NodeFactory.CreateMachineDefinitionNode();
            clSim.MachineDefinition = clSim.NodeFactory.CreateMachineDefinitionNode();
            dxfSim.MachineDefinition = dxfSim.NodeFactory.CreateMachineDefinitionNode();

            return (sim, clSim, dxfSim);
        }

        /// <summary>
        /// Resets the file's attributes to Normal, which clears flags such as read-only or hidden
        /// so that the file can then be overwritten or deleted.
        /// </summary>
        public static void ReSetFileProtection(string FN)
        {
            File.SetAttributes(FN, FileAttributes.Normal);
        }

        /// <summary>
        /// Throws when the CNCSim component reports no license, so a caller can stop start-up
        /// before any simulator is used.
        /// </summary>
        public static void CheckLicenses()
        {
            LicenseInfoGetter get = new();
            if (!get.IsLicensed(LicenseType.CNCSim))
            {
                throw new Exception("The CNCSim component is not licensed.");
            }
        }

        /// <summary>
        /// Formats seconds as hours, minutes and seconds and leaves out zero parts: 3725 gives "1h
        /// 2m 5s", 3600 gives "1h " with a trailing space, and 0 gives an empty string.
        /// </summary>
        public static string ConvertToCorrectFormat(int seconds)
        {
            int hr = seconds / 3600;
            int min = (seconds % 3600) / 60;
            int sec = (seconds % 3600) % 60;
            string res = "";
            if (hr > 0)
            {
                res += hr + "h ";
            }

            if (min > 0)
            {
                res += min + "m ";
            }

            if (sec > 0)
            {
                res += sec + "s";
            }

            return res;
        }

        /// <summary>
        /// Deletes every .stl file directly inside the Blanks folder of the user data path.
        /// Directory.GetFiles throws when that folder does not exist, and nothing here catches it.
        /// </summary>
        public static void DeleteSTLsFromBlanksFolder()
        {
            foreach (string blanks in Directory.GetFiles(ApplicationInfo.UserDataPath + "\\Blanks\\", "*.stl"))
            {
                File.Delete(blanks);
            }
        }

        /// <summary>
        /// The two parts are joined without a separator, so "9" and "1" open the help topic
        /// "rn-91".
        /// </summary>
        public static void ShowReleaseNotes(string majorVersion, string minorVersion)
        {
            MainTabViewModel.Instance.InvokeHelp("rn-" + majorVersion + minorVersion);
        }

        /// <summary>
        /// Minimal initialization that only loads addresses, parameters and the shared job. SetHK
        /// must come before ReadParameters because the array sizes and addresses it uses come from
        /// there. Any failure is shown in a message box instead of being thrown.
        /// </summary>
        public static void EarlyIni()
        {
            try
            {
                ParameterAddresses.SetHK();
                ReadParameters();
                // The one job (works, CNC folders) the whole program shares; Work needs the sizes
                // SetHK gives.
                GlobalV.Mp = new MP();
            }
            catch (Exception e)
            {
                MessageBox.Show(Tx.T("MainWindow.Error during app loading") + Environment.NewLine + e,
                    Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Full start-up sequence: type tables, settings, equipment, postprocessor, a
        /// single-instance check, then material, tool and OEM data. The order matters because the
        /// later steps read the settings loaded by ReadParameters. It is async void and every
        /// exception is shown in a message box, so callers cannot observe failures.
        /// </summary>
        public static async void Ini(ILicenseService licenseService, RegisteredMachineStore machineStore, string Folname = "")
        {
            try
            {
                // Stores the current culture's decimal separator, the second character of 0.5 as
                // text, for later number formatting.
                GlobalV.DezTren = 0.5.ToString().Substring(1, 1);
                // set STL-Types
                Wimport.IniSTLtypen();
                //Set default mouse-mouvements
                Mousecontrol.Instance.SetMouseActionConstants();
                Dialog.SubscribeMediator();
                STLstatusProt.Instance.DefineSTLStatusTypes();

                //Read parameters from disk
                ParameterAddresses.SetHK();
                string pdtFN = "";
                // Only in AutoCalc mode 2, and only when a job folder is given, are the settings
                // taken from that job's CAMset\\Set.pdt; ReadSettings still falls back to the
                // default file if it is missing.
                if (!string.IsNullOrEmpty(Folname) && GlobalV.AutoCalc == 2)
                {
                    pdtFN = Folname + "\\CAMset\\Set.pdt";
                }

                ReadParameters(pdtFN);

                // 4-Achsen-Fraesen FP
                GlobalV.IsZ4CAM = 0;
                // IsZ4CAM is set to 1 only when engine 0 is of type 6, 10 or 3, AutoCalc is 0 and
                // the IsCScam setting is 1; otherwise it stays 0.
                if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 10 || EngineSets.GetEngineTyp(0) == 3)
                {
                    if (GlobalV.AutoCalc == 0 && Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.IsCScam].GetVal()) == 1)
                    {
                        GlobalV.IsZ4CAM = 1;
                    }
                }

                // set Equipment-options
                EquipmentOptions.Instance.ReadAON();
                // set postprocessor
                OutPut.LoadPostprocessor();

                // Outside TPC, a second instance shows a message, disposes its scene viewers and
                // exits the process, so the loading steps below never run.
                if (!ApplicationInfo.InTPC && ApplicationInfo.IsAlreadyRunning)
                {
                    MessageWindowLogic.OpenDialog(Language.GEx(404).ToString(), 2, ref pdtFN);
                    Mediator.Instance.Send("DisposeAllSceneViewers", null);
                    System.Environment.Exit(0);
                }
                else if (GlobalV.AutoCalc == 1 && IsAlreadyRunning())
                {
                    Process currentProcess = Process.GetCurrentProcess();
                    List<Process> processes = GetRunningProcesses(currentProcess, true);
                    int index = 0;
                    for (int i = 0; i < processes.Count; i++)
                    {
                        if (processes[i].Id == currentProcess.Id)
                        {
                            index = i;
                            break;
                        }
                    }

                    if (index > 0) // Only wait for the older instance 
                    {
                        Process process = processes[index - 1];
                        Mediator.Instance.Send("MainWindowVisibilityUpdated", false);
                        Mediator.Instance.Send("TaskBarVisibilityUpdated", false);

                        process.WaitForExit();
                    }
                }

                // Get actual Material-Data
                Material.GetMaterial();
                // Get actual Tool-Data
                Tools.GetCNCTools();

                // Get actual OEM-Data
                OEM.Instance.ReloadOEM(licenseService, machineStore);
                // Get infos for historic machine-operation-time
                MillTime.LoadMillTimeProt();
                // Get and create temporary folders for Pinning-Indications
                AutoPinningModule.ReadIndications();
            }
            catch (Exception e)
            {
                MessageBox.Show(Tx.T("MainWindow.Error during app loading") + Environment.NewLine + e,
                    Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves state and shuts the WPF application down. It returns at once while a workflow is
        /// active. When a calculation is running and SkipCheckCAM is 0, a message is shown; with a
        /// cancel event the close is cancelled, and without one shutdown goes ahead.
        /// </summary>
        public static void EndApplication(byte SkipCheckCAM = 0, CancelEventArgs cancelEvent = null)
        {
            string sR = "";
            
            if (GlobalV.WorkflowIndex > 0)
            {
                return;
            }

            if (SkipCheckCAM == 0 && ToolPathCalculationModule.CheckIsCalculationInProgress())
            {
                MessageWindowLogic.OpenDialog(Language.GEx(607).ToString(), 2, ref sR);
                if (cancelEvent != null)
                {
                    cancelEvent.Cancel = true;
                    return;
                }
            }

            Nesting.Reset_Renamed(0);
            // Settings, material data and the STL import list are saved only in interactive mode
            // (AutoCalc 0), so automatic runs never overwrite the user's files.
            if (GlobalV.AutoCalc == 0)
            {
                SaveSettings();
            }

            if (GlobalV.AutoCalc == 0)
            {
                Mediator.Instance.Send("MaterialSettingsCallSave", null);
                Mediator.Instance.Send("MaterialGroupSettingsCallSave", null);
                byte[] MBuf = null;
                short MH = Convert.ToInt16(GlobalV.S[ParameterAddresses.HK.Set.Series].GetVal());
                // The material buffer for the current Series is loaded first, the current set
                // values are saved next, and the buffer is written back last; this order keeps the
                // other entries of the file when the set values change.
                Material.LoadMVL(MH, ref MBuf);
                Material.SaveMaterialSetValues();
                Material.SaveMVL(MH, ref MBuf);
            }

            if (GlobalV.AutoCalc == 0)
            {
                Mediator.Instance.Send("OpenSTLCallSaveSTLimportList", null);
            }

            // Resets the job progress to 0 before the viewers are disposed and the application is
            // shut down.
            Transfer.WriteJobProgress(0);

            try
            {
                // Scene viewer cleanup errors are only logged, so they cannot stop the Shutdown
                // call that follows.
                Mediator.Instance.Send("DisposeAllSceneViewers", null);
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            Application.Current.Shutdown();
        }

        public struct DummySetPP
        {
            public byte EngineTyp;
        }
    }
}
