namespace DentalCAM.ViewModels.Module
{
    /// <summary>Indication ids as stored in WorkConstants.Imp_IndicationType (the FP.GetIndicationName table).</summary>
    public enum IndicationType
    {
        SmallBridge = 1,
        // Names STLEditViewModel.UpdatePanelsVisibility uses, matched by meaning to the FP table
        // (crown 0, bridge 1, inlay 2, abutment 3, veneer 4, shaft 6, implant crown 9, implant bridge 11,
        // denture base/splint 12, denture teeth 13).
        Crowns = 0, Bridges = 1, Inlays = 2, CustomAbutment = 3, Overlays = 4, CustomPost = 6,
        Implants = 9, ImplantBridge = 11, Splints = 12, NaturalTeeth = 13
    }
}
