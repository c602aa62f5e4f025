namespace DentalCAM.Utils {
    /// <summary>
    /// Which level of a selection is active; None means nothing is selected.
    /// </summary>
    public enum SelectionKind {
        Group,
        Subgroup,
        Text,
        None,
    }
}
