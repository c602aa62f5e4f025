using DentalCAM.Utils;
using System.Windows;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// One layer row of a multilayer blank, with its percentage text and remove button state.
    /// </summary>
    public class MultilayerInstanceViewModel : ViewModelBase
    {
        private int _layerID;
        private string _layerPercentage;
        private Visibility _removeLayerButtonVisibility;
        private bool _isLayerPercentageReadOnly;

        /// <summary>
        /// The layer ID of the instane
        /// </summary>
        public int LayerID { get => _layerID; set { _layerID = value; OnPropertyChanged("LayerID"); } }

        /// <summary>
        /// The layer percentage as string for binding
        /// </summary>
        public string LayerPercentage { get => _layerPercentage; set { _layerPercentage = value; OnPropertyChanged("LayerPercentage"); } }

        /// <summary>
        /// The remove layer button visibitly for the instance and layerID
        /// </summary>
        public Visibility RemoveLayerButtonVisibility { get => _removeLayerButtonVisibility; set { _removeLayerButtonVisibility = value; OnPropertyChanged("RemoveLayerButtonVisibility"); } }

        /// <summary>
        /// Deactivates the layer percentage input for a given instance and layerID
        /// </summary>
        public bool IsLayerPercentageReadOnly { get => _isLayerPercentageReadOnly; set { _isLayerPercentageReadOnly = value; OnPropertyChanged("IsLayerPercentageReadOnly"); } }

        public DelegateCommand DeleteLayerCommand { get; private set; }

        public MultilayerInstanceViewModel()
        {
            //Deletes this layer from the repeater
            DeleteLayerCommand = new DelegateCommand((parameter) =>
            {
                Mediator.Instance.Send("NewBlankLayerDeleted", parameter);
            }, null);
        }

    }
}
