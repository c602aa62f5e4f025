/*
 * Reads prefab data for an implant construction and re-orients the construction's STL mesh to
 * match. PrefabReadInfos parses the construction XML according to Typ and extracts a blank
 * designation and, for some formats, a position, a rotation or a transform matrix.
 * GetPrefabDBDataSet resolves that designation through GetPrefab against the two static prefab
 * tables and divides the stored values by 1000. PraefabPosKorr reads the STL file and passes each
 * facet through LinTransDFE, TransPreMill (with Rot3D for Typ 2) and optional rotations, then
 * writes the result back over the same file. The resolved sizes, labels and filters end up in
 * fixed slots of the caller's iP array.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels.Module {
    /// <summary>
    /// Everything here is static, so every caller shares the same two lookup tables.
    /// </summary>
    internal static class Praefab {
        // Klasse zum Einlesen von Praefabdateien

        public static Dictionary<string, Material.Prefab> prefabs;
        /// <summary>
        /// Both tables map a CAD id string to its prefab record. GetPrefab reads prefabsSci when
        /// asked for Typ 5 and prefabs otherwise, and this class only reads from them.
        /// </summary>
        public static Dictionary<string, Material.Prefab> prefabsSci;

        /// <summary>
        /// The tables start empty, so a lookup made before any entries are added finds nothing and
        /// returns null instead of failing on a null dictionary.
        /// </summary>
        static Praefab() {
            prefabs = new Dictionary<string, Material.Prefab>();
            prefabsSci = new Dictionary<string, Material.Prefab>();
        }

        /// <summary>
        /// Looks up the prefab named by BN and copies its values into the ref parameters, returning
        /// 1 on a hit and 0 on a miss. Every output is first set to a default so a miss still
        /// leaves defined values, for example DiameterBlank 16 and DiameterDrilling 3.3. Typ 5
        /// switches the lookup to prefabsSci. Mtyp is written only on a hit, and XOffSetMill and
        /// Material keep their defaults of -0.3 and 0 on both paths.
        /// </summary>
        public static byte GetPrefabDBDataSet(ref short Typ, ref short Mtyp, ref string BN, ref float DiameterBlank, ref float DiameterDrilling, ref string BlankLabel
                                             , ref double X0A, ref float Dsr, ref float LR, ref float Ds2, ref float XDs2, ref float XOffSetMill, ref float RA, ref short RotTeiler, ref byte TypAufnahme, ref byte Material
                                             , ref string MatFilter, ref string manufacturer, ref float offset) {

            byte RetCode = 0;
            int Id = 0;

            BlankLabel = "?";

            manufacturer = "?";
            DiameterBlank = 16;
            DiameterDrilling = (float)3.3;
            X0A = 0;
            Dsr = 2;
            LR = (float)0;
            Ds2 = (float)0;
            XDs2 = (float)0;
            XOffSetMill = (float)-0.3;
            RA = (float)0;
            RotTeiler = 0;
            TypAufnahme = 0;
            Material = 0;

            // Each hit writes four lines to this log file in the user data folder.
            string LogFileName = ApplicationInfo.UserDataPath + "\\Log_PMA.txt";

            // find the DB data for the given "BlankDesignation" name (a.k.a. PrefabName or DescriptionID)
            Material.Prefab prefab = GetPrefab(BN, Typ == 5); // find exact CAD_ID
            // On a miss the label is cleared to "" rather than kept as "?", and the method returns
            // before logging, so the log records only hits.
            if (prefab == null) {
                BlankLabel = "";
                return 0;
            }

            // The prefab code is converted to Id only for the log line below. Mtyp is the value
            // that drives the mesh transforms later on.
            Id = Convert.ToInt32(prefab.camPrefabCode);
            Mtyp = Convert.ToInt16(prefab.transformationType);
            BlankLabel = prefab.screenlabel;
            // Stored sizes are divided by 1000, so a blankDiameter of 16000 becomes 16. A missing
            // optional value becomes 0, not the default assigned above.
            DiameterBlank = prefab.blankDiameter == null ? 0f : (float)prefab.blankDiameter.Value / 1000f;
            DiameterDrilling = prefab.screwChannelDiameter == null ? 0f : (float)prefab.screwChannelDiameter.Value / 1000f;
            X0A = Convert.ToDouble(prefab.nestingOffsetToZeropoint / 1000);
            Dsr = (float)prefab.protectionAreaDiameter.Value / 1000f;
            LR = (float)prefab.blankLength.Value / 1000f;
            Ds2 = (float)(prefab.additionalProtectionAreaDiameter == null ? 0 : (float)prefab.additionalProtectionAreaDiameter.Value / 1000f);
            XDs2 = (float)(prefab.additionalProtectionAreaDistance == null ? 0 : (float)prefab.additionalProtectionAreaDistance.Value / 1000f);
            // Converts the angle from degrees to radians: 90 gives π/2 ≈ 1.5708. PraefabPosKorr
            // builds its DMB rotation from this value.
            RA = prefab.rotationAngleExocad == null ? 0 : (float)(prefab.rotationAngleExocad * Math.PI / 180);
            RotTeiler = prefab.rotaryDivider == null ? Convert.ToInt16(0) : prefab.rotaryDivider.Value;
            TypAufnahme = Convert.ToByte(prefab.protectiveAreaType);
            manufacturer = prefab.prefabManufacturer;
            offset = prefab.millingOffsetToFront == null ? 0 : (float)prefab.millingOffsetToFront.Value / 1000f;
            // Joins the filter entries with ";" and trims the trailing separator, so {"A","B"}
            // gives "A;B". An empty list leaves MatFilter null, and the next line turns that into
            // an empty string. Any text already in MatFilter stays in front of the new entries.
            foreach (string m in prefab.materialFilter) {
                MatFilter += m + ";";
            }
            MatFilter = (MatFilter ?? string.Empty).TrimEnd(';');

            RetCode = 1;
            // Each hit logs a timestamp, the prefab code, a line with the return code and BN, and
            // a blank line.
            Main.Protocol(DateTime.Now.ToString("dd.MM.yyyy  HH:mm:ss"), LogFileName);
            Main.Protocol("  ID: " + Id.ToString(), LogFileName);
            Main.Protocol("CadID: " + RetCode.ToString() + "  Expression_XML: " + BN, LogFileName);
            Main.Protocol("", LogFileName);

            return RetCode;
        }

        /// <summary>
        /// Tries an exact key match first. Otherwise it scans all keys and accepts any key
        /// contained in cadID, so "XY-123-long" matches the key "XY-123". When several keys are
        /// contained, the one met last in the dictionary's enumeration wins. The comparison is
        /// case-sensitive, and null is returned when nothing matches.
        /// </summary>
        public static Material.Prefab GetPrefab(string cadID, bool isSci) {
            Material.Prefab result = null;
            Dictionary<string, Material.Prefab> prefabsLocal = isSci ? prefabsSci : prefabs;
            if (prefabsLocal.ContainsKey(cadID)) {
                result = prefabsLocal[cadID];
            } else {
                foreach (var key in prefabsLocal.Keys) {
                    if (cadID.IndexOf(key.ToString()) != -1) {
                        result = prefabsLocal[key];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Compares a database value with a name taken from the XML and returns 1 on a match.
        /// DBNull or an empty string on either side gives 0. The database value is trimmed and
        /// written back through the ref parameter. An exception is traced, and the result reached
        /// so far is returned.
        /// </summary>
        private static byte CheckCAD_ID(ref Object Expression_PraefabDB, string Expression_XML, byte AcceptTeilstring) {
            byte retcode = 0;

            try {
                if (Expression_PraefabDB is DBNull) {
                    return retcode;
                }
                Expression_PraefabDB = Expression_PraefabDB.ToString().Trim();

                //  Erstmal normale Überprüfung
                if ((Expression_PraefabDB.ToString().Length == 0 || Expression_XML.Length == 0))
                    return retcode;
                // An exact match after trimming is enough. When AcceptTeilstring is non-zero, the
                // database text may also appear anywhere inside the XML text, so "ABC" matches
                // "ABC-12".
                if ((string)Expression_PraefabDB == Expression_XML)
                    retcode = 1;

                //  Dann Teilstringsuche
                if (AcceptTeilstring == (byte)0)
                    return retcode;
                // IndexOf returns -1 when the text is absent, so adding 1 gives 0 exactly when
                // there is no match.
                if (Expression_XML.IndexOf(Expression_PraefabDB.ToString()) + 1 != 0)
                    retcode = 1;
            } catch (Exception ex) {
                // Swallowing the exception keeps the caller going with the result reached before
                // the failure.
                ExceptionHandler.TraceException(ex);
            }

            return retcode;
        }

        /// <summary>
        /// Returns 1 when the designation was found and the mesh was transformed, and 0 otherwise.
        /// Parsing uses the shared XML.Instance reader with a running Position: each FindXML call
        /// continues from where the previous one stopped, so the order of the searches below
        /// decides which elements are found. Typ selects the format: 1, 2, 3 and 5 each read a
        /// different tag, and any other value goes straight to filling iP.
        /// </summary>
        public static short PrefabReadInfos(string XMLname, string STLname, string OriginalSTLname, short Typ, ref object[] iP) {
            //Daten auslesen

            string Resultat = null;
            float DiameterBlank = 0;
            double X0A = 0;
            double[,] TM = null;
            float DiameterDrilling = 0;

            short RetCode;

            string BN = null;
            double Id = 0;
            float Dsr = 0;
            float LR = 0;
            float Ds2 = 0;
            float XDs2 = 0;
            float XOffSetMill = 0;
            float RA = 0;
            short Mtyp = 0;
            short RotTeiler = 0;
            byte TypAufnahme = 0;
            byte Material = 0;
            string MatFilter = null;
            string manufacturer = null;
            float offset = 0;

            int Position = 1;
            // Only the file name part is compared with the XML. It is escaped the same way the XML
            // text stores "&", so "a&b.stl" is searched for as "a&amp;b.stl".
            string iF = OriginalSTLname.Substring(OriginalSTLname.LastIndexOf("\\") + 1);
            if (iF.IndexOf("&") != -1) {
                iF = iF.Replace("&", "&amp;");  //zum Vergleich notwendig, falls "&" im DateiName steht!
            }

            // GetPrefabDBDataSet writes the prefab's screen label into imp, which later lands in
            // the Nest_UserMark slot. rz carries the Z rotation handed to PraefabPosKorr.
            string imp = "";
            float rz = 0;

            RetCode = 0;

            try {
                // The parser built from the same file is used only in the Typ 2 branch, to check
                // whether several construction files share one tooth number.
                ConstructionInfoParser scp = null;
                if (XMLname != null || XMLname != string.Empty) {
                    XmlDocument readerXML = new XmlDocument();
                    readerXML.Load(XMLname);

                    scp = new ConstructionInfoParser(readerXML);
                }
                // Only a result of 1 from ReadXML enters the format-specific parsing. Otherwise
                // RetCode stays 0 and iP receives the initial zero and null locals.
                if (XML.Instance.ReadXML(XMLname) == 1) { // XML-Datei lesen
                    if (Typ == 1) {
                        // LabStar
                        Position = 0;

                        //Implantatumfang
                        if (XML.Instance.FindXML("ID value=", ref Position, ref Resultat, "\"", "\"") == 0) {
                            return RetCode;
                        }
                        // The first ID value, with trailing blanks removed, is the designation.
                        // The coordinate searches below continue after it.
                        Resultat = Resultat.TrimEnd();
                        BN = Resultat;
                        // Coordinates are negated as they are read. x goes to PX, y to PXX and z
                        // to PY, and PraefabPosKorr receives them as VX, VXX and VY.
                        double PX = 0, PXX = 0, PY = 0;
                        if (XML.Instance.FindXML("x=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            PX = Convert.ToDouble(Main.CheckKomma(Resultat)) * -1;
                        }
                        if (XML.Instance.FindXML("y=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            PXX = Convert.ToDouble(Main.CheckKomma(Resultat)) * -1;
                        }
                        if (XML.Instance.FindXML("z=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            PY = Convert.ToDouble(Main.CheckKomma(Resultat)) * -1;
                        }
                        // All three rotation searches write rz, so the last one found wins. A Z
                        // rotation of 15 ends up as -15.
                        if (XML.Instance.FindXML("Rotation x=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            rz = Convert.ToSingle(Main.CheckKomma(Resultat));
                        }
                        if (XML.Instance.FindXML("Rotation y=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            rz = Convert.ToSingle(Main.CheckKomma(Resultat));
                        }
                        if (XML.Instance.FindXML("Rotation z=", ref Position, ref Resultat, "\"", "\"") != 0) {
                            rz = Convert.ToSingle(Main.CheckKomma(Resultat)) * -1;
                        }

                        if (GetPrefabDBDataSet(ref Typ, ref Mtyp, ref BN, ref DiameterBlank, ref DiameterDrilling, ref imp, ref X0A, ref Dsr, ref LR, ref Ds2, ref XDs2, ref XOffSetMill, ref RA, ref RotTeiler, ref TypAufnahme, ref Material, ref MatFilter, ref manufacturer, ref offset) == 1) {
                            PraefabPosKorr(Typ, STLname, X0A, PX, PXX, PY, ref TM, ref Mtyp, LR, RA, rz);
                            RetCode = 1;
                        }
                    } else if (Typ == 2) {
                        //  inLab
                        if (ExternUI.Instance.ExternUI_Type() == 0) {
                            // Pos2 is a separate cursor starting at 0, so this existence check
                            // does not move Position. If there is no ImplantLibraryEntryDescriptor
                            // at all, the file goes to IVOS.IVOS_ReadInfos and its result is
                            // returned unchanged, without iP being filled here.
                            int Pos2 = 0;
                            if (XML.Instance.FindXML("ImplantLibraryEntryDescriptor", ref Pos2, ref Resultat, ">", "<") == 0) {
                                RetCode = (short)IVOS.IVOS_ReadInfos(XMLname, STLname, OriginalSTLname, Typ, iP);
                                return RetCode;
                            }


                            // Narrows where the matrix search starts. The chain looks for the
                            // Filename entry of this STL, then ToothNumbers, then an int read into
                            // Id, then a Number element equal to Id, and finally ScrewCenter, each
                            // search continuing from the last hit. As soon as one of the first
                            // three is missing, Position returns to 1 and the matrix is searched
                            // from the top. The Number search itself always starts at 1.
                            if (XML.Instance.FindXML("<Filename>" + iF, ref Position, ref Resultat, ">", "<") == 0) {
                                Position = 1;
                            } else if (XML.Instance.FindXML("ToothNumbers", ref Position, ref Resultat, ">", "<") == 0) {
                                Position = 1;
                            } else if (XML.Instance.FindNumberXML("int", ref Position, ref Id, 0) == 0) {
                                Position = 1;
                            } else {
                                Position = 1;
                                if (XML.Instance.FindXML("<Number>" + Id.ToString() + "</Number>", ref Position, ref Resultat, "", "") == 0) {
                                    Position = 1;
                                } else {
                                    if (XML.Instance.FindXML("ScrewCenter", ref Position, ref Resultat, ">", "<") == 0) {
                                        Position = 1;
                                    }
                                }
                            }

                            // If there is no MatrixImplantGeometry element after Position, the
                            // method returns 0.
                            if (XML.Instance.FindXML("MatrixImplantGeometry", ref Position, ref Resultat, ">", "<") == 0) {
                                return RetCode;
                            }
                            // TM is indexed from 1, and index 0 of each dimension stays unused.
                            // Element _rc is stored at TM[c+1, r+1], and _30.._32 go to
                            // TM[4,1..3]. Every FindNumberXML continues from Position, so the
                            // twelve elements must appear in this order.
                            TM = new double[5, 4];
                            XML.Instance.FindNumberXML("_00", ref Position, ref TM[1, 1], 0);
                            XML.Instance.FindNumberXML("_01", ref Position, ref TM[2, 1], 0);
                            XML.Instance.FindNumberXML("_02", ref Position, ref TM[3, 1], 0);
                            XML.Instance.FindNumberXML("_10", ref Position, ref TM[1, 2], 0);
                            XML.Instance.FindNumberXML("_11", ref Position, ref TM[2, 2], 0);
                            XML.Instance.FindNumberXML("_12", ref Position, ref TM[3, 2], 0);
                            XML.Instance.FindNumberXML("_20", ref Position, ref TM[1, 3], 0);
                            XML.Instance.FindNumberXML("_21", ref Position, ref TM[2, 3], 0);
                            XML.Instance.FindNumberXML("_22", ref Position, ref TM[3, 3], 0);
                            XML.Instance.FindNumberXML("_30", ref Position, ref TM[4, 1], 0);
                            XML.Instance.FindNumberXML("_31", ref Position, ref TM[4, 2], 0);
                            XML.Instance.FindNumberXML("_32", ref Position, ref TM[4, 3], 0);

                            // In a multi-file construction where another file shares this STL's
                            // tooth number, the matrix counts only if its target output
                            // construction file is this STL's file name. Otherwise 0 is returned
                            // and nothing is transformed.
                            if (scp.IsSingleFile == false) {
                                if (scp.ShareSameToothNumber(iF)) {
                                    string val = null;
                                    if (XML.Instance.FindXML("MatrixImplantGeometryTargetOutputConstructionFile", ref Position, ref val, ">", "<") == 0) {
                                        return RetCode;
                                    }
                                    else if (OriginalSTLname.Substring(OriginalSTLname.LastIndexOf('\\') + 1) != val) {
                                        return RetCode;
                                    }
                                }
                            }

                            // The designation is searched after the matrix, so it is the
                            // descriptor that follows the entry just read.
                            if (XML.Instance.FindXML("ImplantLibraryEntryDescriptor", ref Position, ref Resultat, ">", "<") == 0) {
                                return RetCode;
                            }
                            Resultat = Resultat.TrimEnd();
                            BN = Resultat;
                        } else {
                            // For external UI types other than 0, no XML is parsed: BN comes from
                            // ExternUI and TM stays null.
                            BN = ExternUI.Instance.ExternUI_Implant();
                        }

                        if (GetPrefabDBDataSet(ref Typ, ref Mtyp, ref BN, ref DiameterBlank, ref DiameterDrilling, ref imp, ref X0A, ref Dsr, ref LR, ref Ds2, ref XDs2, ref XOffSetMill, ref RA, ref RotTeiler, ref TypAufnahme, ref Material, ref MatFilter, ref manufacturer, ref offset) == 1) {
                            RetCode = 1;
                            // With external UI type 2, the Z rotation is reset to 0. This format
                            // passes no translation offsets.
                            if (ExternUI.Instance.ExternUI_Type() == 2) {
                                rz = 0;
                            }
                            PraefabPosKorr(Typ, STLname, X0A, 0, 0, 0, ref TM, ref Mtyp, LR, RA, rz);
                        }



                    } else if (Typ == 3) {
                        //inEOS
                        Position = 0;

                        // For Typ 3 the designation comes from ImplantKit.
                        if (XML.Instance.FindXML("ImplantKit", ref Position, ref Resultat, ">", "<") == 0) {
                            return RetCode;
                        }
                        Resultat = Resultat.TrimEnd();
                        BN = Resultat;
                        TM = new double[5, 4];
                        // Position is reset to 0, so the axis elements are searched from the start
                        // of the file, wherever ImplantKit was found.
                        Position = 0;

                        // FindXML returns the text between "=" and "/", and the three ExtractVal
                        // calls fill one TM column from it. XAxis fills TM[1..3,1], YAxis
                        // TM[1..3,2], ZAxis TM[1..3,3] and Position TM[4,1..3]. OK is reset to 1
                        // before each group.
                        if (XML.Instance.FindXML("XAxis", ref Position, ref Resultat, "=", "/") == 0) {
                            return RetCode;
                        }
                        short OK = 1;
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[1, 1], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[2, 1], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[3, 1], "\"", "\"");

                        if (XML.Instance.FindXML("YAxis", ref Position, ref Resultat, "=", "/") == 0) {
                            return RetCode;
                        }
                        OK = 1;
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[1, 2], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[2, 2], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[3, 2], "\"", "\"");

                        if (XML.Instance.FindXML("ZAxis", ref Position, ref Resultat, "=", "/") == 0) {
                            return RetCode;
                        }
                        OK = 1;
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[1, 3], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[2, 3], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[3, 3], "\"", "\"");

                        if (XML.Instance.FindXML("Position", ref Position, ref Resultat, "=", "/") == 0) {
                            return RetCode;
                        }
                        OK = 1;
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[4, 1], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[4, 2], "\"", "\"");
                        XML.Instance.ExtractVal(Resultat, ref OK, ref TM[4, 3], "\"", "\"");

                        if (GetPrefabDBDataSet(ref Typ, ref Mtyp, ref BN, ref DiameterBlank, ref DiameterDrilling, ref imp, ref X0A, ref Dsr, ref LR, ref Ds2, ref XDs2, ref XOffSetMill, ref RA, ref RotTeiler, ref TypAufnahme, ref Material, ref MatFilter, ref manufacturer, ref offset) == 1) {
                            RetCode = 1;
                            PraefabPosKorr(Typ, STLname, X0A, 0, 0, 0, ref TM, ref Mtyp, LR, RA, rz);
                        }
                    } else if (Typ == 5) {
                        // IVOSPrae
                        Position = 0;
                        //  Blankkind
                        if (XML.Instance.FindXML("<Preform name=", ref Position, ref Resultat, "\"", "\"") == 0) {
                            // If there is no Preform name, the method returns 0.
                            // GetPrefabDBDataSet called with Typ 5 then searches prefabsSci.
                            return RetCode;
                        }
                        Resultat = Resultat.TrimEnd();
                        BN = Resultat;
                        if (GetPrefabDBDataSet(ref Typ, ref Mtyp, ref BN, ref DiameterBlank, ref DiameterDrilling, ref imp, ref X0A, ref Dsr, ref LR, ref Ds2, ref XDs2, ref XOffSetMill, ref RA, ref RotTeiler, ref TypAufnahme, ref Material, ref MatFilter, ref manufacturer, ref offset) == 1) {
                            RetCode = 1;
                            // imp is overwritten with the designation itself instead of the screen
                            // label, and X0A is not applied because VX is passed as 0.
                            imp = BN;
                            PraefabPosKorr(Typ, STLname, 0, 0, 0, 0, ref TM, ref Mtyp, LR, RA, rz);
                        }
                    }
                }

                // These writes run on every path that reaches this point, hit or miss. After a
                // failed lookup, iP receives the defaults GetPrefabDBDataSet assigned (16, 3.3, 2,
                // -0.3 and so on) with an empty label. If no lookup ran, iP receives the zero and
                // null locals.
                iP[(int)ParameterAddresses.WorkConstants.Imp_BlankSize] = DiameterBlank;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutDDrill] = DiameterDrilling;
                iP[(int)ParameterAddresses.WorkConstants.Imp_BlankDesignation] = BN;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutDShelter] = Dsr;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutLBlank] = LR;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutDs2] = Ds2;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutXDs2] = XDs2;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutXoffSetMill] = XOffSetMill;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutRotTeiler] = RotTeiler;
                iP[(int)ParameterAddresses.WorkConstants.Imp_AbutMtyp] = Mtyp;
                iP[(int)ParameterAddresses.WorkConstants.Imp_PrefabManufacturer] = manufacturer;
                iP[(int)ParameterAddresses.WorkConstants.Nest_UserMark] = imp;
                iP[(int)ParameterAddresses.WorkConstants.Nest_UserMarkVX] = 0;
                iP[(int)ParameterAddresses.WorkConstants.Imp_MatIDfilterPrefab] = MatFilter;
                iP[(int)ParameterAddresses.WorkConstants.Imp_OffsetPrefab] = offset;

                // Nest_UserMarkVY is 7 for transformation type 5 and 9 for every other value,
                // including Mtyp 0 when no lookup ran.
                if (Mtyp == 5) {
                    iP[(int)ParameterAddresses.WorkConstants.Nest_UserMarkVY] = 7;
                } else {
                    iP[(int)ParameterAddresses.WorkConstants.Nest_UserMarkVY] = 9;
                }
            } catch (Exception ex) {
                RetCode = 0;
                ExceptionHandler.TraceException(ex);
            }

            return RetCode;
        }

        /// <summary>
        /// Transforms the STL file FN in place. VX goes to Calc.TransDfE for each facet. VXX, VY
        /// and VZ are added to the vertices first, but only for Mtyp 2. RotZ builds DMA, which is
        /// used for Typ 1 with Mtyp 2, and RA builds DMB, which is used for Typ 2. TM is read only
        /// in TransPreMill's Typ 2 branch.
        /// </summary>
        public static void PraefabPosKorr(short Typ, string FN, double VX, double VXX, double VY, double VZ, ref double[,] TM, ref short Mtyp, float LR, float RA, float RotZ) {
            tdFe DfE = default(tdFe);
            float[,] DMA = null;
            float[,] DMB = null;
            List<tdFe> tmpFVerticesDfE = new List<tdFe>();

            tdFe[] DfEalt = null;
            MeldeRix.ColoredMeshf coloredMeshf;
            MW_DataGen.ReadSTL(FN, out DfEalt, out coloredMeshf);

            // DMA comes from GetTransMatrix with only the Z rotation set.
            World3D.Instance.GetTransMatrix(0, 0, 0, 0, 0, RotZ, ref DMA, 0);

            // DMB is indexed from 1 like TM: [1,1]=cos, [2,1]=-sin, [1,2]=sin, [2,2]=cos. With RA
            // = π/2 this gives [2,1] = -1 and [1,2] = 1, while row and column 0 stay 0.
            DMB = new float[3, 3];
            DMB[1, 1] = (float)Math.Cos(RA);
            DMB[2, 1] = (float)(Math.Sin(RA) * -1);
            DMB[1, 2] = (float)Math.Sin(RA);
            DMB[2, 2] = (float)Math.Cos(RA);

            // For Mtyp 5 the X shift grows by 17.26 minus the blank length. With LR 12 and X0A 1,
            // VX becomes 6.26.
            if (Mtyp == 5) {
                VX += 17.26 - LR;
            }

            // Only Mtyp 2 keeps the lateral offsets, so the Typ 1 coordinates read from the XML
            // move the mesh only for that type.
            if (Mtyp != 2) {
                VXX = 0;
                VY = 0;
                VZ = 0;
            }

            // The loop starts at index 1, so only elements 1 and up reach the written list.
            // LinTransDFE changes DfEalt[i] itself before any branch runs.
            for (int i = 1; i < DfEalt.Length; i++) {
                LinTransDFE(ref DfEalt[i], VXX, VY, VZ);
                // With external UI type 2, the shifted facet is written out without any rotation,
                // TransPreMill step or VX shift.
                if (ExternUI.Instance.ExternUI_Type() == 2) {
                    DfE = DfEalt[i];
                } else {
                    if (Typ == 1 && Mtyp == 2) {
                        World3D.Instance.TransDfe3D(ref DfEalt[i], ref DMA);
                    }

                    // TransPreMill returns its result in DfE, and the following steps and the
                    // output use that value. Some of its branches also change DfEalt[i].
                    TransPreMill(ref DfEalt[i], Typ, ref TM, ref DfE, Mtyp);

                    // DMB is applied only for Typ 2, and only when RA is non-zero.
                    if (RA != 0 && Typ == 2) {
                        Calc.RotateDfE(ref DfE, ref DMB);
                    }
                    Calc.TransDfE(ref DfE, VX, 0d);
                }
                tmpFVerticesDfE.Add(DfE);
            }

            // Writes the collected facets back to FN, replacing the input mesh.
            MW_DataGen.WriteSTL(FN, tdFeUtils.ToMesh(tmpFVerticesDfE, false));
        }

        /// <summary>
        /// Shifts all three vertices of one facet by the same offsets. Normals are left alone
        /// because a pure translation does not change a facet's orientation.
        /// </summary>
        private static void LinTransDFE(ref tdFe DfE, double VX, double VY, double VZ = 0d) {
            DfE.Point1X += (float)VX;
            DfE.Point2X += (float)VX;
            DfE.Point3X += (float)VX;

            DfE.Point1Y += (float)VY;
            DfE.Point2Y += (float)VY;
            DfE.Point3Y += (float)VY;

            DfE.Point1Z += (float)VZ;
            DfE.Point2Z += (float)VZ;
            DfE.Point3Z += (float)VZ;
        }

        /// <summary>
        /// Rotates one facet in two steps per point. The X/Z pair goes through DMB into DFErot,
        /// then the point's Y and the Z just produced go through DMA. The order matters because the
        /// second call reads DFErot's Z, not DfE's. Normals are treated the same way.
        /// </summary>
        private static void TransPrefab(ref float[,] DMA, ref float[,] DMB, ref tdFe DfE, ref tdFe DFErot) {
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point1X, DfE.Point1Z, ref DFErot.Point1X, ref DFErot.Point1Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point1Y, DFErot.Point1Z, ref DFErot.Point1Y, ref DFErot.Point1Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point2X, DfE.Point2Z, ref DFErot.Point2X, ref DFErot.Point2Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point2Y, DFErot.Point2Z, ref DFErot.Point2Y, ref DFErot.Point2Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.Point3X, DfE.Point3Z, ref DFErot.Point3X, ref DFErot.Point3Z);
            Ax4.RotationAsSingleValue(ref DMA, DfE.Point3Y, DFErot.Point3Z, ref DFErot.Point3Y, ref DFErot.Point3Z);
            Ax4.RotationAsSingleValue(ref DMB, DfE.NormalX, DfE.NormalZ, ref DFErot.NormalX, ref DFErot.NormalZ);
            Ax4.RotationAsSingleValue(ref DMA, DfE.NormalY, DFErot.NormalZ, ref DFErot.NormalY, ref DFErot.NormalZ);
        }
        
        /// <summary>
        /// Maps one facet onto the target axes chosen by Typ and Mtyp and returns the result in
        /// DfEr. Each block first copies the facet into the other variable and then writes
        /// coordinates read from that copy. A Typ not listed returns an unchanged copy.
        /// </summary>
        private static void TransPreMill(ref tdFe DfE, short Typ, ref double[,] TM, ref tdFe DfEr, short Mtyp) {
            DfEr = DfE;

            if (Typ == 1) {
                // For Typ 1 with Mtyp 5, 11, 14, 17 or 18, this is a quarter turn in the X/Y plane
                // with X' = -Y and Y' = X: (1, 2, 3) becomes (-2, 1, 3). DfE itself is changed,
                // and DfEr is then reset to it.
                if (Mtyp == 5 || Mtyp == 11 || Mtyp == 14 || Mtyp == 17 || Mtyp == 18) {
                    DfEr = DfE;
                    DfE.Point1X = DfEr.Point1Y * -1;
                    DfE.Point2X = DfEr.Point2Y * -1;
                    DfE.Point3X = DfEr.Point3Y * -1;
                    DfE.Point1Y = DfEr.Point1X * 1;
                    DfE.Point2Y = DfEr.Point2X * 1;
                    DfE.Point3Y = DfEr.Point3X * 1;

                    DfE.NormalX = DfEr.NormalY * -1;
                    DfE.NormalY = DfEr.NormalX * 1;
                    DfEr = DfE;
                } else if (Mtyp == 16) {
                    DfEr = DfE;
                    DfE.Point1X = DfEr.Point1X * -1;
                    DfE.Point2X = DfEr.Point2X * -1;
                    DfE.Point3X = DfEr.Point3X * -1;
                    DfE.Point1Y = DfEr.Point1Y * -1;
                    DfE.Point2Y = DfEr.Point2Y * -1;
                    DfE.Point3Y = DfEr.Point3Y * -1;

                    DfE.NormalX = DfEr.NormalX * -1;
                    DfE.NormalY = DfEr.NormalY * -1;
                    DfEr = DfE;
                } else if (Mtyp == 9) {
                    DfEr = DfE;
                    DfE.Point1X = DfEr.Point1Y;
                    DfE.Point2X = DfEr.Point2Y;
                    DfE.Point3X = DfEr.Point3Y;
                    DfE.Point1Y = DfEr.Point1X * -1;
                    DfE.Point2Y = DfEr.Point2X * -1;
                    DfE.Point3Y = DfEr.Point3X * -1;

                    DfE.NormalX = DfEr.NormalY * -1;
                    DfE.NormalY = DfEr.NormalX * -1;
                    DfEr = DfE;
                }

                // Every Typ 1 facet then has X and Z swapped: (-2, 1, 3) becomes (3, 1, -2). Y in
                // DfEr keeps the value from the copy.
                DfEr.Point1X = DfE.Point1Z;
                DfEr.Point1Z = DfE.Point1X;
                DfEr.Point2X = DfE.Point2Z;
                DfEr.Point2Z = DfE.Point2X;
                DfEr.Point3X = DfE.Point3Z;
                DfEr.Point3Z = DfE.Point3X;

                DfEr.NormalX = DfE.NormalZ;
                DfEr.NormalZ = DfE.NormalX;

                // Mtyp 2 follows with Y' = Z and Z' = -Y: (3, 1, -2) becomes (3, -2, -1).
                if (Mtyp == 2) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Z * 1;
                    DfEr.Point2Y = DfE.Point2Z * 1;
                    DfEr.Point3Y = DfE.Point3Z * 1;
                    DfEr.Point1Z = DfE.Point1Y * -1;
                    DfEr.Point2Z = DfE.Point2Y * -1;
                    DfEr.Point3Z = DfE.Point3Y * -1;

                    DfEr.NormalY = DfE.NormalZ * 1;
                    DfEr.NormalZ = DfE.NormalY * -1;
                }

                // Mtyp 15 turns the other way, with Y' = -Z and Z' = Y: (3, 1, -2) becomes (3, 2,
                // 1).
                if (Mtyp == 15) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Z * -1;
                    DfEr.Point2Y = DfE.Point2Z * -1;
                    DfEr.Point3Y = DfE.Point3Z * -1;
                    DfEr.Point1Z = DfE.Point1Y * 1;
                    DfEr.Point2Z = DfE.Point2Y * 1;
                    DfEr.Point3Z = DfE.Point3Y * 1;

                    DfEr.NormalY = DfE.NormalZ * -1;
                    DfEr.NormalZ = DfE.NormalY * 1;
                }

                // Mtyp 20 negates the Y and Z vertex coordinates.
                if (Mtyp == 20) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Y * -1;
                    DfEr.Point2Y = DfE.Point2Y * -1;
                    DfEr.Point3Y = DfE.Point3Y * -1;
                    DfEr.Point1Z = DfE.Point1Z * -1;
                    DfEr.Point2Z = DfE.Point2Z * -1;
                    DfEr.Point3Z = DfE.Point3Z * -1;

                    DfEr.NormalY = DfE.NormalZ * -1;
                    DfEr.NormalZ = DfE.NormalY * -1;
                }
            } else if (Typ == 2) {
                // Typ 2 first applies the matrix from the XML. Vertices have the translation
                // removed before rotation, while the normal passes SkipTrans 1 so only the
                // rotation acts on a direction vector.
                Rot3D(ref TM, ref DfE.Point1X, ref DfE.Point1Y, ref DfE.Point1Z);
                Rot3D(ref TM, ref DfE.Point2X, ref DfE.Point2Y, ref DfE.Point2Z);
                Rot3D(ref TM, ref DfE.Point3X, ref DfE.Point3Y, ref DfE.Point3Z);
                Rot3D(ref TM, ref DfE.NormalX, ref DfE.NormalY, ref DfE.NormalZ, 1);
                // Applies X' = -Y and Y' = X, since the paired signs cancel to +1: (1, 2, 3)
                // becomes (-2, 1, 3). "|" and "||" give the same result on these bool tests.
                if (Mtyp == 5 | Mtyp == 9 || Mtyp == 14 || Mtyp == 18) {
                    DfEr = DfE;
                    DfE.Point1X = DfEr.Point1Y * 1 * -1;
                    DfE.Point2X = DfEr.Point2Y * 1 * -1;
                    DfE.Point3X = DfEr.Point3Y * 1 * -1;
                    DfE.Point1Y = DfEr.Point1X * -1 * -1;
                    DfE.Point2Y = DfEr.Point2X * -1 * -1;
                    DfE.Point3Y = DfEr.Point3X * -1 * -1;

                    DfE.NormalX = DfEr.NormalY * -1;
                    DfE.NormalY = DfEr.NormalX * -1 * -1;
                }

                // Mtyp 16 swaps X and Z and negates both, so (1, 2, 3) becomes (-3, 2, -1). Every
                // other type swaps them plainly, giving (3, 2, 1).
                DfEr = DfE;
                if (Mtyp == 16) {
                    DfEr.Point1X = DfE.Point1Z * -1;
                    DfEr.Point1Z = DfE.Point1X * -1;
                    DfEr.Point2X = DfE.Point2Z * -1;
                    DfEr.Point2Z = DfE.Point2X * -1;
                    DfEr.Point3X = DfE.Point3Z * -1;
                    DfEr.Point3Z = DfE.Point3X * -1;

                    DfEr.NormalX = DfE.NormalZ;
                    DfEr.NormalZ = DfE.NormalX;
                } else {
                    DfEr.Point1X = DfE.Point1Z;
                    DfEr.Point1Z = DfE.Point1X;
                    DfEr.Point2X = DfE.Point2Z;
                    DfEr.Point2Z = DfE.Point2X;
                    DfEr.Point3X = DfE.Point3Z;
                    DfEr.Point3Z = DfE.Point3X;

                    DfEr.NormalX = DfE.NormalZ;
                    DfEr.NormalZ = DfE.NormalX;
                }

                // These are the same Y/Z steps as in Typ 1, except that here Mtyp 12 shares the Y'
                // = -Z step with 15.
                if (Mtyp == 2) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Z * 1;
                    DfEr.Point2Y = DfE.Point2Z * 1;
                    DfEr.Point3Y = DfE.Point3Z * 1;
                    DfEr.Point1Z = DfE.Point1Y * -1;
                    DfEr.Point2Z = DfE.Point2Y * -1;
                    DfEr.Point3Z = DfE.Point3Y * -1;

                    DfEr.NormalY = DfE.NormalZ * 1;
                    DfEr.NormalZ = DfE.NormalY * -1;
                }

                if (Mtyp == 12 || Mtyp == 15) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Z * -1;
                    DfEr.Point2Y = DfE.Point2Z * -1;
                    DfEr.Point3Y = DfE.Point3Z * -1;
                    DfEr.Point1Z = DfE.Point1Y * 1;
                    DfEr.Point2Z = DfE.Point2Y * 1;
                    DfEr.Point3Z = DfE.Point3Y * 1;

                    DfEr.NormalY = DfE.NormalZ * -1;
                    DfEr.NormalZ = DfE.NormalY * 1;
                }

                if (Mtyp == 20) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Y * -1;
                    DfEr.Point2Y = DfE.Point2Y * -1;
                    DfEr.Point3Y = DfE.Point3Y * -1;
                    DfEr.Point1Z = DfE.Point1Z * -1;
                    DfEr.Point2Z = DfE.Point2Z * -1;
                    DfEr.Point3Z = DfE.Point3Z * -1;

                    DfEr.NormalY = DfE.NormalZ * -1;
                    DfEr.NormalZ = DfE.NormalY * -1;
                }
            } else if (Typ == 3) {
                // In Typ 3 only Mtyp 5 gets the quarter turn. The rotated values go to DfE while
                // DfEr still holds the copy from the method start.
                if (Mtyp == 5) {
                    DfEr = DfE;
                    DfE.Point1X = DfEr.Point1Y * 1 * -1;
                    DfE.Point2X = DfEr.Point2Y * 1 * -1;
                    DfE.Point3X = DfEr.Point3Y * 1 * -1;
                    DfE.Point1Y = DfEr.Point1X * -1 * -1;
                    DfE.Point2Y = DfEr.Point2X * -1 * -1;
                    DfE.Point3Y = DfEr.Point3X * -1 * -1;

                    DfE.NormalX = DfEr.NormalY * -1;
                    DfE.NormalY = DfEr.NormalX * -1 * -1;
                }

                // DfEr then takes X and Z swapped from DfE. Its Y is not reassigned here, so it
                // keeps the value copied earlier.
                DfEr.Point1X = DfE.Point1Z;
                DfEr.Point1Z = DfE.Point1X;
                DfEr.Point2X = DfE.Point2Z;
                DfEr.Point2Z = DfE.Point2X;
                DfEr.Point3X = DfE.Point3Z;
                DfEr.Point3Z = DfE.Point3X;

                DfEr.NormalX = DfE.NormalZ;
                DfEr.NormalZ = DfE.NormalX;

                // Mtyp 9 then sets Y' = -Z and Z' = Y.
                if (Mtyp == 9) {
                    DfE = DfEr;
                    DfEr.Point1Y = DfE.Point1Z * -1;
                    DfEr.Point2Y = DfE.Point2Z * -1;
                    DfEr.Point3Y = DfE.Point3Z * -1;
                    DfEr.Point1Z = DfE.Point1Y * 1;
                    DfEr.Point2Z = DfE.Point2Y * 1;
                    DfEr.Point3Z = DfE.Point3Y * 1;

                    DfEr.NormalY = DfE.NormalZ * -1;
                    DfEr.NormalZ = DfE.NormalY * 1;
                }
            } else if (Typ == 5) {
                // Typ 5 always applies the quarter turn and then the X/Z swap, whatever Mtyp is:
                // (1, 2, 3) becomes (-2, 1, 3) and then (3, 1, -2).
                DfEr = DfE;
                DfE.Point1X = DfEr.Point1Y * 1 * -1;
                DfE.Point2X = DfEr.Point2Y * 1 * -1;
                DfE.Point3X = DfEr.Point3Y * 1 * -1;
                DfE.Point1Y = DfEr.Point1X * -1 * -1;
                DfE.Point2Y = DfEr.Point2X * -1 * -1;
                DfE.Point3Y = DfEr.Point3X * -1 * -1;

                DfE.NormalX = DfEr.NormalY * -1;
                DfE.NormalY = DfEr.NormalX * -1 * -1;

                DfEr = DfE;
                DfEr.Point1X = DfE.Point1Z;
                DfEr.Point1Z = DfE.Point1X;
                DfEr.Point2X = DfE.Point2Z;
                DfEr.Point2Z = DfE.Point2X;
                DfEr.Point3X = DfE.Point3Z;
                DfEr.Point3Z = DfE.Point3X;

                DfEr.NormalX = DfE.NormalZ;
                DfEr.NormalZ = DfE.NormalX;
            }
        }
               
        /// <summary>
        /// Transforms one vector in place using TM as filled in PrefabReadInfos. Unless SkipTrans
        /// is non-zero, TM[4,1..3] is subtracted first. Then output j is the dot product of the
        /// input with TM[1..3, j], which works out to x' = x·_00 + y·_01 + z·_02. With an identity
        /// 3×3 part and TM[4,1] = 10, (12, 1, 1) becomes (2, 1, 1).
        /// </summary>
        private static void Rot3D(ref double[,] TM, ref float x, ref float Y, ref float Z, byte SkipTrans = 0) {
            if (SkipTrans == 0) {
                x -= (float)TM[4, 1];
                Y -= (float)TM[4, 2];
                Z -= (float)TM[4, 3];
            }
            // All three results are computed from the old x, Y and Z before any of them is
            // overwritten. Assigning x first would corrupt Yr and Zr.
            float xr = (float)(x * TM[1, 1] + Y * TM[2, 1] + Z * TM[3, 1]);
            float Yr = (float)(x * TM[1, 2] + Y * TM[2, 2] + Z * TM[3, 2]);
            float Zr = (float)(x * TM[1, 3] + Y * TM[2, 3] + Z * TM[3, 3]);
            x = xr;
            Y = Yr;
            Z = Zr;
        }

    }
}
