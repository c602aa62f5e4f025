namespace DentalCAM.ViewModels.Models
{
    /// <summary>
    /// Workflow step kind enum.
    /// Different steps of the workflow have different kinds.
    /// </summary>
    public static class WorkflowStepKind
    {
        /// <summary>
        /// The selection step.
        /// </summary>
        public static readonly int Selection = 0;

        /// <summary>
        /// The blank step.
        /// </summary>
        public static readonly int Blank = 1;

        /// <summary>
        /// The import step.
        /// </summary>
        public static readonly int Import = 2;

        /// <summary>
        /// The automatic step.
        /// </summary>
        public static readonly int Automatic = 3;

        /// <summary>
        /// The nesting step.
        /// </summary>
        public static readonly int Nesting = 4;
    }
}
