/*
 * Defines the generic workflow as a fixed, ordered list of five steps: selection, blank, import,
 * automatic and nesting. Each step carries resource keys for its texts and either a Material
 * Design icon or an SVG resource. The constructor only fills in Kind and Steps on the base
 * workflow class, so how steps are shown and advanced depends on that base class and the step view
 * models.
 */
using System;
using System.Collections.Generic;
using MaterialDesignThemes.Wpf;
using DentalCAM.ViewModels.Models;

namespace DentalCAM.ViewModels
{
    public class DefaultWorkflowViewModel :
        WorkflowViewModelBase
    {
        public DefaultWorkflowViewModel()
        {
            // Default kind marks this as the generic workflow rather than a specific job type.
            Kind = WorkflowKind.Default;
            // The list order is the order the steps appear in; inserting or moving an entry
            // changes the sequence the user goes through.
            Steps = new List<WorkflowStepViewModel>
            {
                new WorkflowStepViewModel
                {
                    // Only this first step is enabled explicitly, and it is the only one without
                    // IsTransitionAutomatic set to true.
                    Kind = WorkflowStepKind.Selection,
                    NameKey = "MainWorkflowPanel.Selection",
                    DescriptionKey = "TitleText.Selection",
                    HelpTextKey = "Help.Selection",
                    HelpTopic = "object-import",
                    IconKind = PackIconKind.Boombox,
                    IsEnabled = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Blank,
                    NameKey = "MainWorkflowPanel.Default.Blank",
                    DescriptionKey = "TitleText.Default.Blank",
                    HelpTextKey = "Help.Default.BlankSelection",
                    HelpTopic = "blank-selection",
                    IconKind = PackIconKind.Camera12px,
                    IsTransitionAutomatic = true,
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Import,
                    NameKey = "MainWorkflowPanel.Default.Import",
                    HelpTopic = "object-import",
                    SvgUri = new Uri("/Resources/Images/NEW/Upload.svg", UriKind.Relative),
                    IsTransitionAutomatic = true
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Automatic,
                    NameKey = "MainWorkflowPanel.Default.Automatic",
                    IconKind = PackIconKind.AutoFix,
                    IsTransitionAutomatic = true,
                },
                new WorkflowStepViewModel
                {
                    Kind = WorkflowStepKind.Nesting,
                    NameKey = "MainWorkflowPanel.Default.Nesting",
                    SvgUri = new Uri("/Resources/Images/NEW/NestingEdit.svg", UriKind.Relative),
                    IsTransitionAutomatic = true,
                },
            };
        }
    }
}
