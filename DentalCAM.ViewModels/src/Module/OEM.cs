/*
 * Holds the process-wide OEM state: the OEM id read from settings, the GUID of the matching
 * customer, the dongle serial, and an OEM_DB of machine models and customers. ReloadOEM drives
 * loading. With AutoCalc at 0 it backs up and refreshes tools and materials, then LoadOEM fetches
 * both OEM lists from the license service and hands them to UpdateOEM, which rebuilds OEMDatabase
 * and saves the lists as JSON; otherwise UpdateOEM is fed the saved JSON. Feature queries return
 * fixed answers keyed on OemId or the dongle serial, while OEMName, Seriesname and GetSeriesIndex
 * need OEMDatabase to be built first. GenNewOEMStr and OEMStrVerifiziere build and check a digit
 * string that hides each digit of the OEM, CNC and series fields in a random triple and ends in a
 * three-digit checksum.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;

namespace DentalCAM.ViewModels.Module
{
    public class OEM
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, on first access to
        /// Instance, even under concurrent access. OEM_DB reads OemGuid and OEMDatabase through
        /// Instance, so its lookups see this object's state and not that of an OEM built with the
        /// public constructor.
        /// </summary>
        private static readonly Lazy<OEM> _instance = new Lazy<OEM>(() => new OEM());

        /// <summary>
        /// Set only by SetDongleSNr, so it is 0 until a caller stores a serial; Manualdongle and
        /// BetaDongle compare it against fixed serials.
        /// </summary>
        private int DongleSNr;
        private short OemId;
        /// <summary>
        /// Id of the first customer whose Code equals OemId, set by UpdateOEM. If no customer
        /// matches, it keeps its previous value, which is null before any match;
        /// OEM_DB.OEMName_Engine filters machine models by it.
        /// </summary>
        public string OemGuid;

        public static OEM Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Replaced only when UpdateOEM gets two non-null lists, so a failed fetch leaves the
        /// previous database in place; null before the first successful build.
        /// </summary>
        public OEM_DB OEMDatabase { get; private set; }

        /// <summary>
        /// Every exception is traced and swallowed, so awaiting this finishes normally even when
        /// the service call fails.
        /// </summary>
        public async Task LoadOEM(ILicenseService licenseService, RegisteredMachineStore machineStore, bool isCalledFromExternal = false)
        {
            try
            {
                var machines = await licenseService.GetOemMachineModelsAsync(VhfVersion.Parse(Constants.Version));
                var customers = await licenseService.GetOemsAsync();

                // The update time is stored only when both lists arrived, as the whole-day part of
                // an OLE Automation date, so every time on the same day gives the same value.
                if (machines != null && customers != null)
                {
                    GlobalV.S[Set.LatestOEMDatabaseUpdate].SetValue(Math.Floor(DateTime.Now.ToOADate()), 0);
                }

                UpdateOEM(machines, customers, true);
                // The update message is sent after UpdateOEM, so listeners read the new data; it
                // is sent even when either list is null.
                Mediator.Instance.Send("MainOEMDatabaseUpdated", null);
                if (machineStore != null)
                {
                    await machineStore.UpdateMachineStatus(licenseService);
                    machineStore.CheckOEMProfiles(licenseService);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Writes each list as indented JSON under targetDir, skipping a file when its list is null
        /// so any older file stays. There is no try block here, so service and file errors reach
        /// the caller.
        /// </summary>
        public static async Task PullAndWriteOEMData(ILicenseService licenseService, String targetDir)
        {        
            var machines = await licenseService.GetOemMachineModelsAsync(VhfVersion.Parse(Constants.Version));
            var customers = await licenseService.GetOemsAsync();

            if (machines != null)
            {
                string jsonMachineModels = JsonConvert.SerializeObject(machines, Formatting.Indented);
                IOStreamHelper.WriteAllText(Path.Combine(targetDir, "MachineModels.json"), jsonMachineModels);
            }

            if (customers != null)
            {
                string jsonOem = JsonConvert.SerializeObject(customers, Formatting.Indented);
                IOStreamHelper.WriteAllText(Path.Combine(targetDir, "OEM.json"), jsonOem);
            }
        }

        /// <summary>
        /// Reads the file that OEM_DB writes to the user data folder when built with serializeData
        /// set. Errors are not caught here; ReloadOEM's calculation branch passes the result
        /// straight to UpdateOEM.
        /// </summary>
        public List<OemMachineModel> DeserializeOemMachineModels()
        {
            var path = $"{ApplicationInfo.UserDataPath}\\MachineModels.json";
            return JsonConvert.DeserializeObject<List<OemMachineModel>>(IOStreamHelper.ReadAllText(path));
        }

        public List<Oem> DeserializeOems()
        {
            var path = $"{ApplicationInfo.UserDataPath}\\OEM.json";
            return JsonConvert.DeserializeObject<List<Oem>>(IOStreamHelper.ReadAllText(path));
        }

        /// <summary>
        /// The id is re-read from settings on each call, so a value set by SetOEM is overwritten
        /// here. With customers null only the id changes; with machineModels null the GUID is still
        /// updated but the old database stays. serializeData is forwarded to OEM_DB, which then
        /// saves both lists.
        /// </summary>
        public void UpdateOEM(List<OemMachineModel> machineModels, List<Oem> customers, bool serializeData)
        {
            try
            {
                // Convert.ToInt16 throws on a non-numeric or out-of-range setting; the catch below
                // traces it and the rest of the update is skipped.
                OemId = Convert.ToInt16(GlobalV.S[Set.OemID].GetVal());

                if (customers != null)
                {
                    foreach (var customer in customers)
                    {
                        // The first customer whose numeric Code matches wins. A Code that is not a
                        // 16-bit number throws and ends the whole update through the catch, so one
                        // bad entry before the match blocks the rebuild.
                        if (Convert.ToInt16(customer.Code) == OemId)
                        {
                            OemGuid = customer.Id.ToString();
                            break;
                        }
                    }

                    if (machineModels != null && customers != null)
                    {
                        OEMDatabase = new OEM_DB(machineModels, customers, serializeData);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// The cast keeps the low 16 bits, so 70000 becomes 4464.
        /// </summary>
        public void SetOEM(Int32 O)
        {
            OemId = (short)O;
        }

        /// <summary>
        /// Sums the decimal digits of S, repeats on the sum while it has more than three digits,
        /// then left-pads to exactly three characters. Example: "98765" sums to 35, which becomes
        /// "035"; an empty S gives "000". Any non-digit character makes Convert.ToInt16 throw.
        /// </summary>
        private string CQS(string S)
        {
            short i;
            string r;

            do
            {
                int CQS = 0;
                for (i = 1; i <= S.Length; i++)
                {
                    CQS += Convert.ToInt16(S.Substring(i - 1, 1));
                }

                r = CQS.ToString();
                S = r;
            } while (r.Length > 3);

            if (r.Length < 3)
            {
                r = new string('0', 3 - r.Length) + Convert.ToInt32(r).ToString();
            }

            return r;
        }

        /// <summary>
        /// Field 3 is 43 when DentalCAM is 1, 53 when DC8code is also 1, and 34 otherwise. Because
        /// EncodeOEMStr draws random digits, two calls with the same arguments return different
        /// strings that decode to the same fields.
        /// </summary>
        public string GenNewOEMStr(Int32 CNCSnr, Int16 OEMID, Int16 MBR, byte DentalCAM, byte DC8code = 0)
        {
            Int32[] P = new Int32[5];

            P[1] = OEMID;
            P[2] = CNCSnr;

            if (DentalCAM == 1)
            {
                P[3] = 43;
                if (DC8code == 1)
                {
                    P[3] = 53;
                }
            }
            else
            {
                P[3] = 34; //XPert
            }

            P[4] = MBR;
            return EncodeOEMStr(GenOEMPS(ref P));
        }

        /// <summary>
        /// Pads the fields with Format.fctAddZeros to widths 2, 5, 2 and 2, the offsets
        /// DisassembleOEMS cuts at; with those widths the result has 11 digits. Index 0 of P is not
        /// used.
        /// </summary>
        private string GenOEMPS(ref Int32[] P)
        {
            string GenOEMPS = "";

            GenOEMPS += Format.fctAddZeros(P[1].ToString(), 2);
            GenOEMPS += Format.fctAddZeros(P[2].ToString(), 5);
            GenOEMPS += Format.fctAddZeros(P[3].ToString(), 2);
            GenOEMPS += Format.fctAddZeros(P[4].ToString(), 2);

            return GenOEMPS;
        }

        /// <summary>
        /// Reads only the first 11 characters, so the characters DecodeOEMStr adds after the field
        /// digits are ignored; a shorter string makes Substring throw.
        /// </summary>
        private void DisassembleOEMS(string OEMStr, ref Int32[] P)
        {
            P = new int[5];
            P[1] = Convert.ToInt32(OEMStr.Substring(0, 2));
            P[2] = Convert.ToInt32(OEMStr.Substring(2, 5));
            P[3] = Convert.ToInt32(OEMStr.Substring(7, 2));
            P[4] = Convert.ToInt32(OEMStr.Substring(9, 2));
        }

        /// <summary>
        /// Each digit CC becomes three characters: a random R from 0 to 9-CC, a random filler
        /// digit, and CC+R. Since R never exceeds 9-CC, CC+R stays one digit and every triple is
        /// exactly three characters. Example: digit 3 with R = 4 and filler 7 gives "477", so 11
        /// digits yield 33 characters plus the 3-digit checksum from CQS.
        /// </summary>
        private string EncodeOEMStr(string OEMStr)
        {
            short R;
            string r;
            int i;

            r = "";

            Random rd = new Random();

            for (i = 1; i <= OEMStr.Length; i++)
            {
                int CC = Convert.ToInt32(OEMStr.Substring(i - 1, 1));
                R = (short)Math.Round(rd.NextDouble() * (9 - CC), 0);
                r += R.ToString();
                r += Math.Round(rd.NextDouble() * 9, 0).ToString();
                r += (CC + R).ToString();
            }

            r += CQS(r);
            return r;
        }

        /// <summary>
        /// Subtracts the first character of each triple from the third, so "477" gives 7 - 4 = 3,
        /// and ignores the filler. The loop also walks the trailing checksum triple and appends a
        /// character for it after the field digits.
        /// </summary>
        private string DecodeOEMStr(string OEMStr)
        {
            short R;
            string r;
            int i;

            r = "";
            for (i = 3; i <= OEMStr.Length; i += 3)
            {
                int CC = Convert.ToInt32(OEMStr.Substring(i - 1, 1));
                R = (short)Math.Round(Convert.ToDouble(OEMStr.Substring(i - 3, 1)) * -1);
                r += (CC + R).ToString();
            }
            return r;
        }

        /// <summary>
        /// Returns 1 when OEMStr passes and 0 otherwise. Length and checksum are always checked;
        /// only with CheckEnginepart at 1 are the decoded fields compared with OutPut.CNC, which
        /// must then hold the machine's values. Non-digit characters make the checksum step throw,
        /// and nothing is caught here.
        /// </summary>
        public byte OEMStrVerifiziere(string OEMStr, byte CheckEnginepart, byte DentalCAM)
        {
            byte OEMStrVerifiziere = 1;
            Int32[] P = null;

            // The random digits never change the length, so any arguments give the reference
            // length. Checking it first also keeps the Substring calls below from running on too
            // short a string.
            if (GenNewOEMStr(1, 1, 1, 1, 1).Length != OEMStr.Length)
            {
                OEMStrVerifiziere = 0;
                return OEMStrVerifiziere;
            }

            if (CQS(OEMStr.Substring(0, OEMStr.Length - 3)) != OEMStr.Substring(OEMStr.Length - 3, 3))
            {
                OEMStrVerifiziere = 0;
                return OEMStrVerifiziere;
            }

            string PStr = DecodeOEMStr(OEMStr);

            DisassembleOEMS(PStr, ref P);

            // These checks do not return early; each failure only sets the result to 0.
            if (CheckEnginepart == 1)
            {
                if (P[2] != OutPut.CNC.CNCNr)
                {
                    OEMStrVerifiziere = 0;
                }

                // Example: with CNC.Series 12, a field of 12 or 55 passes and 13 fails.
                if ((P[4] != OutPut.CNC.Series) && (P[4] != 55))
                {
                    OEMStrVerifiziere = 0;
                }

                // Only 53, the value GenNewOEMStr writes when DentalCAM and DC8code are both 1, is
                // accepted here, so a string generated with 43 fails.
                if (DentalCAM == 1)
                {
                    if (P[3] != 53)
                    {
                        OEMStrVerifiziere = 0;
                    }
                }
            }

            return OEMStrVerifiziere;
        }

        public void SetDongleSNr(Int32 SNr)
        {
            DongleSNr = SNr;
        }

        public Int32 GetDongleSNr()
        {
            return DongleSNr;
        }

        public Int16 OEMID()
        {
            return OemId;
        }

        /// <summary>
        /// Passing 0 selects the current OemId. OEMDatabase must have been built by UpdateOEM, or
        /// dereferencing it throws; an unknown id yields an empty string.
        /// </summary>
        public string OEMName(Int16 OEMID = 0)
        {
            if (OEMID == 0)
            {
                OEMID = OemId;
            }

            return (OEMDatabase.OEMName_FirmaOEM(OEMID));
        }

        /// <summary>
        /// Returns the name of the model with code Index among the OEM whose GUID is in OemGuid, or
        /// "x" when none matches.
        /// </summary>
        public string Seriesname(Int16 Index, Int16 OEMID = 0, byte SkipOEM0 = 0)
        {
            if (OEMID == 0)
            {
                OEMID = OemId;
            }

            return OEMDatabase.OEMName_Engine(Index);
        }

        /// <summary>
        /// Returns the MachineModelCode of the first model with exactly this name, searching every
        /// OEM's models, or -1 when none matches.
        /// </summary>
        public Int16 GetSeriesIndex(string seriesName)
        {
            return OEMDatabase.GetMachineIndexByName(seriesName);
        }

        public string CamName(Int16 OEMID = 0)
        {
            return (OEM_DB.OEMName_CAM());
        }
        public byte OEMallows5Ax()
        {
            byte OEMallows5Ax = 1;
            return OEMallows5Ax;
        }

        public byte OEMnew5AxStrategieOn()
        {
            byte OEMnew5AxStrategieOn;
            OEMnew5AxStrategieOn = 1;
            return OEMnew5AxStrategieOn;
        }

        /// <summary>
        /// Index 6 is the only one reported without language support.
        /// </summary>
        public byte OEMhasLanguage(Int16 Index)
        {
            if (Index == 6)  //M3
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Returns 1 only for one fixed serial stored through SetDongleSNr.
        /// </summary>
        public byte Manualdongle()
        {
            if (GetDongleSNr() == 1702663)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Returns 1 when the stored serial is in the fixed list below or GlobalV.MyComputer is 1,
        /// else 0. Each test only sets the flag, so the order of the list does not matter.
        /// </summary>
        public byte BetaDongle()
        {
            byte R = 0;
            if (GetDongleSNr() == 1386277)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1514892)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1515244)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548327)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1439200)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1439161)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548054)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548279)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1386262)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548154)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1515465)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547588)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547591)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547589)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1384994)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1426750)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1438798)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547725)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570318)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570918)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1501472)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570813)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548126)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548228)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570011)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570077)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570340)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548057)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589612)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589621)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548064)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548319)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589613)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570869)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547978)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570640)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589614)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548110)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589649)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1687579)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570553)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689791)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548239)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689553)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689265)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689266)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689263)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689945)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689836)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689663)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589284)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1702747)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689668)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1548294)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689664)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689665)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689666)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589282)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1514876)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1547856)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570493)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589283)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1589285)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689667)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689669)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1386279)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1702661)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1702662)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689376)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689358)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1689734)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1501476)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1501428)
            {
                R = 1;
            }
            if (GetDongleSNr() == 1570825)
            {
                R = 1;
            }
            if (GlobalV.MyComputer == 1)
            {
                R = 1;
            }
            return R;
        }
        /// <summary>
        /// OEM 11 is the only one reported without this; OEMhasDocumentation applies the same rule.
        /// </summary>
        public byte OEMhasMailFunction()
        {
            if (OEMID() == 11)
            {
                return 0;
            }
            return 1;
        }
        public byte OEMhasDocumentation()
        {
            if (OEMID() == 11)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// OEM 29 is the only one for which this and HaveBohrVektorDatei report availability.
        /// </summary>
        public byte MillParaAvailable()
        {
            if (OEMID() == 29)
            {
                return 1;
            }
            return 0;
        }
        public bool HaveBohrVektorDatei()
        {
            if (OEMID() == 29)
            {
                return true;
            }
            return false;
        }
        public string PCNdateiEndung()
        {
            return "constructionInfo";
        }

        /// <summary>
        /// Returns 1 for OEM codes 20 and 26 only.
        /// </summary>
        public byte OEM_HasMultiScal()
        {
            if (OEMID() == 20 || OEMID() == 26)
            {
                return 1;
            }
            return 0;
        }

        public byte OEM_AnzDecScal()
        {

            return 4;
        }
        /// <summary>
        /// Work type 15 is allowed only for OEM 43, and OEM 29 also refuses every type above 3.
        /// Example: OEM 29 gets 1 for type 2 and 0 for type 15; OEM 43 gets 1 for type 15.
        /// </summary>
        public byte OEM_HasWorkTyp(short WorkTyp)
        {
            byte backvalue = 1;

            if (WorkTyp == 15)
            {
                if (OEMID() == 43)
                {
                    backvalue = 1;
                }
                else
                {
                    backvalue = 0;
                }
            }
            if (OEMID() == 29)
            {
                if (WorkTyp > 3)
                {
                    backvalue = 0;
                }
                return backvalue;
            }
            return backvalue;
        }
        /// <summary>
        /// Replaces L with a three-element array of file-dialog filters. Element 0 stays null, so
        /// the entries start at index 1, and the Resize adds one slot so the second entry lands at
        /// the end.
        /// </summary>
        public void SendOEMfilterliste(ref string[] L)
        {
            L = new string[2];
            L[1] = "Standard Tessellation Language (*.stl)";
            Array.Resize(ref L, L.Length + 1);
            L[L.Length - 1] = "3Shape Caldefen (*.cam5zip)";
        }

        /// <summary>
        /// Keeps copies of tools.json and Materials.json while refreshing them, so the old local
        /// files can be restored when the refreshed ones fail to load. The restore checks after the
        /// if/else run in both modes; in the calculation branch no copy is made, so only a copy
        /// left on disk can be restored.
        /// </summary>
        public async Task ReloadOEM(ILicenseService licenseService, RegisteredMachineStore machineStore = null)
        {
            if (GlobalV.AutoCalc == 0)
            { 
                Transfer.WriteJobProgress(0);
                Transfer.KillFile(ApplicationInfo.GetDentalCAMPath() + @"\Log_PMA.txt");
                // File.Delete ignores a missing file, and removing the old copy first matters
                // because File.Copy without overwrite throws when the target exists.
                File.Delete(ApplicationInfo.UserDataPath + @"\Materials_copy.json");
                if (File.Exists(ApplicationInfo.UserDataPath + @"\Materials.json"))
                {
                    File.Copy(ApplicationInfo.UserDataPath + @"\Materials.json", ApplicationInfo.UserDataPath + @"\Materials_copy.json");
                }

                await Material.GetMaterialInfoFromCloud(licenseService);
                File.Delete(ApplicationInfo.UserDataPath + @"\tools_copy.json");
                if (File.Exists(ApplicationInfo.UserDataPath + @"\tools.json"))
                {
                    File.Copy(ApplicationInfo.UserDataPath + @"\tools.json", ApplicationInfo.UserDataPath + @"\tools_copy.json");
                }

                await Tools.GetToolsFromCloud(licenseService);

                await LoadOEM(licenseService, machineStore);
                Mediator.Instance.Send("SettingsUpdateOEMSpecificInfo", null);
            }
            else
            {
                // A calculation run reads the OEM data the main program saved at its cloud load.
                UpdateOEM(DeserializeOemMachineModels(), DeserializeOems(), false);
            }

            // When Tools.GetCNCTools returns false and a backup exists, the backup replaces
            // tools.json and is loaded again; tools.json is deleted first because File.Move throws
            // when the target exists. Otherwise the backup is dropped.
            if (!Tools.GetCNCTools() && File.Exists(ApplicationInfo.UserDataPath + @"\tools_copy.json"))
            {
                File.Delete(ApplicationInfo.UserDataPath + @"\tools.json");
                File.Move(ApplicationInfo.UserDataPath + @"\tools_copy.json", ApplicationInfo.UserDataPath + @"\tools.json");
                Tools.GetCNCTools();
            }
            else
            {
                File.Delete(ApplicationInfo.UserDataPath + @"\tools_copy.json");
            }

            // The same restore-or-drop rule for Materials.json, run after the tools step.
            if (!Material.GetMaterial() && File.Exists(ApplicationInfo.UserDataPath + @"\Materials_copy.json"))
            {
                File.Delete(ApplicationInfo.UserDataPath + @"\Materials.json");
                File.Move(ApplicationInfo.UserDataPath + @"\Materials_copy.json", ApplicationInfo.UserDataPath + @"\Materials.json");
                Material.GetMaterial();
            }
            else
            {
                File.Delete(ApplicationInfo.UserDataPath + @"\Materials_copy.json");
            }
        }

        public OEM()
        {
        }
    }
}
