/*
 * Backs a settings panel for one or more selected materials, exposing tolerance values, repetition
 * counts and a tool flag as bindable properties. A "MaterialSettingsCallDefine" message runs
 * Define, which records the translated material indices and loads each value through GetMSP. A
 * "MaterialSettingsCallSave" message runs Save, which writes the values back through SetMSP.
 * Values are read from the first selected material only but saved to every one, so Define must run
 * before Save. Each value setter clamps into its bounds, and the ValueChanged commands snap
 * decimals to steps of 0.005. Visibility properties switch sections on or off by material shape,
 * strategy type and tool group.
 */
using System; using System.Linq; using System.Collections.Generic; using System.Windows; using DentalCAM.Localization; using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Format;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.Material;

namespace DentalCAM.ViewModels
{
    public class MaterialSettingsPanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Indices produced by GetMaterialIndex in Define, one per selected material in the same
        /// order. It stays null until Define runs, and Save returns early while it is null or
        /// empty.
        /// </summary>
        private List<short> _materialIndex;

        private bool _isDiscMaterial;
        /// <summary>
        /// Set in Define from the shape of the first selected material. At most one of the three
        /// shape flags is true, and none is true for a shape that is not Disc, Block or Prefab.
        /// </summary>
        public bool IsDiscMaterial
        {
            get { return _isDiscMaterial; }
            set
            {
                _isDiscMaterial = value;
                OnPropertyChanged("IsDiscMaterial");
            }
        }

        private bool _isBlockMaterial;
        public bool IsBlockMaterial
        {
            get { return _isBlockMaterial; }
            set
            {
                _isBlockMaterial = value;
                OnPropertyChanged("IsBlockMaterial");
            }
        }

        private bool _isPrefabMaterial;
        public bool IsPrefabMaterial
        {
            get { return _isPrefabMaterial; }
            set
            {
                _isPrefabMaterial = value;
                OnPropertyChanged("IsPrefabMaterial");
            }
        }

        /// <summary>
        /// Computed on each read and not raised by the flag setters, so Define raises its change
        /// notification itself after assigning both flags.
        /// </summary>
        public bool IsDiscOrBlockMaterial => IsBlockMaterial || IsDiscMaterial;

        /// <summary>
        /// Compares against the maximum first, so a value above maxValue becomes maxValue and one
        /// below minValue becomes minValue. For example, 0.35 with bounds -0.2 and 0.2 becomes 0.2,
        /// and 12 with bounds 0 and 10 becomes 10. Any type implementing IComparable works, which
        /// covers the decimal and int properties here.
        /// </summary>
        private void Clamp<T>(ref T value, T minValue, T maxValue) where T : IComparable
        {
            if (value.CompareTo(maxValue) > 0)
                value = maxValue;
            else if (value.CompareTo(minValue) < 0)
                value = minValue;
        }

        /// <summary>
        /// The cavity bounds start at ±0.2 and are never reassigned in this class. They can only
        /// change through the public setters below.
        /// </summary>
        private decimal _cavitiesOversizeOfFitsMinimum = -0.2M;

        private decimal _cavitiesOversizeOfFitsMaximum = 0.2M;

        private decimal _cavitiesOversizeOfFitsValue;
        public decimal CavitiesOversizeOfFitsMinimum
        {
            get { return _cavitiesOversizeOfFitsMinimum; }
            set
            {
                _cavitiesOversizeOfFitsMinimum = value;
                OnPropertyChanged("CavitiesOversizeOfFitsMinimum");
            }
        }
        public decimal CavitiesOversizeOfFitsMaximum
        {
            get { return _cavitiesOversizeOfFitsMaximum; }
            set
            {
                _cavitiesOversizeOfFitsMaximum = value;
                OnPropertyChanged("CavitiesOversizeOfFitsMaximum");
            }
        }
        /// <summary>
        /// Clamps against the bounds as they stand when the setter runs, and raises a change
        /// notification even when the stored value is unchanged.
        /// </summary>
        public decimal CavitiesOversizeOfFitsValue
        {
            get { return _cavitiesOversizeOfFitsValue; }
            set
            {
                Clamp(ref value, _cavitiesOversizeOfFitsMinimum, _cavitiesOversizeOfFitsMaximum);
                _cavitiesOversizeOfFitsValue = value;
                OnPropertyChanged("CavitiesOversizeOfFitsValue");
            }
        }

