using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// One row in the prefab list; its selection state is broadcast through the Mediator by
    /// WorkIndex.
    /// </summary>
    public class MinimalPrefabViewModel : ViewModelBase
    {
        private bool _isSelected;
        private string _prefabName;
        private string _materialName;
        private short _workIndex;

        #region Properties

        /// <summary>
        /// Whether this prefab is selected.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The early return keeps the Mediator message from being sent again when the
                // selection does not change.
                if (_isSelected == value) return;

                _isSelected = value;
                OnPropertyChanged("IsSelected");

                // The message carries WorkIndex, so WorkIndex should be set before IsSelected for
                // listeners to get the right index.
                Mediator.Instance.Send("PropertieOnPrefabListItemSelectionChanged", WorkIndex);
            }
        }

        /// <summary>
        /// The name of the prefab.
        /// </summary>
        public string PrefabName { get => _prefabName; set { _prefabName = value; OnPropertyChanged("PrefabName"); } }

        /// <summary>
        /// The name of the material used in the prefab.
        /// </summary>
        public string MaterialName { get => _materialName; set { _materialName = value; OnPropertyChanged("MaterialName"); } }

        /// <summary>
        /// The index of the prefab in the prefab list.
        /// </summary>
        public short WorkIndex { get => _workIndex; set { _workIndex = value; OnPropertyChanged("WorkIndex"); } }

        #endregion
    }
}
