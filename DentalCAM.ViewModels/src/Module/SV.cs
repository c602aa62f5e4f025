/*
 * Message names for the Mediator/Minidiator, one string constant per message, grouped by a prefix
 * that names the receiving area: BlankInfo, CalculationTab, Main, Properties or one STLEdit
 * sub-panel. A sender and a receiver meet only through equal strings, so editing a value renames
 * its message while the constant still compiles. Mouse events reach the STLEdit panels as sets of
 * Click, Move and Up messages.
 */
namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Names of the Mediator/Minidiator messages Mousecontrol sends; each value is its own name,
    /// as the receivers register them.
    /// </summary>
    public static class SV
    {
        /// <summary>
        /// The same three queries exist under the BlankInfo and the CalculationTab prefixes,
        /// matching TabPositions.BlankInfoTab and TabPositions.CalculationTab.
        /// </summary>
        public const string BlankInfoGetBlank = "BlankInfoGetBlank";
        public const string BlankInfoGetBlankInfoSimulator = "BlankInfoGetBlankInfoSimulator";
        public const string BlankInfoGetBlankInfoVisualizer = "BlankInfoGetBlankInfoVisualizer";
        public const string CalculationTabGetBlank = "CalculationTabGetBlank";
        public const string CalculationTabGetBlankInfoSimulator = "CalculationTabGetBlankInfoSimulator";
        public const string CalculationTabGetBlankInfoVisualizer = "CalculationTabGetBlankInfoVisualizer";
        public const string EditEmptyAreasActivationUpdated = "EditEmptyAreasActivationUpdated";
        /// <summary>
        /// The value is the identifier letter for letter, spelling included; a registration made
        /// under any other spelling would not match.
        /// </summary>
        public const string GetSetSideBarVisulizerVisibility = "GetSetSideBarVisulizerVisibility";
        public const string JobDetailsAddWork = "JobDetailsAddWork";
        /// <summary>
        /// There is one visibility query for each bar finishing choice: None, Reduce and Remove.
        /// </summary>
        public const string MainGetBarsFinishingNoneVisibility = "MainGetBarsFinishingNoneVisibility";
        public const string MainGetBarsFinishingReduceVisibility = "MainGetBarsFinishingReduceVisibility";
        public const string MainGetBarsFinishingRemoveVisibility = "MainGetBarsFinishingRemoveVisibility";
        /// <summary>
        /// The side tab index is read in the numbering that TabPositions gives, where 0 is the
        /// nesting tab. The top tab has a separate query.
        /// </summary>
        public const string MainGetMainSideTabSelectedIndex = "MainGetMainSideTabSelectedIndex";
        public const string MainGetMainSimulator = "MainGetMainSimulator";
        public const string MainGetMainTopTabSelectedIndex = "MainGetMainTopTabSelectedIndex";
        public const string MainGetMainVisualizer = "MainGetMainVisualizer";
        public const string MainLockTabs = "MainLockTabs";
        /// <summary>
        /// The spelling of this name is kept as is, because only an exact string match connects the
        /// sender to the receiver.
        /// </summary>
        public const string OpenNsetingRightClickPopupWindow = "OpenNsetingRightClickPopupWindow";
        public const string PropertiesAndJobViewModelUpdateCurrentViewIndex = "PropertiesAndJobViewModelUpdateCurrentViewIndex";
        public const string PropertiesClosePopup = "PropertiesClosePopup";
        public const string PropertiesGetBlankStatus = "PropertiesGetBlankStatus";
        public const string PropertiesGetHolderStatus = "PropertiesGetHolderStatus";
        public const string PropertiesGetLayersStatus = "PropertiesGetLayersStatus";
        public const string PropertiesGetWorkspaceStatus = "PropertiesGetWorkspaceStatus";
        public const string PropertiesOpenPopUpWindow = "PropertiesOpenPopUpWindow";
        public const string PropertiesResetShapeSelection = "PropertiesResetShapeSelection";
        public const string PropertiesSelectShapeAtPosition = "PropertiesSelectShapeAtPosition";
        /// <summary>
        /// The part of the name after the panel name is the handler's own name, here
        /// MouseClickGeschiebe.
        /// </summary>
        public const string STLEditAttachmentsCallMouseClickGeschiebe = "STLEditAttachmentsCallMouseClickGeschiebe";
        public const string STLEditCallResetAllHitTestVisibility = "STLEditCallResetAllHitTestVisibility";
        /// <summary>
        /// Cavities has Click, Click3D_ON, Move and Up messages, so a drag passes through several
        /// of these names in turn.
        /// </summary>
        public const string STLEditCavitiesCallMouseClickCav = "STLEditCavitiesCallMouseClickCav";
        public const string STLEditCavitiesCallMouseClickCav3D_ON = "STLEditCavitiesCallMouseClickCav3D_ON";
        public const string STLEditCavitiesCallMouseMoveCav = "STLEditCavitiesCallMouseMoveCav";
        public const string STLEditCavitiesCallMouseUpCav = "STLEditCavitiesCallMouseUpCav";
        public const string STLEditDrillingsCallBV_CheckClick = "STLEditDrillingsCallBV_CheckClick";
        public const string STLEditDrillingsCallMouseClickBohr = "STLEditDrillingsCallMouseClickBohr";
        public const string STLEditDrillingsCallMouseClickDrillings3D_ON = "STLEditDrillingsCallMouseClickDrillings3D_ON";
        /// <summary>
        /// Drops has Click, Move and Up messages, with the same pattern as Cavities but without a
        /// 3D_ON variant.
        /// </summary>
        public const string STLEditDropsCallMouseClickDrop = "STLEditDropsCallMouseClickDrop";
        public const string STLEditDropsCallMouseMoveDrop = "STLEditDropsCallMouseMoveDrop";
        public const string STLEditDropsCallMouseUpDrop = "STLEditDropsCallMouseUpDrop";
        public const string STLEditSetBarsBarTypeUpated = "STLEditSetBarsBarTypeUpated";
        /// <summary>
        /// WorkAlignment receives the Move and Up mouse events, and also the two Update messages
        /// that carry the position and the picked id.
        /// </summary>
        public const string STLEditWorkAlignmentCallMouseMove = "STLEditWorkAlignmentCallMouseMove";
        public const string STLEditWorkAlignmentCallMouseUp = "STLEditWorkAlignmentCallMouseUp";
        public const string STLEditWorkAlignmentUpdateMousePosition = "STLEditWorkAlignmentUpdateMousePosition";
        public const string STLEditWorkAlignmentUpdatePickedID = "STLEditWorkAlignmentUpdatePickedID";
    }
}
