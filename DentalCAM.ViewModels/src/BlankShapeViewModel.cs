using System;


namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Wraps one blank shape for display. Most properties read straight through to the shape, so
    /// they show its current values but raise no change notifications of their own.
    /// </summary>
    public class BlankShapeViewModel : ViewModelBase
    {
        private bool _isSelected;
        private bool _isExpanded;

        /// <summary>
        /// Assigned only in the constructor; the properties assume it is not null.
        /// </summary>
        private Module.Blank.Shape Shape { get; set; }
        private Module.Material.NewMaterialData Material { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is in selected for nesting or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is in selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
                // Raised after the change notification on every set, even when the value is
                // unchanged, so shape-selection listeners always run again.
                Utils.Mediator.Instance.Send("PropertiesOnShapeSelectionChanged", null);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is expanded or not.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is expanded; otherwise, <c>false</c>.
        /// </value>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is a dry or a wet job.
        /// </summary>
        public bool IsWetJob
        {
            get
            {
                return Shape.IsWetJob;
            }
            set
            {
                Shape.IsWetJob = value;
                // Wet processing is also stored in the material's settings, found by the shape's
                // material ID (-1 is passed along with it), so every shape of that material shares
                // the stored wet flag.
                Module.Material.SetMSP(Module.Material.GetMaterialIndex(Shape.MaterialID, -1), Module.ParameterAddresses.HK.Set.MS.WetProcessing, Shape.IsWetJob ? 1 : 0);
                OnPropertyChanged("IsWetJob");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is an ion or a non-ion job.
        /// </summary>
        public bool IsIonJob
        {
            get
            {
                return Shape.IsIonJob;
            }
            set
            {
                // Only the shape is updated here; unlike IsWetJob, nothing is written to the
                // material settings.
                Shape.IsIonJob = value;
                OnPropertyChanged("IsIonJob");
            }
        }

        /// <summary>
        /// Gets the position on the disk.
        /// </summary>
        /// <value>
        /// The position.
        /// </value>
        public short Position
        {
            get
            {
                return Shape.BlockPosition;
            }
        }

        /// <summary>
        /// Gets the name of the material.
        /// </summary>
        /// <value>
        /// The name of the material.
        /// </value>
        public string MaterialName
        {
            get
            {
                return Material.name;
            }
        }

        /// <summary>
        /// Gets the layer count.
        /// </summary>
        /// <value>
        /// The layer count.
        /// </value>
        public int LayerCount
        {
            get
            {
                return Shape.NumberOfColoredLayers;
            }
        }

        /// <summary>
        /// Gets the size of the material.
        /// </summary>
        /// <value>
        /// The size of the material.
        /// </value>
        public string MaterialSize
        {
            get
            {
                return Shape.Diameter;
            }
        }

        /// <summary>
        /// Gets or sets the scaling, including additional scaling.
        /// </summary>
        /// <value>
        /// String containing all available scaling information. [Scaling Additional-S1 Additional-S2]
        /// </value>
        public string Scaling { get; private set; }

        /// <summary>
        /// Gets the color of the material.
        /// </summary>
        /// <value>
        /// The color of the material.
        /// </value>
        public string MaterialColor
        {
            get
            {
                return Shape.Color;
            }
        }

        /// <summary>
        /// Gets the material identifier.
        /// </summary>
        /// <value>
        /// The material identifier.
        /// </value>
        public int MaterialId
        {
            get
            {
                return Shape.MaterialID;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BlankShapeViewModel"/> class.
        /// </summary>
        /// <param name="shape">The shape.</param>
        public BlankShapeViewModel(Module.Blank.Shape shape)
        {
            Shape = shape;
            // The material is looked up once, so MaterialName keeps showing the material found at
            // construction even if the shape's material ID changes later.
            Material = Module.Material.GetMaterialByID(shape.MaterialID);
            // Scaling is computed once here and only reformatted with the OEM's decimal count at
            // that time; later changes to the shape's scalings are not shown.
            Scaling = Module.Format.GAS(shape.Scalings[0], Module.OEM.Instance.OEM_AnzDecScal());
            // Multi-scaling shapes need at least three entries in Scalings. The result is
            // space-separated, for example "1.25 1.10 1.05" with two decimals.
            if (Shape.IsMultiScaling)
            {
                Scaling += " " + Module.Format.GAS(shape.Scalings[1], Module.OEM.Instance.OEM_AnzDecScal())
                                + " " + Module.Format.GAS(shape.Scalings[2], Module.OEM.Instance.OEM_AnzDecScal());
            }
        }
    }
}
