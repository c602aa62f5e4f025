/*
 * Backs a window that previews one STL mesh and lets the user pick a machining indication and the
 * carving and drilling options. The indication list and the starting index come from Dialog when
 * the view model is built. ImportSTL then loads a mesh into STLViewVisualizer and replaces any
 * earlier preview. STLViewVisualizer is never created here, so it has to be set before ImportSTL
 * or any command uses it. Size, render and zoom commands from the view drive the camera. The
 * recommended-settings flag ties the two checkboxes to the values FP gives for the selected
 * indication, and a mediator message disposes the mesh and the visualizer.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows;
using System;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSimVisualization;
using Unclassified.TxLib;
using Path = System.IO.Path;

namespace DentalCAM.ViewModels
{
  /// <summary>
  /// ViewModel for the custom STL selection window (STLSelectionWindow.xaml)
  /// </summary>
  public class STLSelectionViewModel : ViewModelBase
  {
    private List<string> _fullMachiningStrategiesList;
    private string _STLName;
    private Brush _machiningIndicationBorderBrush;
    private Brush _selectedItemForeground;
    private List<string> _machiningStrategyTypeList;
    private string _selectedMachiningStrategyType;
    private int _machiningStrategiesSelectedIndex;
    /// <summary>
    /// Starting display text, written with a comma as the decimal separator; only the property
    /// setter replaces it.
    /// </summary>
    private string _height = "10,2 mm";
    private string _material = "Zirconia";
    private bool _isUseRecommendedSettingsActivated;
    private bool _isCalculateCarvingActivated;
    private bool _isCalculateDrillingActivated;
    private int _zoomSliderValue;
    private Visibility _additionalParametersPanelVisibility;

    #region Properties

    /// <summary>
    /// Carries the dialog outcome: false after close, true after save.
    /// </summary>
    public bool MyReply { get; set; } = false;
    public SimulatorVisualizer STLViewVisualizer { get; set; }
    public MeshRenderable MeshRenderable { get; set; }
    public int ViewerWidth { get; set; }

    public int ViewerHeight { get; set; }

    public string STLName
    {
      get => _STLName;
      set
      {
        _STLName = value;
        OnPropertyChanged();
      }
    }

    public string Height
    {
      get => _height;
      set
      {
        _height = value;
        OnPropertyChanged();
      }
    }

    public string Material
    {
      get => _material;
      set
      {
        _material = value;
        OnPropertyChanged();
      }
    }

    public Brush MachiningIndicationBorderBrush
    {
      get => _machiningIndicationBorderBrush;
      set
      {
        _machiningIndicationBorderBrush = value;
        OnPropertyChanged();
      }
    }

    public Brush SelectedItemForeground
    {
      get => _selectedItemForeground;
      set
      {
        _selectedItemForeground = value;
        OnPropertyChanged();
      }
    }

    public List<string> MachiningStrategyTypeList
    {
      get => _machiningStrategyTypeList;
      set
      {
        _machiningStrategyTypeList = value;
        OnPropertyChanged();
      }
    }

    public string SelectedMachiningStrategyType
    {
      get => _selectedMachiningStrategyType;
      set
      {
        _selectedMachiningStrategyType = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// An index of -1 means no indication is chosen: the border and item text turn red and
    /// SelectedMachiningStrategyType is replaced by a localized prompt. Any other index restores a
    /// gray border and black text but leaves the type text as it is. The brush and text
    /// notifications are raised before this property's own.
    /// </summary>
    public int MachiningStrategiesSelectedIndex
    {
      get => _machiningStrategiesSelectedIndex;
      set
      {
        _machiningStrategiesSelectedIndex = value;
        if (MachiningStrategiesSelectedIndex == -1)
        {
          MachiningIndicationBorderBrush = Brushes.Red;
          SelectedItemForeground = Brushes.Red;
          SelectedMachiningStrategyType = Tx.T("STLSelectionWindow.SelectIndication");
        }
        else
        {
          MachiningIndicationBorderBrush = Brushes.Gray;
          SelectedItemForeground = Brushes.Black;
        }

        OnPropertyChanged();
      }
    }

    /// <summary>
    /// While true, the carving and drilling checkboxes follow the indication's recommended values
    /// (see UpdateRecommendedSettings); UpdateRecommendedSettingsStatus recomputes it from the
    /// current checkboxes.
    /// </summary>
    public bool IsUseRecommendedSettingsActivated
    {
      get => _isUseRecommendedSettingsActivated;
      set
      {
        _isUseRecommendedSettingsActivated = value;
        OnPropertyChanged();
      }
    }

    public bool IsCalculateCarvingActivated
    {
      get => _isCalculateCarvingActivated;
      set
      {
        _isCalculateCarvingActivated = value;
        OnPropertyChanged();
      }
    }

    public bool IsCalculateDrillingActivated
    {
      get => _isCalculateDrillingActivated;
      set
      {
        _isCalculateDrillingActivated = value;
        OnPropertyChanged();
      }
    }

    public int ZoomSliderValue
    {
      get => _zoomSliderValue;
      set
      {
        _zoomSliderValue = value;
        OnPropertyChanged();
      }
    }

    public Visibility AdditionalParametersPanelVisibility
    {
      get => _additionalParametersPanelVisibility;
      set
      {
        _additionalParametersPanelVisibility = value;
        OnPropertyChanged();
      }
    }

    #endregion Properties

    #region Commands

    public DelegateCommand ZoomSliderValueChangedCommand { get; private set; }
    public DelegateCommand SimulatorVisualizerSizeChangedCommand { get; private set; }
    public DelegateCommand CloseButtonPressedCommand { get; private set; }
    public DelegateCommand SaveSettingsButtonPressedCommand { get; private set; }
    public DelegateCommand MachiningStrategySelectionChangedCommand { get; private set; }
    public DelegateCommand ArrowDownMouseDownCommand { get; private set; }
    public DelegateCommand WindowContentRenderedCommand { get; private set; }
    public DelegateCommand UseRecommendedSettingsButtonPressedCommand { get; private set; }

    #endregion Commands

    public STLSelectionViewModel()
    {
      _fullMachiningStrategiesList = new List<string>();
      MachiningStrategyTypeList = new List<string>();
      // 100 is the neutral position: the zoom command passes 1 − (100/100 − 1) = 1.0.
      ZoomSliderValue = 100;
      SimulatorVisualizerSizeChangedCommand = new DelegateCommand(parameter => { OnSimulatorVisualizerSizeChanged(parameter); });
      WindowContentRenderedCommand = new DelegateCommand(parameter => { OnWindowContentRendered(); });
      // The factor is 2 − slider/100, so it moves opposite to the slider: 150 gives 0.5 and 50
      // gives 1.5.
      ZoomSliderValueChangedCommand = new DelegateCommand(parameter => { Viewer.Zoom(STLViewVisualizer, 1.0f - ((ZoomSliderValue / 100.0f) - 1.0f), true); });
      CloseButtonPressedCommand = new DelegateCommand(parameter => { OnCloseButtonPressed(); });
      SaveSettingsButtonPressedCommand = new DelegateCommand(parameter => { OnSaveButtonPressed(); });
      // Changing the indication and pressing the recommended-settings button share one handler,
      // which does nothing unless IsUseRecommendedSettingsActivated is true.
      MachiningStrategySelectionChangedCommand = new DelegateCommand(parameter => { UpdateRecommendedSettings(); });
      UseRecommendedSettingsButtonPressedCommand = new DelegateCommand(parameter => { UpdateRecommendedSettings(); });
      ArrowDownMouseDownCommand = new DelegateCommand(parameter =>
      {
        // Same padding and top orthographic view as when the window content is first rendered.
        STLViewVisualizer.SetPadding(new Padding(10, 10, 10, 10));
        STLViewVisualizer.SetCameraAngle(CameraAngleFlags.ORTHOTOP, true);
      });

      // DisposeVisualizer runs whenever this mediator message is posted.
      Mediator.Instance.Register("STLSelectionDisposeVisualizer", DisposeVisualizer);

      // Runs after the commands exist; it fills the indication list and sets the index, which also
      // sets the brushes and possibly the prompt text.
      DefineImpTypes();
    }

    public void DefineImpTypes()
    {
      // The old list is emptied, then a new list is assigned; the new reference makes the property
      // raise its change notification, so bindings pick up the new names.
      MachiningStrategyTypeList.Clear();
      _fullMachiningStrategiesList.Clear();

      MachiningStrategyTypeList = new List<string>(Dialog.GetIndicationNames());

      // The stored indication id is turned into a position in the name list; if that gives -1, the
      // index setter shows the red prompt state.
      MachiningStrategiesSelectedIndex = Dialog.GetIndicationIndex(Dialog.GetSelectedIndicationId());
    }

    /// <summary>
    /// The selected index is recomputed from the shown name before loading. The extension check
    /// ignores case, so a name ending in ".STL" is read as well.
    /// </summary>
    public void ImportSTL(string fileName)
    {
      // This runs before the extension test, so it happens even when the file is not an STL.
      MachiningStrategiesSelectedIndex = FP.GetIndicationIndexFromName(SelectedMachiningStrategyType);

      if (string.Equals(Path.GetExtension(fileName), ".stl", StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          // The previous mesh is removed and disposed first, so a failed read leaves the preview
          // empty instead of still showing the old file.
          ClearPreview();
          // Only a return value of 1 counts as a successful read; the first out value is discarded
          // and only the mesh is used.
          if (MW_DataGen.ReadSTL(fileName, out var _, out var mwMesh) == 1)
          {
            MeshRenderable = new MeshRenderable(mwMesh);
            // The face colour copies the colour World3D gives to WorkS0 at index 0, built from its
            // R, G and b fields.
            World3D.ColSet toothColor = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkS0, 0);
            MeshRenderable.FaceColor = System.Drawing.Color.FromArgb(toothColor.R, toothColor.G, toothColor.b);
            STLViewVisualizer.AddRenderable(MeshRenderable);
          }
        }
        catch
        {
          // ignored
        }
      }
    }

    void InitializeViewerCamera()
    {
      // Width and height stay 0 until the first size-changed command arrives, and the camera is
      // left alone until then; the later of content-rendered and size-changed is the call that
      // sets it.
      if (ViewerWidth <= 0 || ViewerHeight <= 0)
        return;

      STLViewVisualizer.SetCameraAngle(CameraAngleFlags.ORTHOTOP, true);
    }

    void ClearPreview()
    {
      if (MeshRenderable == null)
        return;

      STLViewVisualizer.RemoveRenderable(MeshRenderable);
      MeshRenderable.Dispose();
      MeshRenderable = null;
    }

    void OnWindowContentRendered()
    {
      STLViewVisualizer.SetPadding(new Padding(10, 10, 10, 10));
      InitializeViewerCamera();
    }

    void OnSimulatorVisualizerSizeChanged(object parameter)
    {
      // The parameter must be an object array with the width at [0] and the height at [1];
      // Convert.ToInt32 rounds fractional sizes, so 412.6 becomes 413.
      var parameters = (object[])parameter;
      ViewerWidth = Convert.ToInt32(parameters[0]);
      ViewerHeight = Convert.ToInt32(parameters[1]);
      InitializeViewerCamera();
    }

    void OnCloseButtonPressed()
    {
      // Close reports false. After resetting to the top view, it writes a bitmap of the preview
      // with a transparent background to STLimp\PmVS.bmp under the user data path.
      MyReply = false;
      STLViewVisualizer.SetCameraAngle(CameraAngleFlags.ORTHOTOP, true);
      Viewer.SaveToBitmap(STLViewVisualizer, ApplicationInfo.UserDataPath + @"\STLimp\PmVS.bmp", System.Drawing.Color.Transparent, 0);
    }

    /// <summary>
    /// With no indication chosen the flag is forced on. Otherwise it is on only if both checkboxes
    /// match the indication's values. Example: FP gives 1 for carving and 0 for drilling, and both
    /// boxes are checked; carving matches (1 = 1) but drilling does not (0 ≠ 1), so the flag turns
    /// off.
    /// </summary>
    public void UpdateRecommendedSettingsStatus()
    {
      if (MachiningStrategiesSelectedIndex == -1)
      {
        IsUseRecommendedSettingsActivated = true;
        return;
      }

      // The selected index is used directly in the id list, so the ids must be in the same order
      // as the names from GetIndicationNames.
      var selectedId = Dialog.GetIndicationIds()[MachiningStrategiesSelectedIndex];
      bool isRecommendedCarving = FP.CheckTypForPassung(selectedId) == Convert.ToByte(IsCalculateCarvingActivated);
      bool isRecommendedDrilling = FP.CheckTypForBohrung(selectedId) == Convert.ToByte(IsCalculateDrillingActivated);
      IsUseRecommendedSettingsActivated = isRecommendedCarving && isRecommendedDrilling;
    }

    void UpdateRecommendedSettings()
    {
      if (IsUseRecommendedSettingsActivated == false)
        return;

      if (MachiningStrategiesSelectedIndex == -1)
      {
        IsCalculateDrillingActivated = true;
        IsCalculateCarvingActivated = true;
        return;
      }

      var selectedId = Dialog.GetIndicationIds()[MachiningStrategiesSelectedIndex];
      // Only a value of exactly 1 from FP checks a box; any other value clears it.
      IsCalculateCarvingActivated = FP.CheckTypForPassung(selectedId) == 1;
      IsCalculateDrillingActivated = FP.CheckTypForBohrung(selectedId) == 1;
    }

    void OnSaveButtonPressed()
    {
      // Save only records true here; it neither closes the window nor stores any setting.
      MyReply = true;
    }

    private void DisposeVisualizer(object parameter)
    {
      // The mesh may be null if no STL was loaded. The visualizer is disposed without a check, so
      // nothing in this class may use it after the message.
      MeshRenderable?.Dispose();
      STLViewVisualizer.Dispose();
    }
  }
}