        /// <summary>
        /// Assigned in the constructor and run after the user edits the value, so the entered
        /// number is snapped and stored again.
        /// </summary>
        public DelegateCommand CavitiesOversizeOfFitsValueChangedCommand { get; private set; }

        private decimal _drillingsOversizeOfFitsTorsionProtectionValue;

        /// <summary>
        /// Uses the drilling bounds rather than bounds of its own. Both bounds are zero until
        /// Define assigns them, so before Define any value assigned here is clamped to 0.
        /// </summary>
        public decimal DrillingsOversizeOfFitsTorsionProtectionValue
        {
            get { return _drillingsOversizeOfFitsTorsionProtectionValue; }
            set
            {
                Clamp(ref value, _drillingsOversizeOfFitsMinimum, _drillingsOversizeOfFitsMaximum);
                _drillingsOversizeOfFitsTorsionProtectionValue = value;
                OnPropertyChanged("DrillingsOversizeOfFitsTorsionProtectionValue");
            }
        }

        public DelegateCommand DrillingsOversizeOfFitsTorsionProtectionValueChangedCommand { get; private set; }

        private decimal _drillingsOversizeOfFitsValue;

        /// <summary>
        /// These drilling bounds get no initial value. Define sets them, ±0.5 when
        /// Module.OEM.Instance.OEMID() returns 10 and ±0.2 otherwise, before loading either
        /// drilling value.
        /// </summary>
        private decimal _drillingsOversizeOfFitsMinimum;

        private decimal _drillingsOversizeOfFitsMaximum;

        /// <summary>
        /// Uses the same clamp as the torsion-protection value, so changing the drilling bounds
        /// affects both properties. An already stored value is only re-clamped the next time it is
        /// assigned.
        /// </summary>
        public decimal DrillingsOversizeOfFitsValue
        {
            get { return _drillingsOversizeOfFitsValue; }
            set
            {
                Clamp(ref value, _drillingsOversizeOfFitsMinimum, _drillingsOversizeOfFitsMaximum);
                _drillingsOversizeOfFitsValue = value;
                OnPropertyChanged("DrillingsOversizeOfFitsValue");
            }
        }
        public decimal DrillingsOversizeOfFitsMinimum
        {
            get { return _drillingsOversizeOfFitsMinimum; }
            set
            {
                _drillingsOversizeOfFitsMinimum = value;
                OnPropertyChanged("DrillingsOversizeOfFitsMinimum");
            }
        }
        public decimal DrillingsOversizeOfFitsMaximum
        {
            get { return _drillingsOversizeOfFitsMaximum; }
            set
            {
                _drillingsOversizeOfFitsMaximum = value;
                OnPropertyChanged("DrillingsOversizeOfFitsMaximum");
            }
        }

        public DelegateCommand DrillingsOversizeOfFitsValueChangedCommand { get; private set; }


        /// <summary>
        /// The inlay/onlay bounds default to ±0.2 and are not changed by Define.
        /// </summary>
        private decimal _inlaysOnlaysOversizeOfFitsMinimum = -0.2M;

        private decimal _inlaysOnlaysOversizeOfFitsMaximum = 0.2M;

        private decimal _inlaysOnlaysOversizeOfFitsValue;
        public decimal InlaysOnlaysOversizeOfFitsValue
        {
            get { return _inlaysOnlaysOversizeOfFitsValue; }
            set
            {
                Clamp(ref value, _inlaysOnlaysOversizeOfFitsMinimum, _inlaysOnlaysOversizeOfFitsMaximum);
                _inlaysOnlaysOversizeOfFitsValue = value;
                OnPropertyChanged("InlaysOnlaysOversizeOfFitsValue");
            }
        }
        public decimal InlaysOnlaysOversizeOfFitsMinimum
        {
            get { return _inlaysOnlaysOversizeOfFitsMinimum; }
            set
            {
                _inlaysOnlaysOversizeOfFitsMinimum = value;
                OnPropertyChanged("InlaysOnlaysOversizeOfFitsMinimum");
            }
        }
        public decimal InlaysOnlaysOversizeOfFitsMaximum
        {
            get { return _inlaysOnlaysOversizeOfFitsMaximum; }
            set
            {
                _inlaysOnlaysOversizeOfFitsMaximum = value;
                OnPropertyChanged("InlaysOnlaysOversizeOfFitsMaximum");
            }
        }

