/*
 * Declares a factory and an STL selection dialog that shows part data and returns the chosen
 * machining strategy and the carving and drilling flags by reference.
 */
using System.Windows;

namespace DentalCAM.Utils {
    public interface ISTLSelectionWindowFactory {
        ISTLSelectionWindow CreateSTLSelectionWindow();
    }

    public interface ISTLSelectionWindow {
        void OpenDialog(string ID, string height, string material, string name, ref string machiningStrategyType, ref bool isCalculateCarvingActivated, ref bool isCalculateDrillingActivated, bool isAdditionalSettingsPanelVisible, Window parent);
    }
}
