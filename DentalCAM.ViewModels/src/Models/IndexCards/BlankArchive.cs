/*
 * Holds one archived blank's id, type, dimensions text, height, scaling and a WPF Visibility for
 * display. The constructor fills every property and converts its bool argument into a Visibility.
 * After that, each property is a plain stored field that can be read or reassigned with no checks.
 */
using System.Windows;

namespace DentalCAM.ViewModels.Models.IndexCards
{
    public class BlankArchive
    {
        private int archiveID;
        private string blankType;
        private string dimensions;
        private double height;
        private double scaling;
        private Visibility isVisible;

        /// <summary>
        /// A true visibility gives Visibility.Visible and false gives Visibility.Collapsed, so a
        /// hidden entry takes no layout space. For example, passing false makes IsVisible
        /// Collapsed, not Hidden.
        /// </summary>
        public BlankArchive(int id, string type, string dimension, double h, double scale, bool visibility)
        {
            ArchiveID = id;
            BlankType = type;
            Dimensions = dimension;
            Height = h;
            Scaling = scale;
            IsVisible = visibility == true ? Visibility.Visible : Visibility.Collapsed;
        }

        public int ArchiveID
        {
            get
            {
                return archiveID;
            }
            set
            {
                archiveID = value;
            }
        }

        public string BlankType
        {
            get
            {
                return blankType;
            }
            set
            {
                blankType = value;
            }
        }

        public string Dimensions
        {
            get
            {
                return dimensions;
            }
            set
            {
                dimensions = value;
            }
        }

        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }
        
        public double Scaling
        {
            get
            {
                return scaling;
            }
            set
            {
                scaling = value;
            }
        }

        /// <summary>
        /// Like the other properties here, the setter only stores the value and raises nothing.
        /// </summary>
        public Visibility IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
            }
        }
    }
}
