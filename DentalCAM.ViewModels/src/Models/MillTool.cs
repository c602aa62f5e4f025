namespace DentalCAM.ViewModels.Models
{
    /// <summary>
    /// Data class for a tool of a mill (diameter, corner radius etc.)
    /// </summary>
    public class MillTool
    {
        private int? toolNumber;

        private string toolName;

        private int? toolType;

        private float? toolDiameter;

        private float? cornerRadius;

        private float? toolTipLength;

        private float? clearanceLength;

        private int? colletLength;

        private int? taperBegin;

        private int? shaftDiameter;

        /// <summary>
        /// Initializes a new instance of the <see cref="MillTool" /> class.
        /// </summary>
        public MillTool(int? number, string name, int? type, float? diameter, float? cornerRadius, float? toolTipLength, float? clearanceLength, int? colletLength, int? taperBegin, int? shaftDiameter)
        {
            this.ToolNumber = number;
            this.ToolName = name;
            this.ToolType = type;
            this.ToolDiameter = diameter;
            this.CornerRadius = cornerRadius;
            this.ToolTipLength = toolTipLength;
            this.ClearanceLength = clearanceLength;
            this.ColletLength = colletLength;
            this.TaperBegin = taperBegin;
            this.ShaftDiameter = shaftDiameter;
        }

        /// <summary>
        /// Gets or sets the number of the tool.
        /// </summary>
        public int? ToolNumber
        {
            get => this.toolNumber;
            set => this.toolNumber = value;
        }

        /// <summary>
        /// Gets or sets the name of the tool.
        /// </summary>
        public string ToolName
        {
            get => this.toolName;
            set => this.toolName = value;
        }

        /// <summary>
        /// Gets or sets the type of the tool.
        /// </summary>
        public int? ToolType
        {
            get => this.toolType;
            set => this.toolType = value;
        }

        /// <summary>
        /// Gets or sets the diameter of the tool.
        /// </summary>
        public float? ToolDiameter
        {
            get => this.toolDiameter;
            set => this.toolDiameter = value;
        }

        /// <summary>
        /// Gets or sets the CornerRadius of the tool.
        /// </summary>
        public float? CornerRadius
        {
            get => this.cornerRadius;
            set => this.cornerRadius = value;
        }

        /// <summary>
        /// Gets or sets the ToolTipLength of the tool.
        /// </summary>
        public float? ToolTipLength
        {
            get => this.toolTipLength;
            set => this.toolTipLength = value;
        }

        /// <summary>
        /// Gets or sets the ClearanceLength of the tool.
        /// </summary>
        public float? ClearanceLength
        {
            get => this.clearanceLength;
            set => this.clearanceLength = value;
        }

        /// <summary>
        /// Gets or sets the ColletLength of the tool.
        /// </summary>
        public int? ColletLength
        {
            get => this.colletLength;
            set => this.colletLength = value;
        }

        /// <summary>
        /// Gets or sets the TaperBegin of the tool.
        /// </summary>
        public int? TaperBegin
        {
            get => this.taperBegin;
            set => this.taperBegin = value;
        }

        /// <summary>
        /// Gets or sets the ShaftDiameter of the tool.
        /// </summary>
        public int? ShaftDiameter
        {
            get => this.shaftDiameter;
            set => this.shaftDiameter = value;
        }
    }
}
