namespace DentalCAM.Utils {
    /// <summary>
    /// Which level of a selection is active; None means nothing is selected.
    /// </summary>
    public enum SelectionKind {
        Group,
        SubGroup,
        Text,
        None,
        Material,
        /// <summary>
        /// One material entry picked (sent by the material selector).
        /// </summary>
        Single = Material,
    }
}
