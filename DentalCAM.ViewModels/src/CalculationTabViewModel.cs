/*
 * View model for a calculation tab, which exposes the active blank and job for binding and talks
 * to the rest of the application almost entirely through named Mediator messages registered in its
 * constructor. Other components send these messages to create the current job view model, set
 * progress, fetch the simulator, visualizer or blank, toggle the viewer, or pass halt, allow and
 * clear requests to the residual-material tab given at construction. StartRefresh is the main
 * path. It rebuilds the simulator through InitializeVisualizers, and if the save folder exists it
 * loads the current job's blank and fills the display properties. It then hands simulator,
 * visualizer and blank to the residual-material displayer, resolves JobID from BD.json and
 * triggers the display and refresh messages. CurrentJobViewModel must already be set before the
 * progress, cycle and refresh handlers run, because they dereference it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using DentalCAM.ViewModels.Module;
using System.Windows.Media.Media3D;
using MeldeRix.Visualization;
using GlobalV = DentalCAM.ViewModels.Module.GlobalV;
using Mediator = DentalCAM.Utils.Mediator;

namespace DentalCAM.ViewModels
{
	public class CalculationTabViewModel : ViewModelBase
	{
		#region Fields

		/// <summary>
		/// Disposed and replaced on every InitializeVisualizers call.
		/// </summary>
		private MachineTreeViewModel _calculationTabVisualizerViewModel;
		/// <summary>
		/// Sent as the target with every ResidualMaterial message this class issues.
		/// </summary>
		private FrameworkElement residualMaterialTab;

		private DentalCAM.ViewModels.Module.Blank _blank;

		private bool _isViewerEnabled;

		private JobViewModel _currentJobViewModel;
		/// <summary>
		/// Shown until StartRefresh replaces it with the last six characters of the job folder
		/// path.
		/// </summary>
		private string _jobID = "??????";
		private Visibility _currentJobVisibility;

		private bool _isIonJobOptionChecked;
		private bool _isWetJobOptionChecked;
		private Visibility _ionJobVisibility;
		private Visibility _wetJobVisibility;

		private string _scaling;
		private string _materialType;
		private string _jobComment;

		#endregion

		public MachineTreeViewModel CalculationTabVisualizerViewModel
		{
			get { return _calculationTabVisualizerViewModel; }
			set
			{
				_calculationTabVisualizerViewModel = value;
				OnPropertyChanged("CalculationTabVisualizerViewModel");
			}
		}

		/// <summary>
		/// Recreated by every InitializeVisualizers call; the previous instance is removed from
		/// World3D and disposed first.
		/// </summary>
		public Simulator CalculationTabSimulator { get; private set; }
		/// <summary>
		/// Not assigned in this class; it is returned by the CalculationTabGetBlankInfoVisualizer
		/// message, handed to the displayer in StartRefresh and disposed through a SceneViewer
		/// cast.
		/// </summary>
		public SimulatorVisualizer CalculationTabVisualizer { get; set; }

		public DentalCAM.ViewModels.Module.Blank Blank
		{
			get { return _blank; }
			set
			{
				_blank = value;
				OnPropertyChanged("Blank");
			}
		}

		public bool IsViewerEnabled
		{
			get { return _isViewerEnabled; }
			set
			{
				_isViewerEnabled = value;
				OnPropertyChanged("IsViewerEnabled");
			}
		}

		public JobViewModel CurrentJobViewModel
		{
			get { return _currentJobViewModel; }
			set
			{
				_currentJobViewModel = value;
				OnPropertyChanged("CurrentJobViewModel");
			}
		}

		public string JobID
		{
			get { return _jobID; }
			set
			{
				_jobID = value;
				OnPropertyChanged("JobID");
			}
		}

		public Visibility CurrentJobVisibility
		{
			get { return _currentJobVisibility; }
			set
			{
				_currentJobVisibility = value;
				OnPropertyChanged("CurrentJobVisibility");
			}
		}

		public bool IsIonJobOptionChecked
		{
			get { return _isIonJobOptionChecked; }
			set
			{
				_isIonJobOptionChecked = value;
				OnPropertyChanged("IsIonJobOptionChecked");
			}
		}

		public bool IsWetJobOptionChecked
		{
			get { return _isWetJobOptionChecked; }
			set
			{
				_isWetJobOptionChecked = value;
				OnPropertyChanged("IsWetJobOptionChecked");
			}
		}

		public Visibility IonJobVisibility
		{
			get { return _ionJobVisibility; }
			set
			{
				_ionJobVisibility = value;
				OnPropertyChanged("IonJobVisibility");
			}
		}
		public Visibility WetJobVisibility
		{
			get { return _wetJobVisibility; }
			set
			{
				_wetJobVisibility = value;
				OnPropertyChanged("WetJobVisibility");
			}
		}


		public string Scaling
		{
			get { return _scaling; }
			set { _scaling = value;
				OnPropertyChanged("Scaling");
			}
		}

		public string MaterialType
		{
			get { return _materialType; }
			set { _materialType = value;
				OnPropertyChanged("MaterialType");
			}
		}

		public string JobComment
		{
			get { return _jobComment; }
			set { _jobComment = value;
				OnPropertyChanged("JobComment");
			}
		}

		#region Commands

		public DelegateCommand JobBackPressedCommand { get; private set; }

		/// <summary>
		/// This and the next three properties read and write the active shape of Blank. The getters
		/// yield null while Blank is null, but the setters dereference Blank and so require it to
		/// be set.
		/// </summary>
		public String Color
		{
			get { return Blank?.GetShape(Blank.ActiveShapeIndex).Color; }
			set
			{
				Blank.GetShape(Blank.ActiveShapeIndex).Color = value;
				OnPropertyChanged("Color");
			}
		}

		public short? NumberOfColoredLayers
		{
			get { return Blank?.GetShape(Blank.ActiveShapeIndex).NumberOfColoredLayers; }
			set
			{
				// Assigning null throws, because .Value is read.
				Blank.GetShape(Blank.ActiveShapeIndex).NumberOfColoredLayers = value.Value;
				OnPropertyChanged("NumberOfColoredLayers");
			}
		}

		public String Diameter
		{
			get { return Blank?.GetShape(Blank.ActiveShapeIndex).Diameter; }
			set
			{
				Blank.GetShape(Blank.ActiveShapeIndex).Diameter = value;
				OnPropertyChanged("Diameter");
			}
		}

		public float? BlankHeight
		{
			get { return Blank?.GetShape(Blank.ActiveShapeIndex).BlankHeight; }
			set
			{
				// Assigning null throws at the cast to float.
				Blank.GetShape(Blank.ActiveShapeIndex).BlankHeight = (float)value;
				OnPropertyChanged("BlankHeight");
			}
		}

		public DelegateCommand CalculateJobButtonPressedCommand { get; private set; }
		#endregion

		public CalculationTabViewModel(FrameworkElement residualMaterialTab)
		{
			this.residualMaterialTab = residualMaterialTab;
			// Each handler is keyed by its message name, and these names are what other components
			// send to reach this instance.
			Mediator.Instance.Register("CalculationTabViewModelAssignResidualStartRefresh", new Action<object>((parameter) =>
			{
				StartRefresh(parameter);
			}));

			Mediator.Instance.Register("CalculationTabViewModelCreateNewJob", new Func<object, object>((parameter) =>
			{
				// Builds a new JobViewModel from the parameter's string form, makes it the current
				// job and returns it to the sender.
				Object _return = CurrentJobViewModel = new JobViewModel(parameter.ToString());
				return _return;
			}));

			Mediator.Instance.Register("CalculationTabViewModel.SetNumberOfCycles", new Func<object, object>((parameter) =>
			{
				// Throws if no job has been created through CalculationTabCreateNewJob yet.
				var _ret =  CurrentJobViewModel.ProgressBarNumberOfSegments = Convert.ToInt32(parameter);
				return _ret;
			}));

			Mediator.Instance.Register("CalculationTabGetBlankInfoVisualizer", new Func<object, object>((parameter) =>
			{
				return CalculationTabVisualizer;
			}));

			Mediator.Instance.Register("CalculationTabGetBlankInfoSimulator", new Func<object, object>((parameter) =>
			{
				return CalculationTabSimulator;
			}));

			Mediator.Instance.Register("CalculationTabIsViewerEnabledUpdated", new Func<object, object>((parameter) =>
			{
				bool value =  IsViewerEnabled = Convert.ToBoolean(parameter);
				return value;
			}));

			// Does nothing while the visualizer is null.
			Mediator.Instance.Register("CalculationTabDisposeVisualizer", new Action<object>((parameter) =>
			{
				((SceneViewer)CalculationTabVisualizer)?.Dispose();
			}));

			Mediator.Instance.Register("CalculationTabGetBlank", new Func<object, object>((parameter) =>
			{
				return Blank;
			}));

			#region setInitializeVisualizers
			Mediator.Instance.Register("CalculationTabInitializeVisualizers", new Action<object>((parameter) =>
			{
				InitializeVisualizers();
			}));
			#endregion

			Mediator.Instance.Register("SetToolPathProgressBarValue", new Action<object>((parameter) =>
			{
				// Like the cycle handler, this needs CurrentJobViewModel to be set.
				CurrentJobViewModel.ProgressBarValue = Convert.ToInt32(parameter);
			}));

            #region CalculationTabCurrentJobViewModel
            Mediator.Instance.Register("CalculationTabCurrentJobViewModel", new Func<object, object>((parameter) =>
			{
				return CurrentJobViewModel;
			}));
			#endregion

			#region CalculationTabCurrentJobVisibility
			Mediator.Instance.Register("CalculationTabCurrentJobVisibility", new Func<object, object>((parameter) =>
			{
				Object _return = CurrentJobVisibility = (Visibility)parameter;
				return _return;
			}));
			#endregion

			#region CalculationTabClearVisualizer
			// This handler and the next two forward to the residual-material tab and return its
			// reply to the caller.
			Mediator.Instance.Register("CalculationTabClearVisualizer", new Func<object, object>((parameter) =>
			{
				Object _return = Mediator.Instance.Send("ResidualMaterialJobDisplayerClearVisualizer", (FrameworkElement)residualMaterialTab);
				return _return;
			}));
			#endregion

			#region CalculationTabHaltRefresh
			Mediator.Instance.Register("CalculationTabHaltRefresh", new Func<object, object>((parameter) =>
			{
				Object _return = Mediator.Instance.Send("ResidualMaterialHaltRefresh", (FrameworkElement)residualMaterialTab);
				return _return;
			}));
			#endregion

			#region CalculationTabAllowRefresh
			Mediator.Instance.Register("CalculationTabAllowRefresh", new Func<object, object>((parameter) =>
			{
				Object _return = Mediator.Instance.Send("ResidualMaterialAllowRefresh", (FrameworkElement)residualMaterialTab);
				return _return;
			}));
			#endregion

			#region Commands
			JobBackPressedCommand = new DelegateCommand((parameter) =>
			{
				OnJobBackPressed();
			});
			#endregion

			// The current job stays hidden until a CalculationTabCurrentJobVisibility message
			// changes it.
			CurrentJobVisibility =  Visibility.Collapsed;
		}

		#region Button event handlers

		private void OnJobBackPressed()
		{
			Mediator.Instance.Send("SetJobTabJobQueueVisibility", true);
		}

		#endregion

		/// <summary>
		/// Tears down the tree view model and simulator before building new ones. The old
		/// simulator's objects are destroyed in World3D before it is disposed, and the new
		/// simulator gets a fresh machine definition node before the tree view model and World3D
		/// object list are built from it.
		/// </summary>
		public void InitializeVisualizers()
		{
			if (CalculationTabVisualizerViewModel != null)
			{
				CalculationTabVisualizerViewModel.Dispose();
				CalculationTabVisualizerViewModel = null;
			}

			if (CalculationTabSimulator != null)
			{
				World3D.Instance.DestroyObjectList(CalculationTabSimulator);
				CalculationTabSimulator.Dispose();
				CalculationTabSimulator = null;
			}

			CalculationTabSimulator = new Simulator();
			CalculationTabSimulator.MachineDefinition = CalculationTabSimulator.NodeFactory.CreateMachineDefinitionNode();
			CalculationTabVisualizerViewModel = new MachineTreeViewModel(CalculationTabSimulator);

			World3D.Instance.InitializeObjectList(CalculationTabSimulator);
		}

		/// <summary>
		/// The parameter is a job save folder path. The simulator is rebuilt even when that folder
		/// does not exist, and in that case nothing else happens.
		/// </summary>
		private void StartRefresh(object parameter)
		{
			InitializeVisualizers();
			string savePath = parameter.ToString();
			if (System.IO.Directory.Exists(savePath))
			{
				// Requires CurrentJobViewModel to be set.
				Blank = CurrentJobViewModel.Job.Blank;
				GlobalV.Mp.SetCalculationMachine(OEM.Instance.GetSeriesIndex(Blank.MachineType));

				Blank.Shape blankShape = Blank.GetShape(Blank.ActiveShapeIndex);

				InitializeIonAndWetJobParameters(blankShape, Blank.MachineType);

				// The tool-area button is disabled when MaterialIsPreFabAb returns 1 for the
				// blank's material (queried with -1) and enabled otherwise.
				Mediator.Instance.Send("PropertiesUpdateIsToolAreaButtonEnabled", (Module.Material.MaterialIsPreFabAb(Blank.GetMaterialID(-1)) == 1 ? false : true));

				// The shape-backed properties have no fields of their own, so bound views only see
				// the new Blank through these notifications.
				OnPropertyChanged("Diameter");
				OnPropertyChanged("BlankHeight");
				OnPropertyChanged("Color");
				OnPropertyChanged("NumberOfColoredLayers");
				// The first scaling is formatted with the OEM decimal count. For a multi-scaling
				// shape the second and third scalings are appended with spaces, so values
				// formatted as 1.25, 1.24 and 1.26 give "1.25 1.24 1.26".
				Scaling = (Format.GAS(blankShape.Scalings[0], OEM.Instance.OEM_AnzDecScal()));
				if (blankShape.IsMultiScaling)
				{
					Scaling += (" " + Format.GAS(blankShape.Scalings[1], OEM.Instance.OEM_AnzDecScal()) + " " + Format.GAS(blankShape.Scalings[2], OEM.Instance.OEM_AnzDecScal()));
				}
				MaterialType = (Module.Material.GetMaterialName(Module.Material.GetMaterialIndex(blankShape.MaterialID)));
				JobComment = (Mediator.Instance.Send("PropertiesGetJobComment"))?.ToString();

				Mediator.Instance.Send("ResidualMaterialJobDisplayerSetSimulator", new object[] { residualMaterialTab, CalculationTabSimulator });
				Mediator.Instance.Send("ResidualMaterialJobDisplayerSetSimulatorVisualizer", new object[] { residualMaterialTab, CalculationTabVisualizer });
				Mediator.Instance.Send("ResidualMaterialJobDisplayerSetBlank", new object[] { residualMaterialTab, Blank });

				// The job number is the text after the last "job_", so a path ending in job_3
				// gives 3. Any non-numeric rest throws.
				int dejobValue = Convert.ToInt32(savePath.Substring(savePath.LastIndexOf("job_") + "job_".Length));
				// BD.json is read from two folders above the save path.
				DentalCAM.ViewModels.Module.Blank JSONblank = Newtonsoft.Json.JsonConvert.DeserializeObject<DentalCAM.ViewModels.Module.Blank>((Utils.IOStreamHelper.ReadAllText(savePath + "\\..\\..\\BD.json")));
				string absolutePath = string.Empty;
				// A 1-based number within range selects that entry, so 3 with five folders gives
				// index 2. Zero, negative or too large numbers fall back to the last absolute
				// folder.
				if(dejobValue >= 1 && dejobValue - 1 < JSONblank.CalculatedJobsFolders.Count)
				{
					absolutePath = JSONblank.CalculatedJobsFolders[dejobValue - 1];
				}
				else
				{
					absolutePath = JSONblank.CalculatedJobsFoldersAbsolute.Last();
				}
				// Throws if the path has fewer than six characters.
				JobID = absolutePath.Substring(absolutePath.Length - 6);
				// Order matters: the calculation bar is refreshed, the visualizer is cleared, the
				// blank is drawn, and only then does the repeated refresh start.
				Mediator.Instance.Send("CalculationTabRefreshCalculationBarViewModel");
				Mediator.Instance.Send("ResidualMaterialJobDisplayerClearVisualizer", (FrameworkElement)residualMaterialTab);
				Mediator.Instance.Send("ResidualMaterialDisplayBlank", (FrameworkElement)residualMaterialTab);
				Mediator.Instance.Send("ResidualMaterialJobDisplayerRefreshUntilCalculationEnds", (FrameworkElement)residualMaterialTab);
			}
		}

		/// <summary>
		/// Both options start visible with their checked state taken from the shape. The series
		/// index then hides some of them: 12 and 20 hide both, 18 hides only wet, and the other
		/// listed indices hide only ion.
		/// </summary>
		private void InitializeIonAndWetJobParameters(Blank.Shape shape, string machineName)
		{
			IonJobVisibility = Visibility.Visible;
			WetJobVisibility = Visibility.Visible;

			IsIonJobOptionChecked = shape.IsIonJob;
			IsWetJobOptionChecked = shape.IsWetJob;

			short machineIndex = OEM.Instance.GetSeriesIndex(machineName);
			switch (machineIndex)
			{
				case 8:
				case 9:
				case 10:
				case 11:
				case 15:
				case 21:
				case 25:
				case 26:
					IonJobVisibility = Visibility.Collapsed;
					break;
				case 12:
				case 20:
					IonJobVisibility = Visibility.Collapsed;
					WetJobVisibility = Visibility.Collapsed;
					break;
				case 18:
					WetJobVisibility = Visibility.Collapsed;
					break;
				default:
					break;
			}
		}
	}
}