        /// <summary>
        /// The command name drops "Onlays", but the command snaps InlaysOnlaysOversizeOfFitsValue.
        /// </summary>
        public DelegateCommand InlaysOversizeOfFitsValueChangedCommand { get; private set; }


        /// <summary>
        /// The veneer bounds default to ±0.2 and are not changed by Define.
        /// </summary>
        private decimal _veneersOversizeOfFitsMinimum = -0.2M;

        private decimal _veneersOversizeOfFitsMaximum = 0.2M;

        private decimal _veneersOversizeOfFitsValue;
        public decimal VeneersOversizeOfFitsValue
        {
            get { return _veneersOversizeOfFitsValue; }
            set
            {
                Clamp(ref value, _veneersOversizeOfFitsMinimum, _veneersOversizeOfFitsMaximum);
                _veneersOversizeOfFitsValue = value;
                OnPropertyChanged("VeneersOversizeOfFitsValue");
            }
        }
        public decimal VeneersOversizeOfFitsMinimum
        {
            get { return _veneersOversizeOfFitsMinimum; }
            set
            {
                _veneersOversizeOfFitsMinimum = value;
                OnPropertyChanged("VeneersOversizeOfFitsMinimum");
            }
        }
        public decimal VeneersOversizeOfFitsMaximum
        {
            get { return _veneersOversizeOfFitsMaximum; }
            set
            {
                _veneersOversizeOfFitsMaximum = value;
                OnPropertyChanged("VeneersOversizeOfFitsMaximum");
            }
        }

        public DelegateCommand VeneersOversizeOfFitsValueChangedCommand { get; private set; }


