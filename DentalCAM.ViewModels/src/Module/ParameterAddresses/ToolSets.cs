/*
 * Declares static short fields, one per tool parameter such as lengths, shaft diameter and corner
 * radius, nested inside HK. None is initialized here, so each reads 0 until it is assigned.
 */
using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
	/// <summary>
	/// WZ_Parameterstz
	/// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public static partial class HK { public static class T
    {
        public static short Nr;            // WZDatz_Zeigerkonstante
        public static short ToolName;
        public static short Typ;           // 2=Standardpräparation; 3=Desensibilisierung
        public static short D;
        /// <summary>
        /// The lower-case name lS stays as written, since InconsistentNaming warnings are
        /// suppressed for this class.
        /// </summary>
        public static short lS;            // Gesamtlänge
        public static short DShaft;        // Schaftdurchmesser
        public static short LCuttingEdge;  // Schneidenlänge
        public static short LCollet;       // Spannung
        public static short ConeStart;     // Konisierstart
        public static short CornerRadius;  // Eckenradius
    }
    } }
}
