/*
 * Holds the result of a residual-material display: STL files with their world ids, keyed by an
 * integer, plus the list of selection view models.
 */
using DentalCAM.ViewModels.Module;
using System.Collections.Generic;

namespace DentalCAM.ViewModels
{
    public class DisplayedSTL
    {
        public string STLFile;
        public short worldId;

        public DisplayedSTL(string STLFile, short worldId)
        {
            this.STLFile = STLFile;
            this.worldId = worldId;
        }
    }

    public class ResidualMaterialDisplayerResult
    {
        internal Dictionary<int, DisplayedSTL> DeadAreas { get; private set; }

        internal List<STLResidualMaterialSelectionViewModel> StlSelectionList { get; private set; }

        internal ResidualMaterialDisplayerResult(Dictionary<int, DisplayedSTL> DeadAreas, List<STLResidualMaterialSelectionViewModel> StlSelectionList)
        {
            // Copies both collections, so later changes to the caller's dictionary or list don't
            // alter this result. The items themselves are shared, and a null argument throws.
            this.DeadAreas = new Dictionary<int, DisplayedSTL>(DeadAreas);
            this.StlSelectionList = new List<STLResidualMaterialSelectionViewModel>(StlSelectionList);
        }

    }
}
