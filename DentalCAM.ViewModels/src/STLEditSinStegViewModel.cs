/*
 * Backs an editor with one S value, three H values and a type tab, and forwards each change to
 * STLprep_Sintersteg. A mediator message passes in the starting values, and DefineSettings applies
 * them. While DefineSettings runs, _isInitialized is false, so the slider handlers ignore changes
 * made as the values are set. Before a change, SaveLastValue or SaveLastCornerValue stores one old
 * value, and UndoLastStep restores that single value and clears the slot. Confirming calls
 * STLEditSinUpdate, which leaves the edit and reloads the blank's works. Cancelling asks the user
 * first, then leaves the edit and blocks later S updates until DefineSettings runs again.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System;
using System.Threading.Tasks;
using Tx = Unclassified.TxLib.Tx;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels
{
    public class STLEditSinStegViewModel : ViewModelBase
    {
        /// <summary>
        /// The S slider's range is fixed to 2 to 6 by DefineSettings.
        /// </summary>
        private decimal _SSliderMaximum;
        public decimal SSliderMaximum
        { 
            get => _SSliderMaximum; 
            set 
            { 
                _SSliderMaximum = value;
                OnPropertyChanged();
            } 
        }

        private decimal _SSliderMinimum;
        public decimal SSliderMinimum
        {
            get => _SSliderMinimum;
            set 
            { 
                _SSliderMinimum = value;
                OnPropertyChanged();
            }
        }

        private decimal _SSliderValue;
        public decimal SSliderValue
        {
            get => _SSliderValue;
            set
            {
                _SSliderValue = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// One lower bound is shared by all three H sliders; DefineSettings sets it to 5.
        /// </summary>
        private decimal _HSliderMinimum;
        public decimal HSliderMinimum
        {
            get => _HSliderMinimum;
            set
            {
                _HSliderMinimum = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each H maximum is taken from Nesting.GetHeight() when DefineSettings runs.
        /// </summary>
        private decimal _HOneSliderMaximum;
        public decimal HOneSliderMaximum
        {
            get => _HOneSliderMaximum;
            set
            {
                _HOneSliderMaximum = value;
                OnPropertyChanged();
            }
        }

        private decimal _HOneSliderValue;
        public decimal HOneSliderValue
        {
            get => _HOneSliderValue;
            set
            {
                _HOneSliderValue = value;
                OnPropertyChanged();
            }
        }


        private decimal _HTwoSliderMaximum;
        public decimal HTwoSliderMaximum
        {
            get => _HTwoSliderMaximum;
            set
            {
                _HTwoSliderMaximum = value;
                OnPropertyChanged();
            }
        }
        private decimal _HTwoSliderValue;
        public decimal HTwoSliderValue
        {
            get => _HTwoSliderValue;
            set
            {
                _HTwoSliderValue = value;
                OnPropertyChanged();
            }
        }


        private decimal _HThreeSliderMaximum;
        public decimal HThreeSliderMaximum
        {
            get => _HThreeSliderMaximum;
            set
            {
                _HThreeSliderMaximum = value;
                OnPropertyChanged();
            }
        }
        private decimal _HThreeSliderValue;
        public decimal HThreeSliderValue
        {
            get => _HThreeSliderValue;
            set
            {
                _HThreeSliderValue = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// The tab index is zero-based, while the type sent to and received from STLprep_Sintersteg
        /// is one-based, so type 1 is tab 0.
        /// </summary>
        private int _SinStegSelectedTab;
        public int SinStegSelectedTab
        {
            get => _SinStegSelectedTab;
            set
            {
                _SinStegSelectedTab = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// OnTabButtonPressed sets the two enable flags: tab 0 enables neither, tab 1 enables both,
        /// and tab 2 enables only H2. DefineSettings does not set them.
        /// </summary>
        private bool _isHTwoEnabled;
        public bool IsHTwoEnabled
        {
            get => _isHTwoEnabled;
            set
            {
                _isHTwoEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool _isHThreeEnabled;
        public bool IsHThreeEnabled
        {
            get => _isHThreeEnabled;
            set
            {
                _isHThreeEnabled = value;
                OnPropertyChanged();
            }
        }


        public DelegateCommand TabButtonPressedCommand { get; private set;}
        public DelegateCommand HSliderValueChangedCommand { get; private set;}
        public DelegateCommand SSliderValueChangedCommand { get; private set; }
        

        public DelegateCommand ConfirmButtonPressedCommand { get; private set; }
        public DelegateCommand UndoLastStepButtonPressedCommand { get; private set; }
        public DelegateCommand SaveLastValueCommand { get; private set; }
        public DelegateCommand CancelEditSinterBarsButtonPressedCommand { get; private set; }

        /// <summary>
        /// Set after a confirmed cancel, this flag stops OnSSliderValueChanged from sending S until
        /// DefineSettings resets it.
        /// </summary>
        private bool previouslyCanceled;

        /// <summary>
        /// False while DefineSettings assigns values, so OnHSliderValueChanged and
        /// OnSSliderValueChanged skip work during setup.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// This is a single undo slot. Only the field that matches changedParameter holds data;
        /// SaveLastValue and UndoLastStep zero the others.
        /// </summary>
        private decimal SOld;
        private decimal H1Old;
        private decimal H2Old;
        private decimal H3Old;
        private int CornerIdxOld;
        private PathSets PathPointOld;

        private bool canUndo;
        /// <summary>
        /// Holds "S", "H1", "H2", "H3", "P" for a corner point, or "" after an undo, and selects
        /// what UndoLastStep restores.
        /// </summary>
        private string changedParameter;

    public STLEditSinStegViewModel()
        {
            TabButtonPressedCommand = new DelegateCommand((parameter) => OnTabButtonPressed(), null);
            HSliderValueChangedCommand = new DelegateCommand((parameter) => OnHSliderValueChanged(parameter), null);
            SSliderValueChangedCommand = new DelegateCommand((parameter) => OnSSliderValueChanged(), null);
            ConfirmButtonPressedCommand = new DelegateCommand((parameter) => STLEditSinUpdate(), null);
            SaveLastValueCommand = new DelegateCommand((parameter) => SaveLastValue(parameter), null);
            UndoLastStepButtonPressedCommand = new DelegateCommand((parameter) => UndoLastStep(), null);
            CancelEditSinterBarsButtonPressedCommand = new DelegateCommand(async (parameter) => await STLEditSinCancel(), null);

            // Other view models reach this instance only by these message names. The last three
            // registrations return the current H values to whoever sends the message.
            Mediator.Instance.Register("STLEditSinStegViewModel.SaveLastCornerValue", (parameter) => SaveLastCornerValue(parameter));
            Mediator.Instance.Register("STLEditSinUpdate", async (parameter) => await STLEditSinUpdate());
            Mediator.Instance.Register("STLEditSinCancel", async (parameter) => await STLEditSinCancel());

            Mediator.Instance.Register("STLEditSinStegCallDefineSettings", delegate (object parameter)
            {
                // The payload must be an object array in the order type, S, H1, H2, H3. A payload
                // of another type fails on the cast, and a missing element fails on the index.
                Object[] SinBarPara = (Object[])parameter;
                DefineSettings(Convert.ToInt16(SinBarPara[0]), Convert.ToSingle(SinBarPara[1]), Convert.ToSingle(SinBarPara[2]), Convert.ToSingle(SinBarPara[3]), Convert.ToSingle(SinBarPara[4]));
            });
            Mediator.Instance.Register("HOneSliderValue", (parameter) => HOneSliderValue);
            Mediator.Instance.Register("HTwoSliderValue", (parameter) => HTwoSliderValue);
            Mediator.Instance.Register("HThreeSliderValue", (parameter) => HThreeSliderValue);
        }
        
        public void DefineSettings(Int16 Typ, float S, float H1, float H2, float H3)
        {
            // For example, type 2 selects tab 1.
            SinStegSelectedTab = Typ - 1;

            // configure S-Slider
            SSliderMinimum = 2;
            SSliderMaximum = 6;
           
            // configure H-Slider
            HSliderMinimum = 5;
            // Each maximum is set before the values are clamped against it.
            HOneSliderMaximum = Convert.ToDecimal(Nesting.GetHeight());
            HTwoSliderMaximum = Convert.ToDecimal(Nesting.GetHeight());
            HThreeSliderMaximum = Convert.ToDecimal(Nesting.GetHeight());
            
            // The guard is switched off before any value is assigned and switched back on only at
            // the end.
            _isInitialized = false;
            // update sliders
            SSliderValue = Convert.ToDecimal(S);

            // Only the upper bound is clamped. For example, with a height of 20, an H1 of 25
            // becomes 20. Values below the minimum of 5 pass through unchanged.
            if (Convert.ToDecimal(H1) > HOneSliderMaximum)
            {
                H1 = Convert.ToSingle(HOneSliderMaximum);
            }
            if (Convert.ToDecimal(H2) > HTwoSliderMaximum)
            {
                H2 = Convert.ToSingle(HTwoSliderMaximum);

            }
            if (Convert.ToDecimal(H3) > HThreeSliderMaximum)
            {
                H3 = Convert.ToSingle(HThreeSliderMaximum);
            }

            HOneSliderValue = Convert.ToDecimal(H1);
            HTwoSliderValue = Convert.ToDecimal(H2);
            HThreeSliderValue = Convert.ToDecimal(H3);
            // A new DefineSettings call clears an earlier cancel, so S changes are sent again.
            previouslyCanceled = false;
            _isInitialized = true;
        }


        public async Task STLEditSinCancel()
        {
           
                 
                 string choice = "";

                    // Nothing changes unless the user confirms the dialog.
                    if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.Delete sinterbar"), MessageWindowLogic.Style.YesNo, ref choice, true) == MessageWindowLogic.ResultConfirmed)
                    {
                        // Cancel leaves the edit with argument 0, while STLEditSinUpdate uses 1.
                        await STLprep_Sintersteg.LeaveSinterbarEdit(0);
                        previouslyCanceled = true;
                        Mediator.Instance.Send("SetIsWindowLoading", false);
                        Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);

                        // The main simulator is fetched through the mediator, and the mesh
                        // transparency is reset to 0.
                        World3D.Instance.SetMeshTransparency(Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator, 0);
                    } 

        }

        public async Task STLEditSinUpdate()    // Webconfigurator
        {
            try
            {
                 // The loading flag is turned off after the leave call and again in the catch, so
                 // a failure does not leave it set.
                 Mediator.Instance.Send("SetIsWindowLoading", true);

                await STLprep_Sintersteg.LeaveSinterbarEdit(1);
                Mediator.Instance.Send("SetIsWindowLoading", false);
               
                Blank blank = Nesting.GetBlank();
                // Every work in the blank is reloaded into the main simulator except those whose
                // mill type is Abra_Mill.
                foreach (Work work in blank.ActualWorks)
                {
                    if (Convert.ToInt32(work.GetParameter(WorkConstants.Nest_MMill)) != (int)MillType.Abra_Mill)
                    {
                        World3D.Instance.LoadWorkInBlank(work,  Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator, blank, 0, "", 0, 0, 0, 0, 0, 0, 0, true, Convert.ToBoolean(Mediator.Instance.Send("PropertiesGetWorkspaceStatus", null)));
                    }
                }
            }
            catch (Exception ex)
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
                DentalCAM.Utils.ExceptionHandler.ShowException(ex);
            }

        }

       

        private void OnTabButtonPressed()
        {
            try
            {
                Mediator.Instance.Send("SetIsWindowLoading", true);
                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer", null) as SimulatorVisualizer, 0, Nesting.GetMaterialID(-1, true));
                // The zero-based tab is converted back to the one-based type, so tab 2 is sent as
                // 3.
                STLprep_Sintersteg.SetSBtyp((byte)(SinStegSelectedTab+1)); // Webconfigurator
                
                if (SinStegSelectedTab == 0)    // Typ 1
                {
                    IsHTwoEnabled = false;
                    IsHThreeEnabled = false;
                }
                else if (SinStegSelectedTab == 1)
                {
                    IsHTwoEnabled = true;
                    IsHThreeEnabled = true; // Typ ... eigtl. 3
                }
                else if (SinStegSelectedTab == 2)
                {
                    IsHTwoEnabled = true;
                    IsHThreeEnabled = false;
                }
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
            catch (Exception ex)
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
                DentalCAM.Utils.ExceptionHandler.ShowException(ex);
            }
        }

        private void OnHSliderValueChanged(object parameter)
        {
            if (!_isInitialized) return; // Prevent calling this method before initialization
            Int16 i = Convert.ToInt16(parameter);
            decimal MaxHeight = new decimal();
            // The command parameter picks the slider that changed: 0 for H1, 1 for H2, 2 for H3.
            // Any other value leaves MaxHeight at 0.
            switch (i)
            {
                case 0:
                    MaxHeight = Convert.ToDecimal(HOneSliderValue);
                    break;
                case 1:
                    MaxHeight = Convert.ToDecimal(HTwoSliderValue);
                   break;
                case 2:
                    MaxHeight = Convert.ToDecimal(HThreeSliderValue);
                    break;

            }
            // When H3 changed, H1 is raised to at least H3; for example, H3 = 12 and H1 = 10 make
            // H1 12. For index 0 the comparison is against H1 itself and changes nothing, and
            // index 1 skips the check.
            if (i == 0 || i == 2)
            {
                if (HOneSliderValue < MaxHeight)
                {
                    HOneSliderValue = MaxHeight;
                }
            }

            // H changes use perspective mode 3, while the S and tab handlers use 0. 3D navigation
            // is switched off after the view is set.
            World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer", null) as SimulatorVisualizer, 3, Nesting.GetMaterialID(-1, true));
            Mousecontrol.Instance.Allow3DNavi = 0;

            // All three heights are sent together, whichever slider changed.
            STLprep_Sintersteg.SetSBh(Convert.ToSingle(HOneSliderValue), Convert.ToSingle(HTwoSliderValue), Convert.ToSingle(HThreeSliderValue)); // Webconfigurator

        }

        private void OnSSliderValueChanged()
        {
            // S is sent only after setup has finished and only if no cancel has happened since the
            // last DefineSettings.
            if (!previouslyCanceled && _isInitialized)
            {
                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer", null) as SimulatorVisualizer, 0, Nesting.GetBlank().GetShape(0).MaterialID);
                Mousecontrol.Instance.Allow3DNavi = 0;

                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer", null) as SimulatorVisualizer, 0, Nesting.GetBlank().GetShape(0).MaterialID);

                STLprep_Sintersteg.SetSSStrength(Convert.ToSingle(SSliderValue)); // Webconfigurator
            }
        }

        private void SaveLastValue(object parameter)
        {
            canUndo = true;
            // All old values are zeroed first, so the slot keeps only the value being saved.
            SOld = H1Old = H2Old = H3Old = 0;
            // An unknown key still sets canUndo, but UndoLastStep then only clears the slot.
            changedParameter = parameter.ToString();
            switch (changedParameter)
            {
                case "S":
                    SOld = SSliderValue;
                    break;
                case "H1":
                    H1Old = HOneSliderValue;
                    break;
                case "H2":
                    H2Old = HTwoSliderValue;
                    break;
                case "H3":
                    H3Old = HThreeSliderValue;
                    break;
        
            }
        }

        /// <summary>
        /// A payload that is not an object array is ignored. Otherwise element 0 is the corner
        /// index and element 1 must be a PathSets. Saving a corner overwrites any pending slider
        /// undo, because there is only one slot.
        /// </summary>
        private void SaveLastCornerValue(object parameter)
        {
            Object[] par1 = parameter as Object[];
            if (par1 != null)
            {
                CornerIdxOld = Convert.ToInt32(par1[0]);
                PathPointOld = (PathSets)par1[1];
                canUndo = true;
                changedParameter = "P";
            }
        }

        private void UndoLastStep()
        {
            // Restoring clears the slot, so a second undo call does nothing until another value is
            // saved.
            if (canUndo)
            {
                // The slider cases only set the property and raise change notification, while the
                // corner case writes straight to STLprep_Sintersteg.
                switch (changedParameter)
                {
                    case "S":
                        SSliderValue = SOld;
                        break;
                    case "H1":
                        HOneSliderValue = H1Old;
                        break;
                    case "H2":
                        HTwoSliderValue = H2Old;
                        break;
                    case "H3":
                        HThreeSliderValue = H3Old;
                        break;

                    case "P":
                        STLprep_Sintersteg.SetCornerPoint(CornerIdxOld,PathPointOld);
                        break;
                }
                SOld = H1Old = H2Old = H3Old = 0;
                PathPointOld = new PathSets();
                CornerIdxOld = 0;
                changedParameter = "";
                canUndo = false;
            }
        }
    }
}
