namespace DentalCAM.ViewModels.Models
{
    /// <summary>
    /// Viewer size of the blank archive list.
    /// </summary>
    public class BlankArchiveListViewer
    {
        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        public double Width { get; set; }
    }
}
