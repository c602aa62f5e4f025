/*
 * Holds the display state of one optional cutting tool for a WPF view: whether the tool is chosen,
 * its name, its cutting diameter, and, for eight kinds of work (occlusal surfaces, basal surfaces,
 * cavities, inlays, veneers, drillings, attachments and C-clamp), a pair of flags saying whether
 * that kind is offered and whether it is ticked. The constructor fills the name, the selection,
 * the eight availability flags and the diameter, while the eight selection flags start false.
 * Every setter stores the value and then raises a change notification through the base class, so
 * bound controls refresh. No setter checks one flag against another, so a kind can be marked
 * selected while its enabled flag is false.
 */
using System.Windows;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels
{
    public class OptionalToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field that stays false until the constructor copies the isSelected argument into
        /// it.
        /// </summary>
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // The event is raised even when the new value equals the old one, so bindings see
                // a notification on every assignment, including those made in the constructor. The
                // string must match the property name exactly, or bound controls will not refresh.
                OnPropertyChanged("IsSelected");
            }
        }

        private string _toolName;
        public string ToolName
        {
            get { return _toolName; }
            set
            {
                _toolName = value;
                OnPropertyChanged("ToolName");
            }
        }
        
        /// <summary>
        /// Set only by the constructor and never announced through a change notification, so a view
        /// bound to it shows the value it read first. Code outside the class cannot change it.
        /// </summary>
        public int CuttingDiameter { get; private set; }

        /// <summary>
        /// Each kind of work has a Selected flag holding the user's choice and an Enabled flag
        /// filled from the constructor, which a view can use to grey out that choice. The
        /// constructor never sets the Selected half, so all eight start false.
        /// </summary>
        private bool _isOcclusalSurfacesSelected;
        public bool IsOcclusalSurfacesSelected
        {
            get { return _isOcclusalSurfacesSelected; }
            set
            {
                _isOcclusalSurfacesSelected = value;
                OnPropertyChanged("IsOcclusalSurfacesSelected");
            }
        }

        private bool _isOcclusalSurfacesEnabled;
        public bool IsOcclusalSurfacesEnabled
        {
            get { return _isOcclusalSurfacesEnabled; }
            set
            {
                _isOcclusalSurfacesEnabled = value;
                OnPropertyChanged("IsOcclusalSurfacesEnabled");
            }
        }

        private bool _isBasalSurfacesSelected;
        public bool IsBasalSurfacesSelected
        {
            get { return _isBasalSurfacesSelected; }
            set
            {
                _isBasalSurfacesSelected = value;
                OnPropertyChanged("IsBasalSurfacesSelected");
            }
        }

        private bool _isBasalSurfacesEnabled;
        public bool IsBasalSurfacesEnabled
        {
            get { return _isBasalSurfacesEnabled; }
            set
            {
                _isBasalSurfacesEnabled = value;
                OnPropertyChanged("IsBasalSurfacesEnabled");
            }
        }

        private bool _isCavitiesSelected;
        public bool IsCavitiesSelected
        {
            get { return _isCavitiesSelected; }
            set
            {
                _isCavitiesSelected = value;
                OnPropertyChanged("IsCavitiesSelected");
            }
        }

        private bool _isCavitiesEnabled;
        public bool IsCavitiesEnabled
        {
            get { return _isCavitiesEnabled; }
            set
            {
                _isCavitiesEnabled = value;
                OnPropertyChanged("IsCavitiesEnabled");
            }
        }

        private bool _isInlaySelected;
        public bool IsInlaySelected
        {
            get { return _isInlaySelected; }
            set
            {
                _isInlaySelected = value;
                OnPropertyChanged("IsInlaySelected");
            }
        }

        private bool _isInlayEnabled;
        public bool IsInlayEnabled
        {
            get { return _isInlayEnabled; }
            set
            {
                _isInlayEnabled = value;
                OnPropertyChanged("IsInlayEnabled");
            }
        }

        private bool _isVeneersSelected;
        public bool IsVeneersSelected
        {
            get { return _isVeneersSelected; }
            set
            {
                _isVeneersSelected = value;
                OnPropertyChanged("IsVeneersSelected");
            }
        }

        private bool _isVeneersEnabled;
        public bool IsVeneersEnabled
        {
            get { return _isVeneersEnabled; }
            set
            {
                _isVeneersEnabled = value;
                OnPropertyChanged("IsVeneersEnabled");
            }
        }

        private bool _isDrillingsSelected;
        public bool IsDrillingsSelected
        {
            get { return _isDrillingsSelected; }
            set
            {
                _isDrillingsSelected = value;
                OnPropertyChanged("IsDrillingsSelected");
            }
        }

        private bool _isDrillingsEnabled;
        public bool IsDrillingsEnabled
        {
            get { return _isDrillingsEnabled; }
            set
            {
                _isDrillingsEnabled = value;
                OnPropertyChanged("IsDrillingsEnabled");
            }
        }

        private bool _isAttachmentsSelected;
        public bool IsAttachmentsSelected
        {
            get { return _isAttachmentsSelected; }
            set
            {
                _isAttachmentsSelected = value;
                OnPropertyChanged("IsAttachmentsSelected");
            }
        }

        private bool _isAttachmentsEnabled;
        public bool IsAttachmentsEnabled
        {
            get { return _isAttachmentsEnabled; }
            set
            {
                _isAttachmentsEnabled = value;
                OnPropertyChanged("IsAttachmentsEnabled");
            }
        }

        private bool _isCClampSelected;
        public bool IsCClampSelected
        {
            get { return _isCClampSelected; }
            set
            {
                _isCClampSelected = value;
                OnPropertyChanged("IsCClampSelected");
            }
        }

        private bool _isCClampEnabled;
        public bool IsCClampEnabled
        {
            get { return _isCClampEnabled; }
            set
            {
                _isCClampEnabled = value;
                OnPropertyChanged("IsCClampEnabled");
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed is used for the one special tool name, so in WPF the panel
        /// keeps its space in the layout while not being drawn.
        /// </summary>
        private Visibility _surfacesPanelVisibility;
        public Visibility SurfacesPanelVisibility
        {
            get { return _surfacesPanelVisibility; }
            set
            {
                _surfacesPanelVisibility = value;
                OnPropertyChanged("SurfacesPanelVisibility");
            }
        }

        /// <summary>
        /// The isInlaysOnlaysEnabled argument feeds IsInlayEnabled. The arguments are positional
        /// booleans, so swapping two of them at a call site still compiles and enables the wrong
        /// kind of work.
        /// </summary>
        public OptionalToolViewModel(string name, bool isSelected, bool isOcclusalSurfacesEnabled, bool isBasalSurfacesEnabled, bool isCavitiesEnabled,
            bool isInlaysOnlaysEnabled, bool isVeneersEnabled, bool isDrillingsEnabled, bool isAttachmentsEnabled, bool isCClampEnabled, int cuttingDiameter)
        {
            ToolName = name;
            IsSelected = isSelected;
            // Decided from the name argument by an exact, case-sensitive comparison, so any other
            // name, including null or the same text in lower case, leaves the panel Visible.
            SurfacesPanelVisibility = name == "P250-F1" ? Visibility.Hidden : Visibility.Visible;

            IsOcclusalSurfacesEnabled = isOcclusalSurfacesEnabled;
            IsBasalSurfacesEnabled = isBasalSurfacesEnabled;
            IsCavitiesEnabled = isCavitiesEnabled;
            IsInlayEnabled = isInlaysOnlaysEnabled;
            IsVeneersEnabled = isVeneersEnabled;
            IsDrillingsEnabled = isDrillingsEnabled;
            IsAttachmentsEnabled = isAttachmentsEnabled;
            IsCClampEnabled = isCClampEnabled;

            // Assigned last and only here, as the private setter allows, so a different diameter
            // means building a new instance.
            CuttingDiameter = cuttingDiameter;
        }
    }
}
