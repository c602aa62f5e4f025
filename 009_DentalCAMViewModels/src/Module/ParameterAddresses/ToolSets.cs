using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module.ParameterAddresses
{
	/// <summary>
	/// WZ_Parameterstz
	/// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public struct ToolSets         
    {
        /// <summary>
        /// Like the other structs, each member holds a position in the store and not the tool
        /// dimension itself.
        /// </summary>
        public short Nr;            // WZDatz_Zeigerkonstante
        public short ToolName;
        /// <summary>
        /// 2 means standard preparation and 3 means desensitising. No other value is given a
        /// meaning here.
        /// </summary>
        public short Typ;           // 2=Standardpräparation; 3=Desensibilisierung
        public short D;
        /// <summary>
        /// The stored length and diameter values are short, so they fit only within the short
        /// range.
        /// </summary>
        public short lS;            // Gesamtlänge
        public short DShaft;        // Schaftdurchmesser
        public short LCuttingEdge;  // Schneidenlänge
        public short LCollet;       // Spannung
        public short ConeStart;     // Konisierstart
        public short CornerRadius;  // Eckenradius
    }
}
