/*
 * Backs the bar-setting panel: it holds the close-bar diameter and angle values with their slider
 * ranges and visibilities, the bar type index, the finishing-option visibilities and the state of
 * the small side visualizer. Other modules drive it only through Mediator messages, which set
 * ranges, values and visibilities or read back current values; the handlers are registered once in
 * the constructor of this singleton. Diameter and angle changes are echoed outward through
 * Mediator. View commands store the values into material parameters and regenerate the bar through
 * StegUtils, switch the mouse to bar placement, and forward mouse events on the small visualizer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels
{
  public class STLEditSetBarsViewModel : ViewModelBase
  {
    /// <summary>
    /// Filled by BarVisualizerSizeChanged; neither size property raises change notification, so
    /// bindings on them are not refreshed.
    /// </summary>
    public double BarVisualizerWidth { get; set; }

    public double BarVisualizerHeight { get; set; }

    private Visibility _barsFinishingNoneVisibility;
    /// <summary>
    /// Has no inbound setter message here, so it keeps the enum default Visible unless set
    /// directly; it is only read through MainGetBarsFinishingNoneVisibility.
    /// </summary>
    public Visibility BarsFinishingNoneVisibility
    {
      get { return _barsFinishingNoneVisibility; }
      set { _barsFinishingNoneVisibility = value; OnPropertyChanged("BarsFinishingNoneVisibility"); }
    }

    private Visibility _barsFinishingReduceVisibility;
    public Visibility BarsFinishingReduceVisibility
    {
      get { return _barsFinishingReduceVisibility; }
      set { _barsFinishingReduceVisibility = value; OnPropertyChanged("BarsFinishingReduceVisibility"); }
    }

    private Visibility _barsFinishingRemoveVisibility;
    public Visibility BarsFinishingRemoveVisibility
    {
      get { return _barsFinishingRemoveVisibility; }
      set { _barsFinishingRemoveVisibility = value; OnPropertyChanged("BarsFinishingRemoveVisibility"); }
    }

    private bool _isSettingBarsViewerEnabled;
    public bool IsSettingBarsViewerEnabled
    {
      get => _isSettingBarsViewerEnabled;
      set { _isSettingBarsViewerEnabled = value; OnPropertyChanged("IsSettingBarsViewerEnabled"); }
    }

    private Visibility _isSettingBarsViewerVisible;
    public Visibility IsSettingBarsViewerVisible
    {
      get => _isSettingBarsViewerVisible;
      set { _isSettingBarsViewerVisible = value; OnPropertyChanged("IsSettingBarsViewerVisible"); }
    }

    private decimal _closeBarDiameterValue;
    public decimal CloseBarDiameterValue
    {
      get => _closeBarDiameterValue;
      // Every assignment, including one arriving from the
      // STLEditSetBarsCloseBarDiameterValueUpdated message, is forwarded through Mediator before
      // the UI is notified. The value is not clamped to CloseBarDiameterMinimum/Maximum here.
      set { _closeBarDiameterValue = value; Mediator.Instance.Send("ExternUICloseBarDiameterValueUpdated", _closeBarDiameterValue); OnPropertyChanged("CloseBarDiameterValue"); }
    }

    private decimal _barDiameterAngleValue;
    public decimal BarDiameterAngleValue
    {
      get => _barDiameterAngleValue;
      // Same echo pattern as CloseBarDiameterValue: the new angle goes out through Mediator first,
      // then the binding is notified.
      set { _barDiameterAngleValue = value; Mediator.Instance.Send("ExternUiBarDiameterAngleValueUpdated", _barDiameterAngleValue); OnPropertyChanged("BarDiameterAngleValue"); }
    }

    private decimal _closeBarDiameterMinimum;
    public decimal CloseBarDiameterMinimum
    {
      get => _closeBarDiameterMinimum;
      set { _closeBarDiameterMinimum = value; OnPropertyChanged("CloseBarDiameterMinimum"); }
    }

    private decimal _closeBarDiameterMaximum;
    public decimal CloseBarDiameterMaximum
    {
      get => _closeBarDiameterMaximum;
      set { _closeBarDiameterMaximum = value; OnPropertyChanged("CloseBarDiameterMaximum"); }
    }

    /// <summary>
    /// Starts Hidden while the text field defaults to Visible (enum value 0), so slider and text
    /// begin in opposite states.
    /// </summary>
    private Visibility _closeBarSliderVisibility = Visibility.Hidden;
    public Visibility CloseBarSliderVisibility
    {
      get => _closeBarSliderVisibility;
      set
      {
        _closeBarSliderVisibility = value;
        // Slider and read-only text are kept mutually exclusive; Collapsed matches neither branch
        // and leaves the text visibility as it was.
        if (_closeBarSliderVisibility == Visibility.Visible)
          CloseBarDiameterTextVisibility = Visibility.Hidden;
        else if (_closeBarSliderVisibility == Visibility.Hidden)
          CloseBarDiameterTextVisibility = Visibility.Visible;

        OnPropertyChanged("CloseBarSliderVisibility");
      }
    }

    private Visibility _closeBarDiameterTextVisibility;
    public Visibility CloseBarDiameterTextVisibility
    {
      get => _closeBarDiameterTextVisibility;
      set { _closeBarDiameterTextVisibility = value; OnPropertyChanged("CloseBarDiameterTextVisibility"); }

    }

    private decimal _barDiameterAngleMinimum;
    public decimal BarDiameterAngleMinimum
    {
      get => _barDiameterAngleMinimum;
      set { _barDiameterAngleMinimum = value; OnPropertyChanged("BarDiameterAngleMinimum"); }
    }

    private decimal _barDiameterAngleMaximum;
    public decimal BarDiameterAngleMaximum
    {
      get => _barDiameterAngleMaximum;
      set { _barDiameterAngleMaximum = value; OnPropertyChanged("BarDiameterAngleMaximum"); }
    }

    private Visibility _barDiameterAngleSliderVisibility = Visibility.Hidden;
    public Visibility BarDiameterAngleSliderVisibility
    {
      get => _barDiameterAngleSliderVisibility;
      set
      {
        _barDiameterAngleSliderVisibility = value;
        // Same exclusivity rule as the close-bar slider: Hidden shows the text, Visible hides it,
        // Collapsed changes nothing.
        if (_barDiameterAngleSliderVisibility == Visibility.Hidden)
          BarDiameterAngleTextVisibility = Visibility.Visible;
        else if (_barDiameterAngleSliderVisibility == Visibility.Visible)
          BarDiameterAngleTextVisibility = Visibility.Hidden;

        OnPropertyChanged("BarDiameterAngleSliderVisibility");
      }
    }

    private Visibility _barDiameterAngleTextVisibility;
    public Visibility BarDiameterAngleTextVisibility
    {
      get => _barDiameterAngleTextVisibility;
      set { _barDiameterAngleTextVisibility = value; OnPropertyChanged("BarDiameterAngleTextVisibility"); }
    }

    private int _barTypeSelectedIndex;
    public int BarTypeSelectedIndex
    {
      get => _barTypeSelectedIndex;
      set { _barTypeSelectedIndex = value; OnPropertyChanged("BarTypeSelectedIndex"); }
    }

    /// <summary>
    /// All six commands are created in the constructor; BarVisualizerSizeChanged is handled by a
    /// plain event handler instead.
    /// </summary>
    public DelegateCommand BarSizeValueChangedCommand { get; private set; }
    public DelegateCommand BarTypeChangedCommand { get; private set; }
    public DelegateCommand SimulatorVisualizerBarsSizeChangedCommand { get; private set; }
    public DelegateCommand SettingBarsSmallVisualizerPressedCommand { get; private set; }
    public DelegateCommand SettingBarsSmallVisualizerReleasedCommand { get; private set; }
    public DelegateCommand SettingBarsSmallVisualizerMouseMovedCommand { get; private set; }


    // Singleton instance for ViewModel
    public static STLEditSetBarsViewModel Instance { get; private set; }

    /// <summary>
    /// Enforces the singleton: a second construction throws, because Instance is set by the first
    /// and not cleared anywhere shown.
    /// </summary>
    public STLEditSetBarsViewModel()
    {
      if (Instance != null)
      {
        throw new Exception("Cannot create multiple instances of STLEditSetBarsViewModel");
      }
      Instance = this;

      // Setter handlers assign through the public properties so change notification and any linked
      // side effects run, then return the assigned value. Convert.ToDecimal turns null into 0 and
      // throws on non-numeric input.
      Mediator.Instance.Register("STLEditSetBarsCloseBarDiameterMinimumUpdated", parameter =>
      {
        return CloseBarDiameterMinimum = Convert.ToDecimal(parameter);
      });

      Mediator.Instance.Register("STLEditSetBarsCloseBarDiameterMaximumUpdated", parameter =>
      {
        return CloseBarDiameterMaximum = Convert.ToDecimal(parameter);
      });

      // True shows the slider; false or null (Convert.ToBoolean gives false) hides it, which
      // through the setter shows the diameter text instead.
      Mediator.Instance.Register("STLEditSetBarsCloseBarDiameterVisibilityUpdated", parameter =>
      {
        return CloseBarSliderVisibility = Convert.ToBoolean(parameter) ? Visibility.Visible : Visibility.Hidden;
      });

      // Assigning here also triggers the outward ExternUICloseBarDiameterValueUpdated message from
      // the property setter.
      Mediator.Instance.Register("STLEditSetBarsCloseBarDiameterValueUpdated", (parameter) =>
      {
        CloseBarDiameterValue = Convert.ToDecimal(parameter);
      });

      Mediator.Instance.Register("STLEditSetBarsBarDiameterAngleMinimumUpdated", parameter =>
      {
        return BarDiameterAngleMinimum = Convert.ToDecimal(parameter);
      });

      Mediator.Instance.Register("STLEditSetBarsBarDiameterAngleMaximumUpdated", parameter =>
      {
        return BarDiameterAngleMaximum = Convert.ToDecimal(parameter);
      });

      Mediator.Instance.Register("STLEditSetBarsBarDiameterAngleVisibilityUpdated", parameter =>
      {
        return BarDiameterAngleSliderVisibility = Convert.ToBoolean(parameter) ? Visibility.Visible : Visibility.Hidden;
      });

      Mediator.Instance.Register("STLEditSetBarsBarDiameterAngleValueUpdated", (parameter) =>
      {
        BarDiameterAngleValue = Convert.ToDecimal(parameter);
      });


      // Only Reduce and Remove visibility can be set by message; None is read-only from outside.
      Mediator.Instance.Register("MainBarsFinishingReduceVisibilityUpdated", parameter =>
      {
        return BarsFinishingReduceVisibility = Convert.ToBoolean(parameter) ? Visibility.Visible : Visibility.Hidden;
      });

      Mediator.Instance.Register("MainBarsFinishingRemoveVisibilityUpdated", parameter =>
      {
        return BarsFinishingRemoveVisibility = Convert.ToBoolean(parameter) ? Visibility.Visible : Visibility.Hidden;
      });

      Mediator.Instance.Register("MainGetBarsFinishingNoneVisibility", parameter =>
      {
        return BarsFinishingNoneVisibility;
      });

      Mediator.Instance.Register("MainGetBarsFinishingReduceVisibility", parameter =>
      {
        return BarsFinishingReduceVisibility;
      });

      Mediator.Instance.Register("MainGetBarsFinishingRemoveVisibility", parameter =>
      {
        return BarsFinishingRemoveVisibility;
      });

      Mediator.Instance.Register("STLEditSetBarsBarTypeUpated", (parameter) =>
      {
        // Indices above 2 fall back to 0, e.g. 5 becomes 0 and 2 stays 2; values at or below 2,
        // including negatives, pass through unchanged.
        BarTypeSelectedIndex = Convert.ToInt32(parameter) <= 2 ? Convert.ToInt32(parameter) : 0;
      });

      Mediator.Instance.Register("MainGetCloseBarDiameterValue", parameter =>
      {
        return CloseBarDiameterValue;
      });

      Mediator.Instance.Register("MainGetBarDiameterAngleValue", parameter =>
      {
        return BarDiameterAngleValue;
      });


      SettingBarsSmallVisualizerPressedCommand = new DelegateCommand(parameter => { OnSettingBarsSmallVisualiserPressed(parameter); });
      SettingBarsSmallVisualizerReleasedCommand = new DelegateCommand(parameter => { OnSettingBarsSmallVisualiserReleased(parameter); });
      SettingBarsSmallVisualizerMouseMovedCommand = new DelegateCommand(parameter => { OnSettingBarsSmallVisualizerMouseMoved(parameter); });

      // The parameter must be a boxed Visibility; any other type makes the cast throw.
      Mediator.Instance.Register("SetSideBarVisulizerVisibility", (parameter) =>
      {
        IsSettingBarsViewerVisible = (Visibility)parameter;
      });

      Mediator.Instance.Register("IsSideBarVisulizerVisible", (parameter) =>
      {
        // Reports true only for Visible; both Hidden and Collapsed count as not visible.
        return IsSettingBarsViewerVisible == Visibility.Visible;
      });

      Mediator.Instance.Register("SetIsSettingBarsViewerEnabled", (parameter) =>
      {
        // The parameter must be a boxed bool; null or another type makes the unboxing cast throw.
        return IsSettingBarsViewerEnabled = (bool)parameter;
      });

      Mediator.Instance.Register("IsSettingBarsViewerEnabled", (parameter) =>
      {
        return IsSettingBarsViewerEnabled;
      });


      BarSizeValueChangedCommand = new DelegateCommand(parameter => { OnBarSizeValueChanged(); });
      BarTypeChangedCommand = new DelegateCommand(parameter =>
      {
        // Writes the current selected index into the global default bar type, then puts the mouse
        // into bar placement mode.
        GlobalV.S[(int)ParameterAddresses.HK.Set.Bar.DefaultType].SetValue(BarTypeSelectedIndex);
        Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.SetBar);
      });

      // Starts Collapsed, so IsSideBarVisulizerVisible answers false until a
      // SetSideBarVisulizerVisibility message arrives.
      IsSettingBarsViewerVisible = Visibility.Collapsed;
    }

    private void OnBarSizeValueChanged()
    {
      // Does nothing unless a blank exists and a material with ID above 0 is chosen.
      if (Nesting.GetBlank() != null && Nesting.GetMaterialID() > 0)
      {
        // Material parameters are stored only when a work is selected (SelWork above 0); the bar
        // is regenerated even without one.
        if (Mousecontrol.Instance.SelWork > 0)
        {
          int index = Convert.ToInt32(GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork).GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
          // Converts the reference point to a shape index by subtracting one from positive values:
          // 3 selects shape 2, while 0 stays 0.
          if (index > 0) index -= 1;
          // Diameter and angle are stored as floats in the material entry found from that shape's
          // material ID, under the Bar_D and Bar_A parameters.
          Material.SetMSP(Material.GetMaterialIndex(Nesting.GetBlank().GetShape(index).MaterialID), ParameterAddresses.HK.Set.MS.Bar_D, Convert.ToSingle(CloseBarDiameterValue));
          Material.SetMSP(Material.GetMaterialIndex(Nesting.GetBlank().GetShape(index).MaterialID), ParameterAddresses.HK.Set.MS.Bar_A, Convert.ToSingle(BarDiameterAngleValue));
        }
        // Regenerates the bar from the current diameter and angle values; the third argument is
        // fixed at 0.
        StegUtils.GenBarVLG(Convert.ToSingle(CloseBarDiameterValue), Convert.ToSingle(BarDiameterAngleValue), 0);
      }
    }

    private void OnSettingBarsSmallVisualiserPressed(object parameter)
    {
      // The command parameter must be the Border hosting the visualizer, or the cast throws;
      // coordinates are relative to that border.
      float _x = (float)Mouse.GetPosition((Border)parameter).X;
      float _y = (float)Mouse.GetPosition((Border)parameter).Y;

      // A press is passed with mode 1, a move with 0 and a release with 10; all three handlers
      // otherwise share the same coordinate code.
      StegUtils.MouseMoveBarMonitor(_x, _y, 1);
    }

    private void OnSettingBarsSmallVisualizerMouseMoved(object parameter)
    {
      float _x = (float)Mouse.GetPosition((Border)parameter).X;
      float _y = (float)Mouse.GetPosition((Border)parameter).Y;

      StegUtils.MouseMoveBarMonitor(_x, _y, 0);
    }

    private void OnSettingBarsSmallVisualiserReleased(object parameter)
    {
      float _x = (float)Mouse.GetPosition((Border)parameter).X;
      float _y = (float)Mouse.GetPosition((Border)parameter).Y;

      StegUtils.MouseMoveBarMonitor(_x, _y, 10);
    }

    /// <summary>
    /// An event handler wired from the view rather than a command; it only records the new size and
    /// does not redraw anything.
    /// </summary>
    public void BarVisualizerSizeChanged(object sender, SizeChangedEventArgs e)
    {
      BarVisualizerHeight = e.NewSize.Height;
      BarVisualizerWidth = e.NewSize.Width;
    }
  }
}