        /// <summary>
        /// Follows AttachmentsOversizeOfFitsVisibility, but maps both Hidden and Collapsed to
        /// Collapsed, so the attachment section never keeps its layout space.
        /// </summary>
        public Visibility AttachmentsVisibility
        {
            get
            {
                if (AttachmentsOversizeOfFitsVisibility == Visibility.Visible)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        private decimal _attachmentsOversizeOfFitsValue;

        private decimal _attachmentsOversizeOfFitsMinimum = -0.2M;

        private decimal _attachmentsOversizeOfFitsMaximum = 0.2M;
        private Visibility _attachmentsOversizeOfFitsVisibility;

        public decimal AttachmentsOversizeOfFitsValue
        {
            get { return _attachmentsOversizeOfFitsValue; }
            set
            {
                Clamp(ref value, _attachmentsOversizeOfFitsMinimum, _attachmentsOversizeOfFitsMaximum);
                _attachmentsOversizeOfFitsValue = value;
                OnPropertyChanged("AttachmentsOversizeOfFitsValue");
            }
        }
        public decimal AttachmentsOversizeOfFitsMinimum
        {
            get { return _attachmentsOversizeOfFitsMinimum; }
            set
            {
                _attachmentsOversizeOfFitsMinimum = value;
                OnPropertyChanged("AttachmentsOversizeOfFitsMinimum");
            }
        }
        public decimal AttachmentsOversizeOfFitsMaximum
        {
            get { return _attachmentsOversizeOfFitsMaximum; }
            set
            {
                _attachmentsOversizeOfFitsMaximum = value;
                OnPropertyChanged("AttachmentsOversizeOfFitsMaximum");
            }
        }

        /// <summary>
        /// Raises a notification for AttachmentsVisibility too, because that property is computed
        /// from this one and has no setter of its own.
        /// </summary>
        public Visibility AttachmentsOversizeOfFitsVisibility
        {
            get { return _attachmentsOversizeOfFitsVisibility; }
            set
            {
                _attachmentsOversizeOfFitsVisibility = value;
                OnPropertyChanged("AttachmentsOversizeOfFitsVisibility");
                OnPropertyChanged("AttachmentsVisibility");
            }
        }
        public DelegateCommand AttachmentsOversizeOfFitsValueChangedCommand { get; private set; }


        /// <summary>
        /// Repetition counts run from 0 to 10. The step commands below rely on the clamp, so
        /// pressing add at 10 leaves the value at 10.
        /// </summary>
        private int _cavityGrindingRepetitionsForBaseMinimum = 0;
        private int _cavityGrindingRepetitionsForBaseMaximum = 10;
        private int _cavityGrindingRepetitionsForBaseValue;
        private Visibility _cavityGrindingRepetitionsForBaseVisibility;

        /// <summary>
        /// Returns before notifying when the clamped value equals the stored one. At the bounds the
        /// step commands therefore raise no change at all.
        /// </summary>
        public int CavityGrindingRepetitionsForBaseValue
        {
            get { return _cavityGrindingRepetitionsForBaseValue; }
            set
            {
                Clamp(ref value, _cavityGrindingRepetitionsForBaseMinimum, _cavityGrindingRepetitionsForBaseMaximum);
                if (_cavityGrindingRepetitionsForBaseValue == value)
                    return;
                _cavityGrindingRepetitionsForBaseValue = value;
                OnPropertyChanged("CavityGrindingRepetitionsForBaseValue");
            }
        }
        public Visibility CavityGrindingRepetitionsForBaseVisibility
        {
            get { return _cavityGrindingRepetitionsForBaseVisibility; }
            set
            {
                _cavityGrindingRepetitionsForBaseVisibility = value;
                OnPropertyChanged("CavityGrindingRepetitionsForBaseVisibility");
            }
        }

        /// <summary>
        /// The expression-bodied getter builds a new DelegateCommand each time it is read, and each
        /// one steps the value through the clamping setter.
        /// </summary>
        public DelegateCommand CavitiesAddGrindingRepetitionsForBaseCommand => new DelegateCommand(param =>
        {
            CavityGrindingRepetitionsForBaseValue++;
        });

        public DelegateCommand CavitiesSubtractGrindingRepetitionsForBaseCommand => new DelegateCommand(param =>
        {
            CavityGrindingRepetitionsForBaseValue--;
        });

        /// <summary>
        /// Despite the "Text" suffix these fields hold integer counts. They are loaded by Define
        /// and clamped to 0–10 by their setters.
        /// </summary>
        private int _drillingsGrindingRepetitionsText;
        private int _drillingsGrindingRepetitionsMinimum = 0;
        private int _drillingsGrindingRepetitionsMaximum = 10;
        private int _drillingsGrindingRepetitionsTorsionProtectionMinimum = 0;
        private int _drillingsGrindingRepetitionsTorsionProtectionMaximum = 10;
        private int _drillingsGrindingRepetitionsTorsionProtectionText;

        /// <summary>
        /// Unlike the cavity counter, this setter notifies even when the clamped value is
        /// unchanged, for example when the user adds at 10.
        /// </summary>
        public int DrillingsGrindingRepetitionsText
        {
            get { return _drillingsGrindingRepetitionsText; }
            set
            {
                Clamp(ref value, _drillingsGrindingRepetitionsMinimum, _drillingsGrindingRepetitionsMaximum);
                _drillingsGrindingRepetitionsText = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsText");
            }
        }
        public int DrillingsGrindingRepetitionsMinimum
        {
            get { return _drillingsGrindingRepetitionsMinimum; }
            set
            {
                _drillingsGrindingRepetitionsMinimum = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsMinimum");
            }
        }
        public int DrillingsGrindingRepetitionsMaximum
        {
            get { return _drillingsGrindingRepetitionsMaximum; }
            set
            {
                _drillingsGrindingRepetitionsMaximum = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsMaximum");
            }
        }
        /// <summary>
        /// Like the other step commands, a new instance is made on every read, and overflow past
        /// the bounds is absorbed by the setter's clamp.
        /// </summary>
        public DelegateCommand DrillingsAddGrindingRepetitionsCommand => new DelegateCommand(param =>
        {
            DrillingsGrindingRepetitionsText++;
        });

        public DelegateCommand DrillingsSubtractGrindingRepetitionsCommand => new DelegateCommand(param =>
        {
            DrillingsGrindingRepetitionsText--;
        });

        public int DrillingsGrindingRepetitionsTorsionProtectionMinimum
        {
            get { return _drillingsGrindingRepetitionsTorsionProtectionMinimum; }
            set
            {
                _drillingsGrindingRepetitionsTorsionProtectionMinimum = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsTorsionProtectionMinimum");
            }
        }
        public int DrillingsGrindingRepetitionsTorsionProtectionMaximum
        {
            get { return _drillingsGrindingRepetitionsTorsionProtectionMaximum; }
            set
            {
                _drillingsGrindingRepetitionsTorsionProtectionMaximum = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsTorsionProtectionMaximum");
            }
        }
        /// <summary>
        /// Clamped to its own bounds, kept separate from the plain drilling repetition bounds,
        /// though both default to 0–10.
        /// </summary>
        public int DrillingsGrindingRepetitionsTorsionProtectionText
        {
            get { return _drillingsGrindingRepetitionsTorsionProtectionText; }
            set
            {
                Clamp(ref value, _drillingsGrindingRepetitionsTorsionProtectionMinimum, _drillingsGrindingRepetitionsTorsionProtectionMaximum);
                _drillingsGrindingRepetitionsTorsionProtectionText = value;
                OnPropertyChanged("DrillingsGrindingRepetitionsTorsionProtectionText");
            }
        }
        public DelegateCommand DrillingsAddGrindingRepetitionsTorsionProtectionCommand => new DelegateCommand(param =>
        {
            DrillingsGrindingRepetitionsTorsionProtectionText++;
        });

        public DelegateCommand DrillingsSubtractGrindingRepetitionsTorsionProtectionCommand => new DelegateCommand(param =>
        {
            DrillingsGrindingRepetitionsTorsionProtectionText--;
        });


        /// <summary>
        /// The attachment count has no public bound properties, so its fixed 0–10 range can only
        /// change here.
        /// </summary>
        private int _attachmentsGrindingRepetitionsForBaseMinimum = 0;
        private int _attachmentsGrindingRepetitionsForBaseMaximum = 10;
        private int _attachmentsGrindingRepetitionsForBaseText;

        /// <summary>
        /// Define never loads this count and Save never writes it, so it holds only what the step
        /// commands have set during the panel's lifetime.
        /// </summary>
        public int AttachmentsGrindingRepetitionsForBaseText
        {
            get { return _attachmentsGrindingRepetitionsForBaseText; }
            set
            {
                Clamp(ref value, _attachmentsGrindingRepetitionsForBaseMinimum, _attachmentsGrindingRepetitionsForBaseMaximum);
                if (_attachmentsGrindingRepetitionsForBaseText == value)
                    return;
                _attachmentsGrindingRepetitionsForBaseText = value;
                OnPropertyChanged("AttachmentsGrindingRepetitionsForBaseText");
            }
        }
        public DelegateCommand AttachmentsAddGrindingRepetitionsForBaseCommand => new DelegateCommand(param =>
        {
            AttachmentsGrindingRepetitionsForBaseText++;
        });

        public DelegateCommand AttachmentsSubtractGrindingRepetitionsForBaseCommand => new DelegateCommand(param =>
        {
            AttachmentsGrindingRepetitionsForBaseText--;
        });


        /// <summary>
        /// The visibility of the checkbox is set in Define from MaterialHasSpecialCaviTool. The
        /// checked state is loaded and saved whatever that visibility is.
        /// </summary>
        private bool _cavityIsUseDesignatedToolChecked;
        private Visibility _cavityUseDesignatedToolVisibility;

        public bool CavityIsUseDesignatedToolChecked
        {
            get { return _cavityIsUseDesignatedToolChecked; }
            set
            {
                _cavityIsUseDesignatedToolChecked = value;
                OnPropertyChanged("CavityIsUseDesignatedToolChecked");
            }
        }

        public Visibility CavityUseDesignatedToolVisibility
        {
            get { return _cavityUseDesignatedToolVisibility; }
            set
            {
                _cavityUseDesignatedToolVisibility = value;
                OnPropertyChanged("CavityUseDesignatedToolVisibility");
            }
        }


        /// <summary>
        /// The bar wall thickness bounds, 0.2 to 1.0, are exposed read-only, so only these initial
        /// values apply.
        /// </summary>
        private decimal _barWallThicknessMinimum = 0.2m;

        private decimal _barWallThicknessMaximum = 1.0m;

        private decimal _barWallThicknessValue;
        public decimal BarWallThicknessMinimum => _barWallThicknessMinimum;
        public decimal BarWallThicknessMaximum => _barWallThicknessMaximum;
        /// <summary>
        /// Skips the notification when the clamped value is unchanged. A stored value below 0.2,
        /// such as 0.1, is raised to 0.2 when Define loads it.
        /// </summary>
        public decimal BarWallThicknessValue
        {
            get { return _barWallThicknessValue; }
            set
            {
                Clamp(ref value, _barWallThicknessMinimum, _barWallThicknessMaximum);
                if (_barWallThicknessValue == value)
                    return;
                _barWallThicknessValue = value;
                OnPropertyChanged("BarWallThicknessValue");
            }
        }
        public DelegateCommand BarWallThicknessValueChangedCommand { get; private set; }

        /// <summary>
        /// The offset has no bounds and no clamp, so any loaded or entered value is kept after
        /// snapping.
        /// </summary>
        private decimal _protectedAreaOffsetValue;
        public decimal ProtectedAreaOffsetValue
        {
            get { return _protectedAreaOffsetValue; }
            set
            {
                _protectedAreaOffsetValue = value;
                OnPropertyChanged("ProtectedAreaOffsetValue");
            }
        }
        public DelegateCommand ProtectedAreaOffsetValueChangedCommand { get; private set; }

        /// <summary>
        /// Registers for the two mediator messages and builds the snapping commands. No values are
        /// loaded until a Define message arrives.
        /// </summary>
        public MaterialSettingsPanelViewModel()
        {
            // The Define message's parameter is passed through unchanged. Save ignores its
            // parameter.
            Mediator.Instance.Register("MaterialSettingsCallDefine", parameter => Define(parameter));
            Mediator.Instance.Register("MaterialSettingsCallSave", parameter => Save());

            // Each ValueChanged command multiplies by 200, rounds and divides by 200 to snap to a
            // step of 0.005. It then passes the result through GAS with 3, converts it back to
            // decimal and assigns it, so the setter's clamp applies last. For example, 0.1234 ×
            // 200 = 24.68, which rounds to 25 and gives 0.125. Math.Round on a decimal rounds
            // midpoints to even, so 0.0125 × 200 = 2.5 rounds to 2 and gives 0.01.
            CavitiesOversizeOfFitsValueChangedCommand = new DelegateCommand(parameter =>
            {
                CavitiesOversizeOfFitsValue = Convert.ToDecimal(GAS(Math.Round(CavitiesOversizeOfFitsValue * 200) / 200, 3));
            });

            InlaysOversizeOfFitsValueChangedCommand = new DelegateCommand(parameter =>
            {
                InlaysOnlaysOversizeOfFitsValue = Convert.ToDecimal(GAS(Math.Round(InlaysOnlaysOversizeOfFitsValue * 200) / 200, 3));
            });

            VeneersOversizeOfFitsValueChangedCommand = new DelegateCommand(parameter =>
            {
                VeneersOversizeOfFitsValue = Convert.ToDecimal(GAS(Math.Round(VeneersOversizeOfFitsValue * 200) / 200, 3));
            });

            DrillingsOversizeOfFitsValueChangedCommand = new DelegateCommand(parameter =>
            {
                DrillingsOversizeOfFitsValue = Convert.ToDecimal(GAS(Math.Round(DrillingsOversizeOfFitsValue * 200) / 200, 3));
            });

            DrillingsOversizeOfFitsTorsionProtectionValueChangedCommand = new DelegateCommand(parameter =>
            {
                DrillingsOversizeOfFitsTorsionProtectionValue = Convert.ToDecimal(GAS(Math.Round(DrillingsOversizeOfFitsTorsionProtectionValue * 200) / 200, 3));
            });

            AttachmentsOversizeOfFitsValueChangedCommand = new DelegateCommand(parameter =>
            {
                AttachmentsOversizeOfFitsValue = Convert.ToDecimal(GAS(Math.Round(AttachmentsOversizeOfFitsValue * 200) / 200, 3));
            });

            BarWallThicknessValueChangedCommand = new DelegateCommand(parameter =>
            {
                BarWallThicknessValue = Convert.ToDecimal(GAS(Math.Round(BarWallThicknessValue * 200) / 200, 3));
            });

            ProtectedAreaOffsetValueChangedCommand = new DelegateCommand(parameter =>
            {
                ProtectedAreaOffsetValue = Convert.ToDecimal(GAS(Math.Round(ProtectedAreaOffsetValue * 200) / 200, 3));
            });
        }

        /// <summary>
        /// Expects an object[] whose element 0 is a List&lt;int&gt; of material indices and whose
        /// element 1 converts to a short job number. A null list makes the foreach throw. An empty
        /// list makes the first materialIndices[0] access throw before any property is set.
        /// </summary>
        public void Define(object parameter)
        {
            object[] objects = (object[]) parameter;
            List<int> materialIndices = objects[0] as List<int>;
            // Convert.ToInt16 throws OverflowException for job numbers outside the short range.
            short jobNumber = Convert.ToInt16(objects[1]);
            // Replaces the previous index list, so a later Save writes only to the materials of
            // the most recent Define.
            _materialIndex = new List<short>();

            foreach (var materialIndex in materialIndices)
            {
                // Each raw index is translated by GetMaterialIndex(…, -1). Shape, tool group,
                // subgroup and special-tool lookups still use the raw first index, while GetMSP
                // and SetMSP use the translated ones.
                _materialIndex.Add(GetMaterialIndex(materialIndex, -1));
            }

            CAMMaterialShape materialShape = GetMaterialShape(materialIndices[0]);

            IsDiscMaterial = materialShape == CAMMaterialShape.Disc;
            IsBlockMaterial = materialShape == CAMMaterialShape.Block;
            IsPrefabMaterial = materialShape == CAMMaterialShape.Prefab;

            // Raised by hand because IsDiscOrBlockMaterial is computed from the two flags set just
            // above.
            OnPropertyChanged("IsDiscOrBlockMaterial");
            // All values are read from the first translated index only. With several materials
            // selected, the panel shows the first one's settings.
            CavitiesOversizeOfFitsValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.Cavity_Measurement));
            // The drilling bounds must be set before the two drilling values below. Otherwise
            // those values would be clamped against the previous bounds, or against zero on the
            // first call.
            if (Module.OEM.Instance.OEMID() == 10)
            {
                DrillingsOversizeOfFitsMinimum = -0.5M;
                DrillingsOversizeOfFitsMaximum = 0.5M;
            }
            else
            {
                DrillingsOversizeOfFitsMinimum = -0.2M;
                DrillingsOversizeOfFitsMaximum = 0.2M;
            }
            DrillingsOversizeOfFitsValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.Borehole_Measurement));
            DrillingsOversizeOfFitsTorsionProtectionValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.TwistProtection_Measurement));
            InlaysOnlaysOversizeOfFitsValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.Inlay_Measurement));
            VeneersOversizeOfFitsValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.Veneer_Measurement));
            BarWallThicknessValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.BarWallStrength));
            ProtectedAreaOffsetValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.ProtectiveCoatPraefab));
            AttachmentsOversizeOfFitsValue = Convert.ToDecimal(GetMSP(_materialIndex[0], HK.Set.MS.ToleranceOfAttachments));
            // Convert.ToBoolean on a numeric GetMSP result gives true for any non-zero value.
            CavityIsUseDesignatedToolChecked = Convert.ToBoolean(GetMSP(_materialIndex[0], HK.Set.MS.SpecialToolCav));
            // Convert.ToInt32 rounds a fractional stored count to the nearest integer, with halves
            // going to even, before the setter clamps it to 0–10.
            DrillingsGrindingRepetitionsText = Convert.ToInt32(GetMSP(_materialIndex[0], HK.Set.MS.DrillLightRepetition));
            DrillingsGrindingRepetitionsTorsionProtectionText = Convert.ToInt32(GetMSP(_materialIndex[0], HK.Set.MS.TwistProtectionLightRepeat));
            CavityGrindingRepetitionsForBaseValue = Convert.ToInt32(GetMSP(_materialIndex[0], HK.Set.MS.TeleCaviArbitrationRepetition));

            // The attachment tolerance is shown only for the DiscMilling and DiscMetals strategy
            // types of this job. GetStrategieTyp is called once for each comparison.
            if (GetStrategieTyp(jobNumber) == CAMStrategyType.DiscMilling || GetStrategieTyp(jobNumber) == CAMStrategyType.DiscMetals)
            {
                AttachmentsOversizeOfFitsVisibility = Visibility.Visible;
            }
            else
            {
                AttachmentsOversizeOfFitsVisibility = Visibility.Collapsed;
            }

            // Shows the designated-tool checkbox and the cavity repetition count together only
            // when MaterialHasSpecialCaviTool returns exactly 1.
            if (MaterialHasSpecialCaviTool(materialIndices[0]) == 1)
            {
                CavityUseDesignatedToolVisibility = Visibility.Visible;
                CavityGrindingRepetitionsForBaseVisibility = Visibility.Visible;
            }
            else
            {
                CavityUseDesignatedToolVisibility = Visibility.Collapsed;
                CavityGrindingRepetitionsForBaseVisibility = Visibility.Collapsed;
            }


            CAMMaterialSubgroup? materialSubGroup = GetMaterialSubgroup(materialIndices[0]);

            // This check runs after the special-tool check and can only switch the repetition
            // count on, never off. The designated-tool checkbox is left unchanged.
            if (GetToolGroup(materialIndices[0]) == CAMToolGroup.Composite ||
                GetToolGroup(materialIndices[0]) == CAMToolGroup.CompositeCoated)
            {
                // A null subgroup differs from all three values, so a composite tool group with no
                // subgroup also shows the count. For example, subgroup Ceramics keeps the
                // visibility from the special-tool check, while any other subgroup forces it to
                // Visible.
                if (materialSubGroup != CAMMaterialSubgroup.Composites &&
                    materialSubGroup != CAMMaterialSubgroup.HybridCeramics &&
                    materialSubGroup != CAMMaterialSubgroup.Ceramics)
                {
                    CavityGrindingRepetitionsForBaseVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Writes every setting to every index from the last Define, whether or not its section is
        /// visible. It reads the current property values, so settings loaded from the first
        /// material are copied to all the others unless the user edits them.
        /// </summary>
        private void Save()
        {
            // Returns without writing if Define has not run or resolved no materials.
            if (_materialIndex == null || !_materialIndex.Any())
                return;

            foreach (short materialIndex in _materialIndex)
            {
                // Decimal values are narrowed to float with Convert.ToSingle, so a value like
                // 0.125 is stored as the nearest float.
                SetMSP(materialIndex, HK.Set.MS.Cavity_Measurement, Convert.ToSingle(CavitiesOversizeOfFitsValue));
                SetMSP(materialIndex, HK.Set.MS.Borehole_Measurement, Convert.ToSingle(DrillingsOversizeOfFitsValue));
                SetMSP(materialIndex, HK.Set.MS.Inlay_Measurement, Convert.ToSingle(InlaysOnlaysOversizeOfFitsValue));
                SetMSP(materialIndex, HK.Set.MS.Veneer_Measurement, Convert.ToSingle(VeneersOversizeOfFitsValue));
                SetMSP(materialIndex, HK.Set.MS.BarWallStrength, Convert.ToSingle(BarWallThicknessValue));
                SetMSP(materialIndex, HK.Set.MS.ProtectiveCoatPraefab, Convert.ToSingle(ProtectedAreaOffsetValue));
                // The integer counts are passed as int without conversion.
                SetMSP(materialIndex, HK.Set.MS.DrillLightRepetition, DrillingsGrindingRepetitionsText);
                SetMSP(materialIndex, HK.Set.MS.TwistProtection_Measurement, Convert.ToSingle(DrillingsOversizeOfFitsTorsionProtectionValue));
                SetMSP(materialIndex, HK.Set.MS.TwistProtectionLightRepeat, DrillingsGrindingRepetitionsTorsionProtectionText);
                // Convert.ToSingle on a bool gives 1 for true and 0 for false.
                SetMSP(materialIndex, HK.Set.MS.SpecialToolCav, Convert.ToSingle(CavityIsUseDesignatedToolChecked));
                SetMSP(materialIndex, HK.Set.MS.ToleranceOfAttachments, Convert.ToSingle(AttachmentsOversizeOfFitsValue));
                // The attachment repetition count is not among the saved values, so its edits are
                // lost when the panel is defined again.
                SetMSP(materialIndex, HK.Set.MS.TeleCaviArbitrationRepetition, CavityGrindingRepetitionsForBaseValue);
            }
        }
    }
}
