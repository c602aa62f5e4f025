/*
 * Event data for a material selector's selection change, carrying the kind of selection and the
 * chosen material name.
 */
using System;

namespace DentalCAM.Utils
{
    public class MaterialSelectorSelectionChangedEventArgs : EventArgs
    {
        public SelectionKind Kind { get; set; }
        public string MaterialName { get; set; }     
    }
}
