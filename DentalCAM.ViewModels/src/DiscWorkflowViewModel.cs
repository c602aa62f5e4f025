/*
 * Defines the disc workflow as five fixed steps, Selection, Blank, Import, Automatic and Nesting,
 * in that order. Each step carries localization keys, an optional help topic, and either a
 * material icon or an SVG image. The base class reports step switches through OnActiveStepChanged,
 * and this class reacts by enabling the Selection step only while the Blank step is active. Only
 * the Selection step is created with IsEnabled set; the others take whatever default the step type
 * has.
 */
using System.Collections.Generic;
using System;
using DentalCAM.Localization;
using System.Linq;
using DentalCAM.ViewModels.Models;

namespace DentalCAM.ViewModels
{
    public class DiscWorkflowViewModel: WorkflowViewModelBase
    {
        public DiscWorkflowViewModel()
        {
            Kind = WorkflowKind.Disc;
            // The order of this list matters: OnActiveStepChanged reaches the Selection step
            // through Steps.First(), so moving Selection away from index 0 would make it toggle a
            // different step.
            Steps = new List<WorkflowStepViewModel>()
            {
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Selection,
                    NameKey = "MainWorkflowPanel.Selection",
                    DescriptionKey = "TitleText.Selection",
                    HelpTextKey = "Help.Selection",
                    HelpTopic = "object-import",
                    IconKind = MaterialDesignThemes.Wpf.PackIconKind.ObjectImport,
                    IsEnabled = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Blank,
                    NameKey = "MainWorkflowPanel.Disc.Blank",
                    DescriptionKey = "TitleText.Disc.Blank",
                    HelpTextKey = "Help.Disc.Blank",
                    HelpTopic = "blank-selection",
                    IconKind = MaterialDesignThemes.Wpf.PackIconKind.Pharmacy,
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Import,
                    NameKey = "MainWorkflowPanel.Disc.Import",
                    DescriptionKey = "TitleText.Disc.Import",
                    HelpTopic = null,
                    SvgUri = new Uri("/Resources/Images/NEW/Upload.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Automatic,
                    NameKey = "MainWorkflowPanel.Disc.Automatic",
                    DescriptionKey = "TitleText.Disc.Automatic",
                    IconKind = MaterialDesignThemes.Wpf.PackIconKind.Magic,
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel()
                {
                    Kind = WorkflowStepKind.Nesting,
                    NameKey = "MainWorkflowPanel.Disc.Nesting",
                    DescriptionKey = "TitleText.Disc.Nesting",
                    HelpTextKey = "Help.Disc.Nesting",
                    HelpTopic = "nesting",
                    SvgUri = new Uri("/Resources/Images/NEW/NestingEdit.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                }
            };
        }

        protected override void OnActiveStepChanged(
            WorkflowStepViewModel previousActiveStep,
            WorkflowStepViewModel currentActiveStep)
        {
            // A null current step leaves every step's enabled state as it was.
            if (currentActiveStep == null)
            {
                return;
            }

            // For example, entering Blank enables Selection, and moving on to Import disables it
            // again, so Selection can only be revisited from the step right after it.
            Steps.First().IsEnabled = currentActiveStep.Kind == WorkflowStepKind.Blank;
        }
    }
}
