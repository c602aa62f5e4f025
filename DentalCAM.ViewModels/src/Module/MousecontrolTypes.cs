namespace DentalCAM.ViewModels.Module
{
    /// <summary>The action codes StegUtils.BarAction handles.</summary>
    public enum Actions { Edit = 0, Add = 1, Reset = 5, Snap = 10 }

    /// <summary>World3D.BlankShift state: 0 = blank in place, 1 = shifted down for the nesting view.</summary>
    public enum BlankPosTyp { BlankBasic = 0, BlankNested = 1 }

    /// <summary>Main side tab indices (0 is the nesting tab).</summary>
    public enum TabPositions { BlankInfoTab = 1, CalculationTab = 2 }

    /// <summary>StegUtils.SetBarDraftVisible state (0 = off).</summary>
    public enum BarsVisibility { Hidden = 0 }

    /// <summary>Material occlusal surface direction in degrees.</summary>
    public enum CAMOcclusalSurfaceDirection { Inverted = 180 }

    /// <summary>Bar default types (HK.Set.Bar.DefaultType); 0..2 match the bar finishing choices.</summary>
    public enum BarSteg { UM_STEG_ROUND = 0, UM_STEG_OVAL = 1, UM_STEG_BRIDGE_ROUND = 2, UM_STEG_CLAMP_AREA_BRIDGE = 3 }

    public static class tagMachSimVis
    {
        /// <summary>Visualizer refresh interval while dragging, in ticks (10 ms, as STLEditViewModel uses).</summary>
        public const long UM2_REFRESH_RATE_HIGH = 100000L;
    }
}
