namespace DentalCAM.ViewModels.Models.Settings
{
    /// <summary>
    /// Class holding parameters for machining, like Angle and the used tool.
    /// </summary>
    public class MachiningParameter
    {
        /// <summary>
        /// Gets or sets the job number.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Gets or sets type of the machining: Pre-calotting, calotting, ...
        /// </summary>
        public string MachiningType { get; set; }

        /// <summary>
        /// Gets or sets the name of the job (F8 in selection),
        /// for example "MF_SiJet".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the rotation angle of the blank.
        /// </summary>
        public string Angle { get; set; }

        /// <summary>
        /// Gets or sets the tool that is used for the machining.
        /// </summary>
        public string Tool { get; set; }

        /// <summary>
        /// Gets or sets the diameter of the tool.
        /// </summary>
        public float ToolDiameter { get; set; }

        /// <summary>
        /// Gets or sets the type of the tool.
        /// </summary>
        public string ToolType { get; set; }

        /// <summary>
        /// Gets or sets. The station from which the mill is operating.
        /// Only necessary for specific FB types of the S12.
        /// </summary>
        public int Station { get; set; }
    }
}
