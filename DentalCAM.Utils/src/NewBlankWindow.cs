/*
 * Declares a factory that builds a new-blank dialog for a given window kind, and the struct
 * through which that dialog's out parameter hands back the entered blank data.
 */
using System.Collections.Generic;

namespace DentalCAM.Utils {
    public interface INewBlankWindowFactory {
        INewBlankWindow CreateNewBlankWindow(NewWindowType type);
    }

    public interface INewBlankWindow {
        bool OpenDialog(out NewBlankWindowParameters windowParameters);
    }

    public struct NewBlankWindowParameters {
        public int materialID;
        public int blankID;
        public float blankHeight;
        public string diameter;
        public string[] scalingFactors;
        public string color;

        public short numberOfLayers;
        public List<string> layers;

        public string imagePath;
    }

    public enum NewWindowType {
        NewDiscWindow,
        NewBlockWindow,
        /// <summary>
        /// The aliases share values: NORMAL equals NewDiscWindow (0) and NewBlankInBlockHolder
        /// equals NewBlockWindow (1).
        /// </summary>
        NORMAL = NewDiscWindow,
        NewBlankInBlockHolder = NewBlockWindow,
    }
}
