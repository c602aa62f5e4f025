using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using System.Windows.Media;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// One list item for a milling material. The ID, index and shape are fixed at construction, and
    /// MaterialIndex depends on the grinding flags.
    /// </summary>
    public class MaterialGroupListItemViewModel : ViewModelBase
    {
        // members as fields (ensures fastest access)
        private string _name;
        private bool _isDiscMaterial;
        private bool _isBlockMaterial;
        private bool _isPrefabMaterial;
        private Brush _materialBorderBrush;

        /// <summary>
        /// Optical ID of material, see ObdaRa.Materials class
        /// </summary>
        public int MaterialID { get; private set; }

        /// <summary>
        /// Technical index of material, defines block size, see mwElementsHandling::MaterialsNames
        /// </summary>
        public short MaterialIndex { get; private set; }

        /// <summary>
        /// Name of the material including grinding option and whether material is ceramic or not
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Whether material has a disc shape
        /// </summary>
        public bool IsDiscMaterial
        {
            get { return _isDiscMaterial; }
            set
            {
                _isDiscMaterial = value;
                OnPropertyChanged(nameof(IsDiscMaterial));
            }
        }

        /// <summary>
        /// Whether material has a block shape
        /// </summary>
        public bool IsBlockMaterial
        {
            get { return _isBlockMaterial; }
            set
            {
                _isBlockMaterial = value;
                OnPropertyChanged(nameof(IsBlockMaterial));
            }
        }

        /// <summary>
        /// Whether material has a prefab shape
        /// </summary>
        public bool IsPrefabMaterial
        {
            get { return _isPrefabMaterial; }
            set
            {
                _isPrefabMaterial = value;
                OnPropertyChanged(nameof(IsPrefabMaterial));
            }
        }

        /// <summary>
        /// Border brush for the material icons
        /// </summary>
        public Brush MaterialBorderBrush
        {
            get { return _materialBorderBrush; }
            set
            {
                _materialBorderBrush = value;
                OnPropertyChanged(nameof(MaterialBorderBrush));
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">Material name</param>
        /// <param name="materialID">Material ID defined in ObdaRa</param>
        /// <param name="shape">Shape of the material (disc, block or prefab)</param>
        /// <param name="isGrinding">If true, the item is the grinding variant of the material.</param>
        /// <param name="hasGrinding">If true, the material has a grinding variant; the non-grinding item is then labelled as milling.</param>
        public MaterialGroupListItemViewModel(string name, int materialID, CAMMaterialShape shape,
            bool isGrinding, bool hasGrinding)
        {
            Name = name;
            MaterialID = materialID;

            // When hasGrinding is false, isGrinding is ignored and the name stays unchanged.
            if (hasGrinding)
            {
                if (!isGrinding)
                {
                    // Only the non-grinding item of a material that has a grinding variant gets
                    // the milling label, so the two list items stay distinguishable. This raises a
                    // second Name change notification after the one above.
                    Name += " " + Tx.T("SettingsWindow.Milling");
                    // The index is looked up per variant, so the milling and grinding items of one
                    // material ID may get different indices.
                    MaterialIndex = Material.GetMaterialIndex(materialID, 1);
                }
                else
                {
                    MaterialIndex = Material.GetMaterialIndex(materialID, 2);
                }
            }
            else
            {
                MaterialIndex = Material.GetMaterialIndex(materialID, -1);
            }

            // The colour is ARGB: alpha 1F (31 of 255, about 12% opacity) over 79747E, so the
            // border is a faint tint rather than the solid colour.
            MaterialBorderBrush = (Brush)(new BrushConverter().ConvertFromString("#1F79747E")); // #79747E
            // The three flags are set from one shape value, so at most one is true. A shape
            // outside these three leaves all of them false.
            IsDiscMaterial = shape == CAMMaterialShape.Disc;
            IsBlockMaterial = shape == CAMMaterialShape.Block;
            IsPrefabMaterial = shape == CAMMaterialShape.Prefab;
        }
    }
}
