/*
 * Writes one XML cycle element for a milling operation to the given StreamWriter. Its content
 * comes from the holder parameters in fB, the tool, the work W, the nested material and the shared
 * state in Mill.mGS. Typ selects the variant: 4 is written as a finish cycle, 6 and 8 as wing and
 * bar passes, 0 as the standard case, and only 99 gets a 5-axis tool axis. The element is built
 * strictly in writing order (rates, tool, gouge checks, general parameters with machining
 * surfaces, pattern, links, tool axis, spindle), so helpers such as DefineTool, AddSV and
 * SetSpindle emit their XML exactly where they are called. Each call that gets past the early
 * grinding exit increments Mill.mGS.RoughCounter.
 */
using DentalCAM.Localization;
using System;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Runtime.ConstrainedExecution;
using System.Net.NetworkInformation;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.DirectoryServices.ActiveDirectory;
using System.Reflection;
using System.Printing;
using System.Windows.Ink;
using System.Security.Principal;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Typ values other than 0, 4, 6, 8 and 99 follow the general paths. For example, Typ 2
        /// gets the pins surface when the material has a bar, the wing surface moved by the edge
        /// overlap, no pattern containment, direct slice links and
        /// restrict_auto_height_by_containment.
        /// </summary>
        private static void Create_Rough(StreamWriter writer, ref FB fB, ref Tool Tool, Int16 Typ, ref Work W, ref float RZE)
        {
            string reverse;
            P3D[] Pt3D = null;
            // ZA_Abutment is filled by the bar parameters for Typ 8 and otherwise serves only as
            // the out target of the clamp point TryParse tests.
            float ZA_Abutment = 0;
            float Extra = 0;
            float offset;
            float ToolOffset = 0;
            float fillUp;
            float Hoehe = 0;
            float Durchmesser = 0;
            // Aufnahme holds X_FBName as text and is compared only against the BNG holder names in
            // the finishing branch; the other name checks read X_FBName again.
            string Aufnahme = fB.GetParameter(HK.FbMW.X_FBName).ToString();
            // X_ObjectAperture selects the roughing type (0 gives Offset, any other value
            // adaptive) and, when exactly 1, direct inside links; Convert.ToByte throws for values
            // outside 0 to 255.
            byte X_ObjectAperture = Convert.ToByte(fB.GetParameter(HK.FbMW.X_ObjectAperture));
            // reverse is appended to the machining, tool and clearance direction elements, so an
            // X_Angle of 1 flips all three together and any other value leaves them unflipped.
            if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
            {
                reverse = " reverse=\"true\"";
            }
            else
            {
                reverse = "";
            }
            // Finishing cycles carry type="finish"; all other Typ values get a plain cycle tag
            // named after X_Number.
            if (Typ == 4)
            {
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(HK.FbMW.X_Number) + "\" type=\"finish\">");
            }
            else
            {
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(HK.FbMW.X_Number) + "\">");
            }
            // These two R20 holder names get zero shaft clearance and small arbor and holder
            // clearances for dynamic holder collision control; the same names also turn on the dhc
            // block at the end of the pattern.
            if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_180" || fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_0") /* Flat bottom grind tool */
            {
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ShaftClearance\">0</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ArborClearance\">0.07</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.HolderClearance\">0.1</api_param>");
            }
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all come from the same X_VS value after
            // FP.CheckHSCParameter, rounded to whole units with Math.Round's default to-even rule,
            // so 1502.5 is written as 1502.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // When the material uses the grinding strategy and the first front tooth cavity flag
            // is set, the cycle is closed right after the rates block and the method returns, so
            // no tool, gouge checks, pattern, links or spindle are written by this method.
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) == true && W.GetIsFrontToothCavity(1) == 1)
            {
                writer.WriteLine(AddTab(1) + "</cycle>");
                return;
            }
            // toolRadius starts as the tool diameter T.D minus a material allowance and is later
            // halved for the blank containment offsets.
            float toolRadius;
            if (Typ == 4)
            {
                // For finishing, tools under 1 subtract the anti-rotation allowance and all others
                // the drill allowance; e.g. D 0.8 with an allowance of 0.05 gives 0.75.
                if (Convert.ToSingle(Tool.GetParameter(HK.T.D)) < 1)
                {
                    toolRadius = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                }
                else
                {
                    toolRadius = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Drill();
                }
                // Materials 246 and 247 override the diameter-based choice by holder name: the
                // listed R holders and S10_BNG_0 use the drill allowance, the listed S.._BNG_180
                // holders use the anti-rotation allowance, and any other holder keeps the value
                // chosen above.
                if (Nesting.GetMaterialID(-1, true) == 246 || Nesting.GetMaterialID(-1, true) == 247)
                {
                    if (Aufnahme == "R20_BNG_180" || Aufnahme == "R20_BNG_0" || Aufnahme == "R10_BNG_180" || Aufnahme == "R10_BNG_0" || Aufnahme == "S10_BNG_0")
                    {
                        toolRadius = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Drill();
                    }
                    else if (Aufnahme == "S20_BNG_180" || Aufnahme == "S10_BNG_180" || Aufnahme == "S06_BNG_180")
                    {
                        toolRadius = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                    }
                }
            }
            else
            {
                // Non-finishing types subtract the rest allowance twice, e.g. D 2.0 with a rest
                // allowance of 0.1 gives 1.8.
                toolRadius = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Rest() * 2;   // Minimal Abstand nach oben zur Einspannung
            }
            // DefineTool receives toolRadius by ref, so the containment offsets computed later use
            // whatever value it holds after this call.
            DefineTool(writer, ref Tool, ref fB, ref toolRadius);
            // First gouge check: flute, shaft and arbor are checked against every check_surf
            // listed below, and that list varies with holder, type, material and work flags.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            // Finishing cycles and the B14_R10_BNG_0_02 holder check against the remaining blank
            // instead of the coping surface.
            if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "B14_R10_BNG_0_02" || Typ == 4)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            }
            // Only IOP materials with exactly one protective disk job add STL_IOB1 here; the same
            // condition later adds it as a machining surface.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 && Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>STL_IOB1</check_surf>");    //Modell wird hiermit geprüft
            }
            // Nest_SB_On goes through Convert.ToInt32, so a null parameter counts as 0 and adds no
            // SinSteg check; the same test recurs for the SinSteg machining surface and the arbor
            // clearance.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");    //Modell wird hiermit geprüft
            }
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");    //Modell wird hiermit geprüft
            // Wing and bar passes (6 and 8) never check pins; other types check them only when
            // PrefabWithoutBar returns 0 for the material.
            if (Typ != 6 && Typ != 8)
            {
                if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");    //Modell wird hiermit geprüft
                }
            }
            // AddSV and AddSonderMachining_Caldefen run while this gouge_check element is open, so
            // whatever they write becomes part of it.
            AddSV(writer);  //Split Vox spezifische Daten werden hier für die Kollisionsprüfung beachtet
            AddSonderMachining_Caldefen(writer, ref fB);
            // Caldefen disks skip these blank checks here; for them the remaining blank and the
            // collision splines are added as machining surfaces instead.
            if (Caldefen.IsCaldefenDisk() == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
                // TryParse fails on a missing or non-numeric MinCClampPointX (the null-conditional
                // hands it null), so the closed blank splines are checked only when a clamp point
                // is set; the parsed value lands in offset, which is reassigned before its next
                // use.
                if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out offset))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");    //Ronde splines zur Kollisionsprüfung

                }
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            // Gouging points are left out of the path, and the segments between points are checked
            // as well.
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // The R25 and R20 holders extend the tool to infinity for this check.
            if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R25_0" || fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R25_180" || fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_0" || fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_180")
            {
                writer.WriteLine(AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            }
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            // Links must stay inside a containment: R03_0 uses B01 with offset 0.2, and every
            // other holder uses LC with no offset element.
            if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R03_0")
            {
                writer.WriteLine(AddTab(4) + "<name>B01</name>");
                writer.WriteLine(AddTab(4) + "<offset>0.2</offset>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<name>LC</name>");
            }
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            // Arbor clearance is chosen by the first matching case: finishing 0.4, Caldefen disk
            // 0.3, sinter bars on 0.1, otherwise 0.05.
            if (Typ == 4)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.4</clearance_arbor>");
            }
            else if (Caldefen.IsCaldefenDisk() == 1)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.3</clearance_arbor>");
            }
            else if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.1</clearance_arbor>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.05</clearance_arbor>");
            }
            // The gouge-check tolerance comes from GetCutTolerance with 1, while the general
            // cut_tolerance below uses 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 && Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0) // nicht bei ungerader SpannRandKante
            {
                // Second gouge check: it checks the blank collision splines and, for sinter bar
                // type 3, the blank splines without the work.
                writer.WriteLine(AddTab(2) + "<gouge_check>");
                writer.WriteLine(AddTab(3) + "<status>true</status>");
                writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out ZA_Abutment))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");    //Ronde splines zur Kollisionsprüfung
                }
                if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");    //Ronde splines ohne Arbeitsstück für Sinterung mit Kontaktstift (hohle Arbeit)
                }
                // Every Typ above 0 adds the material's workspace offset as the check thickness;
                // type 0 writes none.
                if (Typ > 0) // bei IOP710 wird eine andere Auflage verwendet als bei UFW
                {
                    writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID(-1, true))) + "</thickness>");    // 3+ Wert der Hauptauflagekörpererhöhung, nachträglich wieder eingefügt da Bearbeitung jetzt von oben beginnt
                }
                writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1) + "</tolerance>"));
                writer.WriteLine(AddTab(2) + "</gouge_check>");
            }
            if (W.GetParameter(WorkConstants.C_CountAttachments) != null)   // Gechiebe, aber kein Stegreduzierung
            {
                if (W.GetParameter(WorkConstants.C_CountAttachments).ToString() == "" || Convert.ToDouble(W.GetParameter(WorkConstants.C_CountAttachments).ToString()) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<gouge_check>");
                    writer.WriteLine(AddTab(3) + "<status>true</status>");
                    writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                    writer.WriteLine(AddTab(3) + "<check_surf>Geschiebe</check_surf>");    //Modell wird hiermit geprüft
                    // Unlike the other checks, collisions with the attachments are handled by
                    // retracting along the tool axis, with BorderAddition as the thickness.
                    writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                    writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(BorderAddition) + "</thickness>");    // 3+ Wert der Hauptauflagekörpererhöhung, nachträglich wieder eingefügt da Bearbeitung jetzt von oben beginnt
                    writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                    writer.WriteLine(AddTab(2) + "</gouge_check>");
                }
            }
            // General Parameter
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            // offset is half of X_ContourOffset, kept between 0.02 and 0.035; e.g. 0.1 halves to
            // 0.05 and is cut to 0.035, while 0.02 halves to 0.01 and is raised to 0.02.
            offset = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_ContourOffset)) / 2;
            if (offset < 0.02)
            {
                offset = 0.02F;
            }
            if (offset > 0.035)
            {
                offset = 0.035F;
            }
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The written offset is the full X_ContourOffset plus the material's general contour
            // offset, e.g. 0.1 + 0.02 = 0.12, not the clamped half computed above.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // This extrude_mesh is built from the extrude_curve defined in the pattern and is used
            // further down as a machining surface bounded by extrude_closed_curve. All three use
            // the same test (MinCClampPointX parses and Typ is 0), so they must stay in step.
            if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out ZA_Abutment) && Typ == 0)
            {
                writer.WriteLine(AddTab(2) + "<extrude_mesh>");
                writer.WriteLine(AddTab(3) + "<type>linear_extrude</type>");
                writer.WriteLine(AddTab(3) + "<name>extrude_mesh</name>");
                writer.WriteLine(AddTab(3) + "<extrusion_curve_tolerance>0.01</extrusion_curve_tolerance>");
                writer.WriteLine(AddTab(3) + "<curve_3d>");
                writer.WriteLine(AddTab(4) + "<name>extrude_curve</name>");
                writer.WriteLine(AddTab(3) + "</curve_3d>");
                // The curve is extruded 55 to both sides along y and projected along z, matching
                // the ±55 extent of the manual curves in the pattern.
                writer.WriteLine(AddTab(3) + "<extrude_direction x=\"0\" y=\"1\" z=\"0\"/>");
                writer.WriteLine(AddTab(3) + "<project_direction x=\"0\" y=\"0\" z=\"1\"/>");
                writer.WriteLine(AddTab(3) + "<positive_distance>55</positive_distance>");
                writer.WriteLine(AddTab(3) + "<negative_distance>55</negative_distance>");
                writer.WriteLine(AddTab(2) + "</extrude_mesh>");
            }
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 & Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                writer.WriteLine(AddTab(3) + "<name>STL_IOB1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            if (Caldefen.IsCaldefenDisk() == 1) //IVCS Surfaces
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>IVCS0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>blank_collcheck</name>"); //Ronde splines zur Kollisionsprüfung
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>RestBlank</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // AddSonderMachining_Proficad writes between the machining surfaces, so any surfaces
            // it emits join this list in this position.
            AddSonderMachining_Proficad(writer, ref fB);
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>ULL</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // PSG is added only when fits exist (the value is non-null and either empty or above
            // 0), the material has a protective belt, the cycle is not finishing and X_Angle is 1.
            if (W.GetParameter(WorkConstants.C_NumFits) != null)    // nur UMKs
            {
                if (W.GetParameter(WorkConstants.C_NumFits).ToString() == "" || Convert.ToDouble(W.GetParameter(WorkConstants.C_NumFits).ToString()) > 0)
                {
                    if (Convert.ToInt32(Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true))) == 1)
                    {
                        if (Typ != 4)
                        {
                            if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
                            {
                                writer.WriteLine(AddTab(2) + "<mach_surf>");    //Hier Modell angeben, um
                                writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                                writer.WriteLine(AddTab(2) + "</mach_surf>");
                            }
                        }
                    }
                }
            }
            // For X_Angle 1 the surface name is MP followed by the angle parameter's text form.
            if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                writer.WriteLine(AddTab(3) + "<name>MP" + fB.GetParameter(HK.FbMW.X_Angle) + "</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // FaserDurchmesser stays 0 unless the bar branch fills it through GetBarParas.
            float FaserDurchmesser = 0;
            float BarRZE;
            byte Stuetzzapfen;
            byte x;
            // Typ 8 shifts the wing surface sideways by a fraction of the bar's fibre diameter,
            // taken from the material's bar parameters, and widens it radially by 2.
            if (Typ == 8) //Wing + Barren
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<offset_type>radial_and_axial</offset_type>");
                writer.WriteLine(AddTab(3) + "<name>wing</name>");

                // offset = 0.5 − (1 − GetRFremBar()/100). With a quotient of 0.3 this gives 0.5 −
                // 0.7 = −0.2; a FaserDurchmesser of 10 then gives a move of −2.0, or 2.0 when the
                // material flips sides.
                offset = 1 - Material.GetRFremBar() / 100;     // Raumkoordinaten von links auf die Arbeit bezogen
                offset = (float)(0.5 - offset);

                // The locals are zeroed before GetBarParas fills them by ref; of its outputs only
                // FaserDurchmesser feeds the move.
                BarRZE = 0;
                ZA_Abutment = 0;
                Extra = 0;
                ToolOffset = 0;
                fillUp = 0;
                x = 0;
                Stuetzzapfen = 0;
                Material.GetBarParas(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true)), ref FaserDurchmesser, ref BarRZE, ref x, ref Stuetzzapfen, ref ZA_Abutment, ref Extra, ref ToolOffset, ref fillUp);

                offset *= FaserDurchmesser;

                if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    offset *= -1;
                }
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(offset) + "</move>");
                writer.WriteLine(AddTab(3) + "<offset_radial>2</offset_radial>");
                writer.WriteLine(AddTab(3) + "<offset_axial>0</offset_axial>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            else if (Typ == 6) //Wing 
            {
                // Prefab abutments on a wing pass move UBG by half the abutment drill diameter
                // plus 0.7, negated at X_Angle 0; e.g. a drill of 2.0 gives 1.7, or −1.7 at angle
                // 0.
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                    offset = Convert.ToSingle(W.GetParameter(WorkConstants.Imp_AbutDDrill)) / 2 + 0.7F;
                    if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0)
                    {
                        offset *= -1;
                    }
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(offset) + "</move>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<offset_type>radial_and_axial</offset_type>");
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    // Other materials move the wing a fixed 2.7: positive when the material flips
                    // sides and negative when it does not.
                    if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(2.7) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-2.7) + "</move>");
                    }
                    writer.WriteLine(AddTab(3) + "<offset_radial>2</offset_radial>");
                    writer.WriteLine(AddTab(3) + "<offset_axial>0</offset_axial>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                    writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            else
            {
                // Pins are added when the material has a bar, and grind bar pins when it uses a
                // grind bar; this branch is reached only for types other than 6 and 8.
                if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0 && Typ != 4 && Typ != 6 && Typ != 8)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                    writer.WriteLine(AddTab(3) + "<name>pins</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");    //Modell wird hiermit geprüft
                    writer.WriteLine(AddTab(3) + "<name>pinG</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                // PDL is added for non-finishing cycles at X_Angle 1 that mill the remaining
                // surface without the fitting, provided fits exist; the empty-string test keeps
                // Convert.ToInt32 from throwing.
                if (Typ != 4 && Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
                {
                    if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_M_RemainingSurface)) == 1
                        && Convert.ToInt32(fB.GetParameter(HK.FbMW.X_M_Fitting)) == 0
                        && W.GetParameter(WorkConstants.C_NumFits) != null)
                    {
                        if (W.GetParameter(WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits).ToString()) > 0)
                        {

                            writer.WriteLine(AddTab(2) + "<mach_surf>");    //Hier Modell angeben, um
                            writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                    }
                }
            }
            // Convert.ToInt32 turns a null C_NumDrillings into 0, so missing drilling data writes
            // no BD surfaces.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.C_NumDrillings)) > 0)    // nur UMKs
            {
                // Finishing uses one drilling surface for the current side: BD1 moved by
                // −X_EdgeOverlap at angle 0, otherwise BD0 moved by +X_EdgeOverlap (e.g. overlap
                // 0.3 gives −0.3 or 0.3). Other types list both surfaces without a move.
                if (Typ == 4)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(HK.FbMW.X_EdgeOverlap)) * -1) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(HK.FbMW.X_EdgeOverlap)) * 1) + "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            // Standard types move the wing by X_EdgeOverlap, plus 2 when the nest is rotated more
            // than 0.02 about X or Y, negated at angle 0; e.g. overlap 0.5 on a rotated nest gives
            // −2.5 at angle 0 and 2.5 otherwise.
            if (Typ != 8 && Typ != 4 && Typ != 6)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>wing</name>");
                float l = 0;
                if (Math.Abs(Convert.ToDouble(W.GetParameter(WorkConstants.Nest_RotationX))) > 0.02 || Math.Abs(Convert.ToDouble(W.GetParameter(WorkConstants.Nest_RotationY))) > 0.02)
                {
                    l = 2;
                }
                if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt((Convert.ToSingle(fB.GetParameter(HK.FbMW.X_EdgeOverlap)) + l) * -1) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(HK.FbMW.X_EdgeOverlap)) + l) + "</move>");
                }
                // With a clamp point on type 0, the wing gets B01 at offset −0.9 with hole false,
                // whereas the extrude_mesh surface below uses the same B01 offset as a hole.
                if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out ZA_Abutment) && Typ == 0)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    writer.WriteLine(AddTab(4) + "<offset>-0.9</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Prefab abutments add Bbgr, UBG moved by −3 at angle 0 and 3 otherwise, and Wsr, for
            // every Typ.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Bbgr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-3) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(3) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // The extrude_mesh surface takes B01 at −0.9 as a hole and the closed square curve at
            // offset 0 as its outer containment.
            if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out ZA_Abutment) && Typ == 0)     //Rondes Modell zur Kolibsionsprüfung
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>extrude_mesh</name>");
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>B01</name>");
                writer.WriteLine(AddTab(4) + "<offset>-0.9</offset>");
                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>extrude_closed_curve</name>");
                writer.WriteLine(AddTab(4) + "<offset>0</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Wing and bar passes use the pins, finishing never uses the blank, and every other
            // type uses the blank unless Mill.mGS.ReducedRoughHeight is 1.
            if (Typ == 6 || Typ == 8)
            {
                writer.WriteLine(AddTab(2) + "<use_pins>true</use_pins>");
            }
            else if (Typ == 4) // Feinschliff
            {
                writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            }
            else
            {
                if (Mill.mGS.ReducedRoughHeight == 1) //WorkpieceThickness < 36
                {
                    writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
                }
                else
                {
                    writer.WriteLine(AddTab(2) + "<use_blank>true</use_blank>"); //Normal
                }

            }
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            // extrude_curve runs from x 55 to x −55 at z −3 for angle 0 and at z 3 otherwise.
            // extrude_closed_curve is a 110 by 110 square at z 0 whose last point repeats the
            // first so the curve closes.
            if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out offset) && Typ == 0)
            {
                writer.WriteLine(AddTab(3) + "<manual_curve>");
                writer.WriteLine(AddTab(4) + "<name>extrude_curve</name>");
                int Zoffset = Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0 ? -3 : 3;
                writer.WriteLine(AddTab(4) + $"<point x=\"{55}\" y=\"{0}\" z=\"{ Zoffset }\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{-55}\" y=\"{0}\" z=\"{ Zoffset }\"/>");
                writer.WriteLine(AddTab(3) + "</manual_curve>");
                writer.WriteLine(AddTab(3) + "<manual_curve>");
                writer.WriteLine(AddTab(4) + "<name>extrude_closed_curve</name>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{55}\" y=\"{55}\" z=\"{ 0 }\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{-55}\" y=\"{55}\" z=\"{ 0 }\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{-55}\" y=\"{-55}\" z=\"{ 0 }\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{55}\" y=\"{-55}\" z=\"{ 0 }\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"{55}\" y=\"{55}\" z=\"{ 0 }\"/>");
                writer.WriteLine(AddTab(3) + "</manual_curve>");
            }
            // The pattern type name is X_Typ converted to Int16 and mapped through GetMwFbName.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(HK.FbMW.X_Typ))) + "</type>");
            if (Typ == 0 && Convert.ToByte(W.GetParameter(WorkConstants.Imp_IsWorkTilted)) == 1) // bei Tilted ZKFs werden zusätzliche Formscantiefe verwendet.
            {
                writer.WriteLine(AddTab(3) + "<draft_angle_3d>true</draft_angle_3d>");
            }
            // The strategy lookup runs only for type 0 when RoughCounter is already above 0,
            // because this test comes before the increment; e.g. a counter of 0 skips it and a
            // counter of 1 calls it.
            if (Typ == 0 && Mill.mGS.RoughCounter > 0)
            {
                Material.GetStrategieID(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true)));
            }
            // RoughCounter is shared state and grows by one for every call that passed the early
            // grinding exit, whatever its Typ.
            Mill.mGS.RoughCounter += 1;
            writer.WriteLine(AddTab(3) + "<stock_clearance_percent>20</stock_clearance_percent>");  //für den Select Offporcess
            if (X_ObjectAperture == 0)
            {
                writer.WriteLine(AddTab(3) + "<rough_type>Offset</rough_type>");
            }
            else // Adaptiv
            {
                writer.WriteLine(AddTab(3) + "<rough_type>adaptive</rough_type>");
            }
            // Finishing with a tool diameter above 1.5 filters areas by inscribed circle, with
            // threshold 40 for disc metals and 20 otherwise; smaller finishing tools write no
            // filter.
            if (Typ == 4 && Convert.ToDouble(Tool.GetParameter(HK.T.D)) > 1.5)
            {
                writer.WriteLine(AddTab(3) + "<area_filtering_type>inscribed_circle</area_filtering_type>");
                if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true))) == CAMStrategyType.DiscMetals)
                {
                    writer.WriteLine(AddTab(3) + "<area_filtering_threshold>40</area_filtering_threshold>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<area_filtering_threshold>20</area_filtering_threshold>");
                }
            }
            int ramps = 0;
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            bool FitsContainment = false;
            // For type 0, a fitting-only cycle (remaining surface off, fitting on, fits present)
            // is confined to containment C at X_Offset2DCurve. It sets FitsContainment, which
            // later makes the start height come from CaC.stl.
            if (Typ == 0)
            {
                if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_M_RemainingSurface)) == 0
                    && Convert.ToInt32(fB.GetParameter(HK.FbMW.X_M_Fitting)) == 1
                    && W.GetParameter(WorkConstants.C_NumFits) != null)
                {
                    if (W.GetParameter(WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits).ToString()) > 0)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        offset = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Offset2DCurve));
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                        FitsContainment = true;
                    }
                }
                // Otherwise the blank containment is named BC01 when a clamp point parses and B01
                // when not.
                if (!FitsContainment)
                {
                    if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref Hoehe, ref Durchmesser) == 1) // nicht bei ungerader SpannRandKante
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                    }
                    if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out ZA_Abutment) && Typ == 0)
                    {
                        writer.WriteLine(AddTab(4) + "<name>BC01</name>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    }
                    // Without a plan blank, or with a special blank (whose lookup also fills Hoehe
                    // and Durchmesser by ref), the offset derives from toolRadius; e.g. toolRadius
                    // 1.8 and X_Offset2DCurve 0.1 give −0.9 − 0.03 + 0.1 = −0.83. By
                    // short-circuiting, the special blank lookup runs only for plan blanks.
                    if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref Hoehe, ref Durchmesser) == 1) // nicht bei ungerader SpannRandKante
                    {
                        // Holders whose name contains R20_PDSFF_180 instead use the negated
                        // FP.MWwvShaft value plus half of toolRadius minus 0.5.
                        if (fB.GetParameter(HK.FbMW.X_FBName).ToString().Contains("R20_PDSFF_180")) //Korrektur für Kragen bei 2° Freiflächenfraeser
                        {
                            offset = FP.MWwvShaft(ref W) * -1 + toolRadius / 2 - 0.5F;
                        }
                        else //Original
                        {
                            offset = (float)((toolRadius * -1 / 2) - 0.03 + Convert.ToDouble(fB.GetParameter(HK.FbMW.X_Offset2DCurve)));
                        }
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");
                    }
                    else
                    {
                        // For a plan blank without a special blank, the offset is half the raw
                        // diameter minus 0.05 plus X_Offset2DCurve; e.g. D 2.0 and 0.1 give 1.05.
                        offset = Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 - 0.05F + Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Offset2DCurve));
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");
                    }
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");

                    // Contains("R20_PDS_180") does not match R20_PDSFF_180, so only the plain PDS
                    // holders exclude the C zone, as a hole at offset −1.
                    if (fB.GetParameter(HK.FbMW.X_FBName).ToString().Contains("R20_PDS_180")) //C-Zone
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        offset = -1;
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                }
                // Sinter bars of type 3 exclude the SH region as a hole offset by half the tool
                // diameter plus 0.05, e.g. D 1.0 gives 0.55.
                if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>SH</name>");
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 + 0.05) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
            }
            else if (Typ == 4) // 3. Feinfräser
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(3) + "<name>C</name>");   // C, Offset des Fräsedicks von der C-Zone
                offset = 0;
                // X_Angle indexes mDrillCoverAddOn, so it must lie within that array. When the
                // flag for this side is 1, the C offset becomes half the diameter minus 0.02 (D
                // 1.0 gives 0.48); otherwise it stays 0.
                if (Mill.mGS.mDrillCoverAddOn[Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle))] == 1)
                {
                    offset += Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 - 0.02f;
                }
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            else if (Typ == 6) // Steg
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>"); //3020Wing Offset für LetLeave-
                offset = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Offset2DCurve));
                // Wing passes keep to C at half the tool diameter minus BorderAddition.
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 - BorderAddition) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            else if (Typ == 8) //Barren
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>"); //3020Wing Offset für LetLeave-
                // Bar passes keep to C at half the tool diameter plus 0.4, e.g. D 2.0 gives 1.4.
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 + 0.4) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            if (Typ == 0 && FitsContainment)
            {
                // GetPath fills Pt3D from CaC.stl and the second point's Z is read, so the result
                // must hold at least two points. The start height is that Z negated plus
                // BorderAddition, e.g. Z −4 with 0.2 gives 4.2.
                MW_DataGen.GetPath(ref Pt3D, "CaC.stl");
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(Pt3D[1].Z * -1 + BorderAddition) + "\" end=\"coping_min_mach\"/>");    // bei 3. Sprungstufe fängt der Restrohling wieder an
            }
            else if (Typ == 0)
            {
                // Materials 23 and 338 to 341 rough from the blank top down to a fixed −10.
                if (Nesting.GetMaterialID(-1, true) == 23 || (Nesting.GetMaterialID(-1, true) >= 338 && Nesting.GetMaterialID(-1, true) <= 341))
                {
                    writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"" + SetDecPunkt(-10) + "\"/>");
                }
                else
                {
                    if (Mill.mGS.ReducedRoughHeight == 1) // first rücklage
                    {
                        if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 0)
                        {
                            // With reduced rough height, the start is this side's HSC_Zval
                            // (negated for X_Angle 1) minus the depth step; e.g. HSC_Zval 5 and
                            // X_Deliver 0.3 give 4.7 at angle 0 and −5.3 at angle 1.
                            offset = Mill.mGS.HSC_Zval[Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle))] - Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver));
                        }
                        else
                        {
                            offset = Mill.mGS.HSC_Zval[Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle))] * -1 - Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver));
                        }
                        writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(offset) + "\" end=\"coping_min_mach\"/>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"coping_min_mach\"/>");
                    }

                }
            }
            else if (Typ == 8)
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"coping_max_mach\" end=\"coping_min_mach\"/>");
            }
            else
            {
                // Every type except 0 and 8, including finishing, wing and 99, lets the
                // containment restrict the automatic heights.
                writer.WriteLine(AddTab(3) + "<restrict_auto_height_by_containment>true</restrict_auto_height_by_containment>");
            }
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_PathSpacing)) + "</stepover>"); //Schnittbreite ist in der flachen Zone einstellbar.
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_Deliver)) + "</depth_step>");
            // Only type 0 uses a draft angle, 3 for heavy metals and 2.5 otherwise; all other
            // types write 0.
            if (Typ == 0)
            {
                if (Material.MaterialIsHeavyMetal(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(3) + "</draft_angle>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(2.5) + "</draft_angle>");
                }
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(0) + "</draft_angle>");
            }
            writer.WriteLine(AddTab(3) + "<ramps>");
            // Entries ramp helically at X_RampAngle with a fixed length of 80.
            writer.WriteLine(AddTab(4) + "<angle>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_RampAngle)) + "</angle>");
            writer.WriteLine(AddTab(4) + "<length>80</length>");
            writer.WriteLine(AddTab(4) + "<type>helical</type>");
            writer.WriteLine(AddTab(3) + "</ramps>");
            writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
            // Prostheses NBA materials machine the flat zones. Otherwise, non-finishing cycles
            // with X_MillFlatlands 1 remove corner pegs instead; the first case takes precedence.
            if (Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");  // Restliches Material in den flachen Zonen abtragen
            }
            else if (Convert.ToInt32(fB.GetParameter(HK.FbMW.X_MillFlatlands)) == 1 && Typ != 4)
            {
                writer.WriteLine(AddTab(3) + "<remove_corner_pegs>true</remove_corner_pegs>");
            }

            if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_180" || fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R20_0") // Flat bottom grind tool
            {
                writer.WriteLine(AddTab(3) + "<dhc>");
                writer.WriteLine(AddTab(4) + "<check_with_machining_surfaces>true</check_with_machining_surfaces>");
                writer.WriteLine(AddTab(3) + "</dhc>");
            }
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // The clearance area receives RZE only under reduced rough height; otherwise
            // DefaultClearence gets 0.
            if (Mill.mGS.ReducedRoughHeight == 1)
            {
                writer.WriteLine(AddTab(5) + DefaultClearence(Typ, RZE, fB));
            }
            else
            {
                writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, fB));
            }
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // Link distances scale with X_Deliver: rapid is 1.5 times it with a floor of 0.4, and
            // feed equals it with a floor of 0.2. E.g. 0.2 gives rapid 0.4 and feed 0.2, while 0.5
            // gives 0.75 and 0.5.
            offset = (float)(Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver)) * 1.5);
            if (offset < 0.4)
            {
                offset = 0.4F;
            }
            writer.WriteLine(AddTab(4) + "<rapid>" + SetDecPunkt(offset) + "</rapid>");
            offset = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver));
            if (offset < 0.2)
            {
                offset = 0.2F;
            }
            writer.WriteLine(AddTab(4) + "<feed>" + SetDecPunkt(offset) + "</feed>");
            // The air distance is a fixed 0.3 for wing and bar passes; other types use X_Deliver
            // with a floor of 0.4.
            if (Typ == 6 || Typ == 8)
            {
                offset = 0.3F;
            }
            else
            {
                offset = Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver));
                if (offset < 0.4)
                {
                    offset = 0.4F;
                }
            }
            writer.WriteLine(AddTab(4) + "<air>" + SetDecPunkt(offset) + "</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            if (ramps == 0)
            {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            writer.WriteLine(AddTab(3) + "<region>");
            writer.WriteLine(AddTab(4) + "<inside>");
            // Inside-region links go direct for prefab abutments or when X_ObjectAperture is 1,
            // and as splines otherwise.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1 || X_ObjectAperture == 1)
            {
                writer.WriteLine(AddTab(5) + "<type>direct</type>");
            }
            else
            {
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
            }
            writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(4) + "</inside>");
            writer.WriteLine(AddTab(4) + "<outside>");
            // MatSubGroup is nullable; a null subgroup compares unequal to every listed value and
            // so falls to rapid_distance.
            CAMMaterialSubgroup? MatSubGroup = Material.GetMaterialSubgroup(Nesting.GetMaterialID(-1, true));
            // Wing and bar passes in translucent, opaque or sintered CoCr material leave regions
            // through the clearance area; all other cases use the rapid distance.
            if (Typ == 6 || Typ == 8)
            {
                if (MatSubGroup == CAMMaterialSubgroup.Translucent || MatSubGroup == CAMMaterialSubgroup.Opaque || MatSubGroup == CAMMaterialSubgroup.SinterCoCr)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
                }
            }
            else
            {
                writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            }
            if (ramps == 0)
            {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(4) + "</outside>");
            writer.WriteLine(AddTab(3) + "</region>");
            writer.WriteLine(AddTab(3) + "<slice>");
            // Slices link directly with a ramp for any Typ above 0, and through the rapid distance
            // for type 0 and below.
            if (Typ > 0)
            {
                writer.WriteLine(AddTab(4) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            }
            if (ramps == 0)
            {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</slice>");
            writer.WriteLine(AddTab(3) + "<passes>");
            CAMStrategyType Strategie1 = Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true)));
            // Passes use the clearance area for the same wing and bar materials as the region
            // links, and also for the R10_StegRed_10 holder under disc milling or prefab
            // strategies.
            if ((Typ == 6 || Typ == 8) && (MatSubGroup == CAMMaterialSubgroup.Translucent || MatSubGroup == CAMMaterialSubgroup.Opaque || MatSubGroup == CAMMaterialSubgroup.SinterCoCr))
            {
                writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            }
            else if (fB.GetParameter(HK.FbMW.X_FBName).ToString() == "R10_StegRed_10" && (Strategie1 == CAMStrategyType.DiscMilling || Strategie1 == CAMStrategyType.Prefab))
            {
                writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            }
            if (ramps == 0)
            {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else
            {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</passes>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // Only Typ 99 outputs a 5-axis tool axis with a fixed tilt of 0 about I; every other
            // type outputs 3-axis.
            if (Typ == 99)
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"/>");
            }
            else // options are for cases of 5 axis only
            {
                writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            }
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes its settings inside the open cycle, so it has to run before the
            // closing tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
