/*
 * Defines the five-step prefab workflow: selection, blank, import, automatic and nesting, in that
 * order, each with translation keys and either an icon or an SVG image. Only the selection step
 * starts enabled, and the four later steps are marked for automatic transition. The override
 * receives the previous and current active step and allows the selection step to be used only
 * while the blank step is active.
 */
using DentalCAM.ViewModels.Models;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalCAM.ViewModels
{
    public class PrefabWorkflowViewModel : WorkflowViewModelBase
    {
        public PrefabWorkflowViewModel()
        {
            Kind = WorkflowKind.Prefab;

            // The list order is the workflow order. OnActiveStepChanged takes the first element as
            // the selection step, so that step must stay at index 0.
            Steps = new List<WorkflowStepViewModel>()
            {
                new WorkflowStepViewModel()
                {
                    // This is the only step created with IsEnabled true and the only one without
                    // IsTransitionAutomatic set.
                    Kind = WorkflowStepKind.Selection,
                    NameKey = "MainWorkflowPanel.Selection",
                    DescriptionKey = "TitleText.Selection",
                    HelpTextKey = "Help.Selection",
                    HelpTopic = "object-import",
                    IconKind = PackIconKind.DatabaseClockOutline,
                    IsEnabled = true,
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Blank,
                    NameKey = "MainWorkflowPanel.Prefab.Blank",
                    DescriptionKey = "TitleText.Prefab.Blank",
                    HelpTextKey = "Help.Prefab.Blank",
                    HelpTopic = "blank-selection",
                    SvgUri = new Uri("/Resources/Images/NEW/PrefabStep.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Import,
                    NameKey = "MainWorkflowPanel.Prefab.Import",
                    DescriptionKey = "TitleText.Prefab.Import",
                    SvgUri = new Uri("/Resources/Images/NEW/Upload.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Automatic,
                    NameKey = "MainWorkflowPanel.Prefab.Automatic",
                    DescriptionKey = "TitleText.Prefab.Automatic",
                    IconKind = PackIconKind.LightningBolt,
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Nesting,
                    NameKey = "MainWorkflowPanel.Prefab.Nesting",
                    DescriptionKey = "TitleText.Prefab.Nesting",
                    HelpTextKey = "Help.Prefab.Nesting",
                    SvgUri = new Uri("/Resources/Images/NEW/NestingEdit.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                }
            };
        }

        protected override void OnActiveStepChanged(WorkflowStepViewModel previousActiveStep, WorkflowStepViewModel currentActiveStep)
        {
            if (currentActiveStep == null)
            {
                // A null current step returns before anything changes, so the selection step keeps
                // whatever enabled state it had.
                return;
            }

            var selectionWorkflowStepViewModel = Steps.First();
            // Example: with Blank active the selection step is enabled. Moving on to Import,
            // Automatic or Nesting disables it again, and so does activating Selection itself.
            selectionWorkflowStepViewModel.IsEnabled = currentActiveStep.Kind == WorkflowStepKind.Blank;
        }
    }
}
