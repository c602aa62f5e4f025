/*
 * Base for workflows made of ordered steps: ActiveStepIndex selects one entry of Steps, which is
 * exposed as ActiveStep and passed to the overridable OnActiveStepChanged. The index changes
 * through the property or through the mediator message WorkflowViewModelBase.SetActiveStepIndex,
 * and each change is broadcast. A language change translates all steps again, and the help command
 * opens the active step's topic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
  public class WorkflowViewModelBase : ViewModelBase
  {
    #region Backing fields

    private int _kind;
    private List<WorkflowStepViewModel> _steps;
    private int _activeStepIndex;
    private WorkflowStepViewModel _activeStep;

    #endregion

    #region Properties

    public int Kind
    {
      get => _kind;
      set { _kind = value; OnPropertyChanged(); }
    }

    public List<WorkflowStepViewModel> Steps
    {
      get => _steps;
      set
      {
        _steps = value; OnPropertyChanged();
        // An index at or past the end gives no active step. ActiveStep is recomputed even when the
        // same step results, so OnActiveStepChanged runs then as well.
        ActiveStep = ActiveStepIndex >= Steps.Count ? null : Steps[ActiveStepIndex];
      }
    }

    public int ActiveStepIndex
    {
      get => _activeStepIndex;
      set
      {
        // Setting the same index returns early, so neither ActiveStep nor the broadcast is
        // refreshed.
        if (value == _activeStepIndex)
          return;

        _activeStepIndex = value; OnPropertyChanged();

        ActiveStep = ActiveStepIndex >= Steps.Count ? null : Steps[ActiveStepIndex];
        Minidiator.Send("WorkflowViewModel.OnActiveStepIndexChanged", ActiveStepIndex);
      }
    }

    public WorkflowStepViewModel ActiveStep
    {
      get => _activeStep;
      private set
      {
        var previousActiveStep = _activeStep;
        _activeStep = value; OnPropertyChanged();
        OnActiveStepChanged(previousActiveStep, _activeStep);
      }
    }
    #endregion

    public DelegateCommand InvokeHelpCommand { get; private set; }

    #region Constructors

    public WorkflowViewModelBase()
    {
      // Steps is set first because the index setter reads Steps.Count. The empty list makes
      // ActiveStep null, and setting index 0 afterwards returns early because the field is already
      // 0.
      Steps = new List<WorkflowStepViewModel>();
      ActiveStepIndex = 0;

      InvokeHelpCommand = new DelegateCommand(parameter => { OnHelpClicked(parameter); });

      Minidiator.Register("WorkflowViewModelBase.SetActiveStepIndex", parameter => SetActiveStepIndex(parameter));

      Minidiator.Register("LanguageChanged", _ => RefreshStepLocalizedStrings());
    }

    private void RefreshStepLocalizedStrings()
    {
      if (_steps == null) return;
      foreach (var step in _steps)
        step.RefreshLocalizedStrings();
    }

    #endregion Constructors

    void OnHelpClicked(object parameter)
    {
      // The command parameter is ignored; only the active step's HelpTopic is used.
      if (ActiveStep is not null)
      {
        MainTabViewModel.Instance.InvokeHelp(ActiveStep.HelpTopic);
      }
    }

    // Virtual functions that can be overridden by derived classes

    protected virtual void OnActiveStepChanged(WorkflowStepViewModel previousActiveStep, WorkflowStepViewModel currentActiveStep) { }

    // Only Getters or Setters

    public WorkflowStepViewModel GetStep(int kind)
    {
      return Steps.FirstOrDefault(step => step.Kind == kind);
    }

    private void SetActiveStepIndex(object parameter)
    {
      if (parameter is object[] objects)
      {
        // A second element restricts the message to the workflow whose Kind equals it: {2, 5}
        // moves a Kind 5 workflow to index 2 and is ignored by the others, while {2} moves every
        // listener. Parameters that are not arrays are ignored.
        if (objects.Length > 1 && Convert.ToInt32(objects[1]) != Kind) return;

        ActiveStepIndex = Convert.ToInt32(objects[0]);
      }
    }
  }
}
