/*
 * Static entry point that opens the STL selection dialog through a replaceable factory.
 */
using System.Windows;

namespace DentalCAM.Utils
{
    public static class STLSelectionWindowLogic
    {

        /// <summary>
        /// Must be assigned before OpenDialog is called.
        /// </summary>
        public static ISTLSelectionWindowFactory STLSelectionWindowFactory;

        /// <summary>
        /// Builds a new window on each call and forwards the ref values, so any change the window
        /// makes to them reaches the caller.
        /// </summary>
        public static void OpenDialog(string STLName, string height, string material, string name, ref string machiningStrategyType, ref bool isCalculateCarvingActivated, ref bool isCalculateDrillingActivated, bool isAdditionalSettingsPanelVisible, Window parent)
        {
            STLSelectionWindowFactory.CreateSTLSelectionWindow().OpenDialog(STLName, height, material, name, ref machiningStrategyType, ref isCalculateCarvingActivated, ref isCalculateDrillingActivated, isAdditionalSettingsPanelVisible, parent);
        }
    }
}
