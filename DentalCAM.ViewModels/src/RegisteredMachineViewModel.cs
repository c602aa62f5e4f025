/*
 * Wraps one registered machine record for data binding. Serial number, type, OEM name, partner and
 * license version are read from and written to the wrapped object, and each write raises a change
 * notification. The image path, the OEM-difference and license-validity flags and the visibility
 * are kept in this view model's own fields. The constructor sets the flags from its arguments,
 * makes the item visible and looks up the image from the machine type once. The delete command
 * sends the wrapped machine through the Mediator under a fixed message name, for whatever listens
 * to that message.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using System.Windows;

namespace DentalCAM.ViewModels
{
    public class RegisteredMachineViewModel : ViewModelBase
    {
        /// <summary>
        /// The reference is shared, not copied: the setters write into this same object, so any
        /// other holder of it sees the changes; readonly only fixes the reference.
        /// </summary>
        public readonly RegisteredMachine registeredMachine;

        public string ImageSource
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        public string MachineSerialNumber
        {
            get {
                return registeredMachine.MachineSerialNumber;
            }
            set {
                registeredMachine.MachineSerialNumber = value;
                OnPropertyChanged("MachineSerialNumber");
            }
        }
        /// <summary>
        /// Changing the type through this setter does not refresh ImageSource, because the image is
        /// looked up only in the constructor.
        /// </summary>
        public string MachineType
        {
            get {
                return registeredMachine.MachineType;
            }
            set {
                registeredMachine.MachineType = value;
                OnPropertyChanged("MachineType");
            }
        }
        public string OemMachineName
        {
            get {
                return registeredMachine.OemMachineName;
            }
            set {
                registeredMachine.OemMachineName = value;
                OnPropertyChanged("OemMachineName");
            }
        }

        public string OemPartner
        {
            get {
                return registeredMachine.OemPartner;
            }
            set {
                registeredMachine.OemPartner = value;
                OnPropertyChanged("OemPartner");
            }
        }

        public string MachineLicenseVersion
        {
            get {
                return registeredMachine.MachineLicenseVersion;
            }
            set {
                registeredMachine.MachineLicenseVersion = value;
                OnPropertyChanged("MachineLicenseVersion");
            }
        }

        public bool IsOEMDifferent
        {
            get { return _isOEMDifferent; }
            set
            {
                _isOEMDifferent = value;
                OnPropertyChanged("IsOEMDifferent");
            }
        }

        public bool IsLicenseValid
        {
            get { return _isLicenseValid; }
            set
            {
                _isLicenseValid = value;
                OnPropertyChanged("IsLicenseValid");
            }
        }

        public Visibility ItemVisibility
        {
            get { return _itemVisibility; }
            set
            {
                _itemVisibility = value;
                OnPropertyChanged("ItemVisibility");
            }
        }

        private string _imageSource;

        private bool _isOEMDifferent;
        private bool _isLicenseValid;

        private Visibility _itemVisibility;

        public DelegateCommand RegisteredMachineDeletedCommand { get; private set; }

        /// <summary>
        /// The defaults describe a machine whose OEM matches and whose license is valid. The
        /// machine must be assigned before UpdateImageSource runs, because that method reads
        /// MachineType through it.
        /// </summary>
        public RegisteredMachineViewModel(RegisteredMachine machine, bool isOEMDifferent = false, bool isLicenseValid = true)
        {
            registeredMachine = machine;

            OnPropertyChanged(MachineSerialNumber);
            OnPropertyChanged(MachineType);
            OnPropertyChanged(OemPartner);
            OnPropertyChanged(MachineLicenseVersion);
            IsOEMDifferent = isOEMDifferent;
            IsLicenseValid = isLicenseValid;
            ItemVisibility = Visibility.Visible;

            UpdateImageSource();

            // The command ignores its parameter, so executing it always sends the deletion message
            // for this item's machine.
            RegisteredMachineDeletedCommand = new DelegateCommand(
                parameter => { OnRegisteredMachineDeleted(); }, null);
        }

        private void UpdateImageSource()
        {
            ImageSource = EngineSets.GetMachineImage(MachineType);
        }

        private void OnRegisteredMachineDeleted()
        {
            Mediator.Instance.Send("MachineRegistrationMachineDeleted", registeredMachine);
        }
    }
}
