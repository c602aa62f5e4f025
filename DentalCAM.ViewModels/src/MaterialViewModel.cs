using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using System;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// View model for one material tile: shows its name, manufacturer, blank height and size, and a
    /// per-material SVG image tinted with the material's colour.
    /// </summary>
    public class MaterialViewModel : ViewModelBase
    {
        private string _name;
        private string _simplifiedName;
        private string _manufacturerName;
        private string _blankHeight;
        private string _blockSize;
        private bool _isFavoriteMaterial;
        private bool _isGenericMaterial;
        private bool _isUserDefinedMaterial;
        private bool _isMultilayerMaterial;
        private bool _isSizeAvailable;
        private Visibility _heightVisibility;
        private string _materialSource; // Path to the svg

        #region Properties

        /// <summary>
        /// The shape of the material (e.g. Block, Disc).
        /// </summary>
        public CAMMaterialShape Shape { get; private set; }

        /// <summary>
        /// The ID of the material.
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// Name of the material.
        /// </summary>
        public string Name 
        { 
            get => _name; 
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                // SimplifiedName is rebuilt on every Name change, so it always matches the current
                // name. Example: "Zirconia HT 98" becomes "zirconiaht98". A null name throws here.
                _simplifiedName = new string
                (
                    _name

                    // Convert to lowercase.
                    .ToLowerInvariant()

                    // Filter all letters and digits. Throw out everything else like whitespaces, non-alphanumerical characters and special chars.
                    .Where(c => Char.IsLetterOrDigit(c))

                    // Convert back to string.
                    .ToArray()
                );
                OnPropertyChanged("SimplifiedName");
            }
        }

        /// <summary>
        /// A simplified version of <see cref="Name"/>. All letters and digits except
        /// ASCII digits are converted to lowercase and all spaces and non-alphanumeric
        /// characters are removed.
        /// </summary>
        public string SimplifiedName
        {
            get => _simplifiedName;
        }

        /// <summary>
        /// The group of the material.
        /// </summary>
        public CAMMaterialGroup MaterialGroup { get; private set; }

        /// <summary>
        /// Name of the manufacturer.
        /// </summary>
        public string ManufacturerName { get => _manufacturerName; set { _manufacturerName = value; OnPropertyChanged("ManufacturerName"); } }

        /// <summary>
        /// Height of the blank.
        /// </summary>
        public string BlankHeight { get => _blankHeight; set { _blankHeight = value; OnPropertyChanged("BlankHeight"); } }

        /// <summary>
        /// Size of the blocks.
        /// </summary>
        public string BlockSize { get => _blockSize; set { _blockSize = value; OnPropertyChanged("BlockSize"); } }

        /// <summary>
        /// Whether the material is a favourite material or not.
        /// </summary>
        public bool IsFavouriteMaterial
        {
            // The setter returns early on an unchanged value, so setting the same state raises no
            // change notification.
            get => _isFavoriteMaterial;
            set
            {
                //Prevent the idle events from being fired when the value doesn't change.
                if (_isFavoriteMaterial == value) return;
                _isFavoriteMaterial = value;
                OnPropertyChanged("IsFavouriteMaterial");
            }
        }

        /// <summary>
        /// Whether the material is a generic material or not.
        /// </summary>
        public bool IsGenericMaterial { get => _isGenericMaterial; set { _isGenericMaterial = value; OnPropertyChanged("IsGenericMaterial"); } }

        /// <summary>
        /// Whether the material is user defined or not.
        /// </summary>

        public bool IsUserDefinedMaterial { get => _isUserDefinedMaterial; set { _isUserDefinedMaterial = value; OnPropertyChanged("IsUserDefinedMaterial"); } }

        /// <summary>
        /// Whether the material is multilayer or not.
        /// </summary>
        public bool IsMultilayerMaterial { get => _isMultilayerMaterial; set { _isMultilayerMaterial = value; OnPropertyChanged("IsMultilayerMaterial"); } }

        /// <summary>
        /// Whether a size is available.
        /// </summary>
        public bool IsSizeAvailable { get => _isSizeAvailable; set { _isSizeAvailable = value; OnPropertyChanged("IsSizeAvailable"); } }

        /// <summary>
        /// The heigth visibility.
        /// </summary>
        public Visibility HeightVisibility { get => _heightVisibility; set { _heightVisibility = value; OnPropertyChanged("HeightVisibility"); } }

        /// <summary>
        /// This is the path to the svg for the material.
        /// </summary>
        public string MaterialSource { get => _materialSource; set { _materialSource = value; OnPropertyChanged("MaterialSource"); } }

        public DelegateCommand FavoriteButtonPressedCommand { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the view model for a material.
        /// </summary>
        public MaterialViewModel(CAMMaterialGroup group, string manufacturer, float height, string size, bool isFavorite, bool isGeneric, bool isUserDefined, 
            CAMMaterialShape shape, int id, string name, bool isMultilayer)
        {
            this.MaterialGroup = group;
            this.ManufacturerName = manufacturer;
            // The text always ends in " mm", even for a height of 0. The number uses the current
            // culture's format, so the decimal separator can differ between machines.
            this.BlankHeight = height.ToString()+" mm";
            // A height of 0 hides the height. Otherwise HeightVisibility keeps its default,
            // Visible.
            if (height == 0)
            {
                this.HeightVisibility = Visibility.Hidden;
            }
            this.BlockSize = size;
            this.IsFavouriteMaterial = isFavorite;
            this.IsGenericMaterial = isGeneric;
            this.IsUserDefinedMaterial = isUserDefined;
            this.IsMultilayerMaterial = isMultilayer;
            this.Shape = shape;
            this.ID = id;
            // Name is assigned after the other fields so that SimplifiedName is derived once the
            // view model is filled.
            this.Name = name;
            this.IsSizeAvailable = true;

            //Don't recreate the svg if it was already created.
            if (!System.IO.File.Exists(ApplicationInfo.UserDataPath + "\\Blanks" + "\\materialImage" + (id).ToString() + ".svg"))
            {
                //Create a new svg for this material depending on its shape and id.
                World3D.ColSet NewMat = new World3D.ColSet() { R = 255, G = 255, b = 255 };
                // The ID and BlankID are cast to short for GetTypColor, so ids beyond the short
                // range wrap around.
                short BlankID = (short)DentalCAM.ViewModels.Module.Material.GetMaterialBlankID(ID, BlockSize);

                NewMat = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkBlank, 0, 0, (short)ID, (short)BlankID, DentalCAM.ViewModels.Module.Material.GetMaterialFirstColor(ID),
                    height, BlockSize, null, null, true);

                string outputUri = "";
                // Any shape other than Block or Disc uses the prefab template.
                if (shape == CAMMaterialShape.Block)
                {
                    outputUri = ApplicationInfo.UserDataPath + "\\Blanks" + "\\Blocks.svg";
                }
                else if (shape == CAMMaterialShape.Disc)
                {
                    outputUri = ApplicationInfo.UserDataPath + "\\Blanks" + "\\Discs.svg";
                }
                else
                {
                    outputUri = ApplicationInfo.UserDataPath + "\\Blanks" + "\\Prefabs.svg";
                }
                // The colour is written as "#RRGGBB" in upper-case hex. Example: R=236, G=207, b=3
                // gives "#ECCF03".
                ModifySvgAndSave(outputUri, ApplicationInfo.UserDataPath + "\\Blanks" + "\\materialImage" + (id).ToString() + ".svg", $"#{NewMat.R:X2}{NewMat.G:X2}{NewMat.b:X2}");

                
            }
            // This is set even when the template had no path element and no file was written, so
            // the binding can point to a missing file.
            MaterialSource = ApplicationInfo.UserDataPath + "\\Blanks" + "\\materialImage" + (id).ToString() + ".svg";
            this.FavoriteButtonPressedCommand = new DelegateCommand((parameter) => OnFavoriteButtonPressed(), null);
        }

        #endregion

        #region Command Events

        /// <summary>
        /// Toggles the favourite state and stores it for the material.
        /// </summary>
        private void OnFavoriteButtonPressed()
        {
            // The flag is flipped before saving, so the stored value is the new state.
            this.IsFavouriteMaterial = !this.IsFavouriteMaterial;
            Material.UpdateFavoriteParameter(this.ID, this.IsFavouriteMaterial, this.BlankHeight, this.BlockSize);
        }

        /// <summary>
        /// Base on the prefab/block/disc svg file we create a new one for the material by changing the color.
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        private void ModifySvgAndSave(string inputFilePath, string outputFilePath, string newFillColor)
        {
            // A missing template throws out of the constructor, so the material view model is
            // never created.
            if (!System.IO.File.Exists(inputFilePath))
            {
                throw new System.IO.FileNotFoundException("SVG file not found.", inputFilePath);
            }

            // Load the SVG file
            XDocument svgDocument = XDocument.Load(inputFilePath);

            // Find the first <path> element
            XElement pathElement = svgDocument.Descendants().FirstOrDefault(e => e.Name.LocalName == "path");

            if (pathElement != null)
            {
                // Modify the "fill" attribute of the <path>
                pathElement.SetAttributeValue("fill", newFillColor);
            }
            else
            {
                // With no path element, nothing is saved and no exception is thrown.
                Console.WriteLine("No <path> element found in the SVG.");
                return;
            }

            // Save the modified SVG to a new file
            svgDocument.Save(outputFilePath);
        }

        #endregion

    }
}
