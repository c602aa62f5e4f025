/*
 * Looks for a CAD side file next to an imported STL, records in iP which kind was found and its
 * path, and copies it to STLimp\CAD.xml. Checks run in a fixed order and stop at the first hit: an
 * ImplantDirectionPosition XML under two name patterns (type 1), a .constructionInfo that names
 * the STL (type 2), _descriptor.xml (3), curves.mwd (4) and .sci (5). CadName turns these type
 * codes into CAD system names.
 */
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DentalCAM.ViewModels.Module
{
    public static class CADxml
    {
        public static void CheckCADxml(string STLfile, ref object[] iP)
        {
            // Type 0 means no side file was found. It is set before the try, so it still holds if
            // an exception comes early.
            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 0;
            try
            {
                string FN = null;
                string FNnur;
                bool found = false;
                // The STL's name without its folder, searched for in .constructionInfo files.
                FNnur = STLfile.Substring(STLfile.LastIndexOf("\\") + 1);
                short iPtr;
                iPtr = (short)(STLfile.LastIndexOf('_') + 1);
                // Example: C:\case\Model_12.stl gives "_12.", then
                // C:\case\ImplantDirectionPosition_12.xml.
                if (iPtr > 0)
                {
                    FN = STLfile.Substring(iPtr - 1);
                    FN = FN.Substring(0, FN.Length - 3);
                    FN = "ImplantDirectionPosition" + FN + "xml";
                    iPtr = (short)(STLfile.LastIndexOf("\\") + 1);
                    FN = STLfile.Substring(0, iPtr) + FN;
                    if (File.Exists(FN))
                    {
                        iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FN;
                        iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 1;
                        found = true;
                    }
                }

                if (!found)
                {
                    // Second pattern, with the prefix up to the underscore kept. Example:
                    // C:\case\Model_ImplantDirectionPosition_12.xml.
                    iPtr = (short)(STLfile.LastIndexOf('_') + 1);
                    if (iPtr > 0)
                    {
                        string FNs = STLfile.Substring(0, iPtr);
                        FN = STLfile.Substring(iPtr - 1);
                        FN = FN.Substring(0, FN.Length - 3);
                        FN = FNs + "ImplantDirectionPosition" + FN + "xml";
                        if (File.Exists(FN))
                        {
                            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FN;
                            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 1;
                            found = true;
                        }
                    }
                }

                if (!found)
                {
                    string FOLD;
                    FOLD = STLfile.Substring(0, STLfile.LastIndexOf("\\"));
                    // Only file names are kept, and FOLD is joined back on below.
                    List<string> fileEntries = Directory.GetFiles(FOLD, "*.constructionInfo").Select(path => path.Substring(path.LastIndexOf('\\') + 1)).ToList();
                    if (fileEntries.Count > 0)
                    {
                        for (int i = 0; i < fileEntries.Count; i++)
                        {
                            // The file slot is written for each candidate before it is checked, so
                            // a type of 2 is what marks a match.
                            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FOLD + "\\" + fileEntries[i];
                            FN = FOLD + "\\" + fileEntries[i];
                            int iStart = 0;
                            string ret = string.Empty;
                            // A file matches when ReadXML returns 1 and FindXML returns nonzero
                            // for "<Filename>" followed by the STL's name.
                            if (XML.Instance.ReadXML(iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile].ToString()) == 1)
                            {
                                if (XML.Instance.FindXML("<Filename>" + FNnur, ref iStart, ref ret, ">", "<") != 0)
                                {
                                    iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 2;
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!found)
                {
                    // Example: Model_12.stl leads to Model_12_descriptor.xml, then curves.mwd in
                    // the same folder, then Model_12.sci.
                    FN = STLfile.Substring(0, STLfile.Length - 4) + "_descriptor.xml";
                    if (File.Exists(FN))
                    {
                        iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FN;
                        iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 3;
                    }
                    else
                    {
                        FN = STLfile.Substring(0, STLfile.LastIndexOf("\\") + 1) + "curves" + ".mwd";
                        if (File.Exists(FN))
                        {
                            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FN;
                            iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 4;
                        }
                        else
                        {
                            FN = STLfile.Substring(0, STLfile.Length - 4) + ".sci";
                            if (File.Exists(FN))
                            {
                                iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlFile] = FN;
                                iP[(int)ParameterAddresses.WorkConstants.Imp_CADxmlTyp] = 5;
                            }
                        }
                    }
                }

                // The old CAD.xml is removed first. FN holds the last path tried, and it is copied
                // only if that file exists.
                Transfer.KillFile(ApplicationInfo.UserDataPath + @"\STLimp\CAD.xml");
                if (File.Exists(FN))
                {
                    File.Copy(FN, ApplicationInfo.UserDataPath + @"\STLimp\CAD.xml", true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced and not rethrown, so the caller sees whatever type and
                // file were set before the failure.
                ExceptionHandler.TraceException(ex);
            }
        }
        public static string CadName(short Typ)
        {
            // Codes 1–5 match the types set by CheckCADxml, and any other value gives "?".
            string CAD = "?";
            if (Typ == 1) CAD = "3Shape";
            if (Typ == 2) CAD = "Exocad";
            if (Typ == 3) CAD = "DentalWings";
            if (Typ == 4) CAD = "mwC";
            if (Typ == 5) CAD = "inLab";
            return CAD;
        }
    }
}
