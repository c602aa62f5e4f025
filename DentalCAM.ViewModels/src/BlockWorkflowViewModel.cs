/*
 * Defines the block workflow as five steps in a fixed order: selection, blank, import, automatic
 * and nesting. Each step is described by localization keys and, on most steps, a help topic and an
 * icon or SVG image. Only the selection step is created enabled, and the other four are marked for
 * automatic transition. Whenever the active step changes, the selection step stays enabled only
 * while the blank step is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalCAM.ViewModels.Models;
using MaterialDesignThemes.Wpf;

namespace DentalCAM.ViewModels
{
    public class BlockWorkflowViewModel : WorkflowViewModelBase
    {
        public BlockWorkflowViewModel() : base()
        {
            Kind = WorkflowKind.Block;
            // The list order is the step order, and OnActiveStepChanged relies on the selection
            // step being first.
            Steps = new List<WorkflowStepViewModel>
            {
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Selection,
                    NameKey = "MainWorkflowPanel.Selection",
                    DescriptionKey = "TitleText.Selection",
                    HelpTextKey = "Help.Selection",
                    HelpTopic = "???",
                    IconKind = PackIconKind.Home,
                    IsEnabled = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Blank,
                    NameKey = "MainWorkflowPanel.Block.Blank",
                    DescriptionKey = "TitleText.Block.Blank",
                    HelpTextKey = "Help.Block.Blank",
                    HelpTopic = "blank-selection",
                    IconKind = PackIconKind.FileImport,
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Import,
                    NameKey = "MainWorkflowPanel.Block.Import",
                    DescriptionKey = "TitleText.Block.Import",
                    HelpTopic = "object-import",
                    SvgUri = new Uri("/Resources/Images/NEW/Upload.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Automatic,
                    NameKey = "MainWorkflowPanel.Block.Automatic",
                    DescriptionKey = "TitleText.Block.Automatic",
                    IconKind = PackIconKind.CogTransfer,
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Nesting,
                    NameKey = "MainWorkflowPanel.Block.Nesting",
                    DescriptionKey = "TitleText.Block.Nesting",
                    HelpTextKey = "Help.Block.Nesting",
                    HelpTopic = "nesting",
                    SvgUri = new Uri("/Resources/Images/NEW/NestingEdit.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                }
            };
        }
        
        protected override  void OnActiveStepChanged(WorkflowStepViewModel previousActiveStep,
            WorkflowStepViewModel currentActiveStep)
        {
            // When no step is active, the enabled state of the selection step is left as it was.
            if (currentActiveStep == null)
            {
                return;
            }

            // Any active step other than blank disables the selection step, including the
            // selection step itself.
            Steps.First().IsEnabled = currentActiveStep.Kind == WorkflowStepKind.Blank;
        }
    }
}
