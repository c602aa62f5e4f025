/*
 * Draws a horizontal workflow stepper into WorkflowGrid from a list of step view models. Each step
 * gets an icon inside a bordered indicator with its name below, and every step except the last
 * gets a line toward the next one. ActiveStepIndex sets each step's state: earlier steps are
 * Complete, the active one is Active and later ones are Default. That state is written as the
 * attached State property onto every element created. The grid is rebuilt from scratch when Steps
 * is assigned, when ActiveStepIndex changes or when any step raises PropertyChanged. Clicking an
 * enabled indicator makes its step active, which raises ActiveStepIndexChanged and rebuilds the
 * grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using DentalCAM.ViewModels;
using MaterialDesignThemes.Wpf;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls {
    public partial class WorkflowStepper {
        #region StepState enum
        public enum StepState {
            Default,
            Active,
            Complete
        }
        #endregion

        #region StateProperty
        /// <summary>
        /// An attached property written onto every generated line, icon, border and text block.
        /// This class never reads it back.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(StepState), typeof(WorkflowStepper), new PropertyMetadata(StepState.Default));

        public static StepState GetState(UIElement target) {
            return (StepState)target.GetValue(StateProperty);
        }

        public static void SetState(UIElement target, StepState value) {
            target.SetValue(StateProperty, value);
        }
        #endregion

        #region IsTransitionAutomaticProperty
        /// <summary>
        /// Copied from each step onto its outgoing transition line only.
        /// </summary>
        public static readonly DependencyProperty IsTransitionAutomaticProperty =
            DependencyProperty.RegisterAttached("IsTransitionAutomatic", typeof(bool), typeof(WorkflowStepper), new PropertyMetadata(false));

        public static bool GetIsTransitionAutomatic(UIElement target) {
            return (bool)target.GetValue(IsTransitionAutomaticProperty);
        }

        public static void SetIsTransitionAutomatic(UIElement target, bool value) {
            target.SetValue(IsTransitionAutomaticProperty, value);
        }
        #endregion

        #region StepsProperty
        public static DependencyProperty StepsProperty =
            DependencyProperty.Register(
                "Steps",
                typeof(IList<WorkflowStepViewModel>),
                typeof(WorkflowStepper),
                new FrameworkPropertyMetadata(OnStepsChanged));

        /// <summary>
        /// Runs only when a new list is assigned. Adding to or removing from the current list does
        /// not trigger a rebuild.
        /// </summary>
        private static void OnStepsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            (d as WorkflowStepper).UpdateGrid();
        }
        #endregion

        public IList<WorkflowStepViewModel> Steps {
            get { return GetValue(StepsProperty) as IList<WorkflowStepViewModel>; }
            set { SetValue(StepsProperty, value); }
        }

        #region ActiveStepIndexProperty
        /// <summary>
        /// Binds two-way by default, so a click on a step pushes the new index back to the bound
        /// source.
        /// </summary>
        public static DependencyProperty ActiveStepIndexProperty =
            DependencyProperty.Register(
                "ActiveStepIndex",
                typeof(int),
                typeof(WorkflowStepper),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnActiveStepIndexChangedStatic));

        private static void OnActiveStepIndexChangedStatic(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (e.NewValue != e.OldValue)
                (d as WorkflowStepper).OnActiveStepIndexChanged();
        }
        #endregion

        public event EventHandler<int> ActiveStepIndexChanged;

        /// <summary>
        /// The metadata callback raises ActiveStepIndexChanged once per change.
        /// </summary>
        public int ActiveStepIndex {
            get { return (int)GetValue(ActiveStepIndexProperty); }
            set {
                SetValue(ActiveStepIndexProperty, value);
            }
        }

        /// <summary>
        /// The step count that the column definitions were last built for. UpdateGrid keeps it
        /// equal to Steps.Count.
        /// </summary>
        public int NumberOfSteps { get; set; }

        public static readonly RoutedEvent ActiveStepIndexChangedEvent;

        /// <summary>
        /// Each access calls FindResource again, which throws if the key cannot be found. These
        /// getters run once per created element during PopulateGrid.
        /// </summary>
        protected Style BorderStyle => FindResource("borderWorkflowStep") as Style;
        protected Style IconStyle => FindResource("iconWorkflowStep") as Style;
        protected Style SvgStyle => FindResource("svgWorkflowStep") as Style;
        protected Style TextStyle => FindResource("txtWorkflowStep") as Style;
        protected Style LineStyle => FindResource("lineWorkflowTransition") as Style;
        protected Dictionary<string, Style> StylesCache { get; set; }

        public WorkflowStepper() {
            this.InitializeComponent();
            // At construction Steps is null, so the count stays 0 and the call just leaves the
            // grid empty.
            UpdateGrid();
        }

        protected void UpdateGrid() {
            // Columns are rebuilt only when the count changes; children are rebuilt every time.
            // Replacing the list with another of the same length keeps the existing columns.
            if (NumberOfSteps != (Steps?.Count ?? 0)) {
                NumberOfSteps = Steps?.Count ?? 0;
                UpdateColumnDefinitions();
            }

            PopulateGrid();
        }

        /// <summary>
        /// Builds three columns per step, minus one: a star column between steps and two Auto
        /// columns per step. With 3 steps this gives 8 columns: A A S A A S A A, at indices 0 to 7.
        /// </summary>
        protected void UpdateColumnDefinitions() {
            WorkflowGrid.ColumnDefinitions.Clear();

            for (int i = 0; i < NumberOfSteps; i++) {
                // add step transition for next column
                if (i > 0)
                    WorkflowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // add step indicator for current column
                WorkflowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                // The second Auto column gives the outgoing transition line a start point inside
                // the step's own indicator span.
                WorkflowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            }
        }

        protected void PopulateGrid() {
            List<UIElement> @lines = new List<UIElement>();
            List<UIElement> others = new List<UIElement>();

            // group steps
            for (int i = 0; i < NumberOfSteps; i++) {
                // NumberOfSteps equals Steps.Count here because PopulateGrid runs only after
                // UpdateGrid has synced it. A null step throws at the PropertyChanged
                // subscription.
                WorkflowStepViewModel step = Steps[i];
                StepState stepState = GetStepState(i);

                // unsubscribe from PropertyChanged in case it was added before
                step.PropertyChanged -= Step_PropertyChanged;

                // subscribe to PropertyChanged in order to automatically update step stepper on stepViewModel property changed
                step.PropertyChanged += Step_PropertyChanged;

                // add step transition first
                if (i < NumberOfSteps - 1) {
                    var line = new Line {
                        Style = this.LineStyle,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        X1 = 0,
                        X2 = 4000
                    };
                    SetState(line, stepState);
                    SetIsTransitionAutomatic(line, step.IsTransitionAutomatic);
                    Grid.SetColumnSpan(line, 3);
                    // A span of 3 from column 3i+1 covers this step's second Auto column, the star
                    // column and the next step's first Auto column, so the line joins both
                    // indicators.
                    Grid.SetColumn(line, GetTransitionColumn(i));
                    @lines.Add(line);
                }

                // start step indicator creation
                UIElement mainIcon = null;

                // add svg icon if existent
                if (step.SvgUri != null && stepState != StepState.Complete) {
                    var svg = new SharpVectors.Converters.SvgIcon {
                        Style = this.SvgStyle,
                        UriSource = step.SvgUri,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        IsEnabled = step.IsEnabled
                    };
                    SetState(svg, stepState);
                    mainIcon = svg;
                }
                else { // otherwise add icon from icon kind
                    var icon = new PackIcon {
                        Style = IconStyle,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        IsEnabled = step.IsEnabled
                    };

                    // do not show icon if step is completed
                    if (stepState != StepState.Complete)
                        icon.Kind = step.IconKind;

                    SetState(icon, stepState);
                    mainIcon = icon;
                }

                // add border for icon for text placement and step state
                Border stepIconBorder = new Border {
                    Style = BorderStyle,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Child = mainIcon,
                    IsEnabled = step.IsEnabled
                };
                // A handler is attached only to each new border. The old borders are dropped when
                // Children is cleared.
                stepIconBorder.MouseDown += Border_MouseDown;
                SetState(stepIconBorder, stepState);

                // icon position
                Grid.SetColumnSpan(stepIconBorder, 2);
                // Column 3i with a span of 2 covers both Auto columns of step i.
                Grid.SetColumn(stepIconBorder, GetStepColumn(i));

                // add icon
                others.Add(stepIconBorder);

                // step name textblock below icon
                TextBlock nameBlock = new TextBlock {
                    Style = TextStyle,
                    Text = step.Name,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    IsEnabled = step.IsEnabled
                };
                SetState(nameBlock, stepState);

                // textblock position
                Grid.SetColumnSpan(nameBlock, 2);
                Grid.SetRow(nameBlock, 1);
                Grid.SetColumn(nameBlock, GetStepColumn(i));

                // add textblock
                others.Add(nameBlock);
            }

            // The lines are added before the indicators and names, so the Grid draws the
            // indicators on top where they overlap.
            WorkflowGrid.Children.Clear();
            @lines.ForEach(obj => WorkflowGrid.Children.Add(obj));
            others.ForEach(obj => WorkflowGrid.Children.Add(obj));
        }

        /// <summary>
        /// Any property change on any step, whatever its name, causes a full rebuild.
        /// </summary>
        protected void Step_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            UpdateGrid();
        }

        protected void Border_MouseDown(object sender, MouseButtonEventArgs e) {
            Border border = sender as Border;

            if (border != null && border.IsEnabled) {
                // The border's column maps back to its step. For example, column 6 gives step 2.
                // Disabled borders and clicks on the already active step change nothing.
                int newActiveStepIndex = GetStepIndex(Grid.GetColumn(border));

                if (newActiveStepIndex != ActiveStepIndex)
                    ActiveStepIndex = newActiveStepIndex;
            }
        }

        protected void OnActiveStepIndexChanged() {
            // The event fires before the rebuild, so handlers run while the old visuals are still
            // shown.
            ActiveStepIndexChanged?.Invoke(this, ActiveStepIndex);

            UpdateGrid();
        }

        /// <summary>
        /// No range check is made: an ActiveStepIndex of -1 leaves every step Default, and one at
        /// or past the count marks every step Complete.
        /// </summary>
        protected StepState GetStepState(int stepIndex) {
            if (stepIndex == ActiveStepIndex)
                return StepState.Active;

            if (stepIndex < ActiveStepIndex)
                return StepState.Complete;

            return StepState.Default;
        }

        /// <summary>
        /// For example, step 1 in a 3-step stepper gives column 4, and the line spans columns 4 to
        /// 6.
        /// </summary>
        private static int GetTransitionColumn(int fromStepIndex) {
            return fromStepIndex * 3 + 1;
        }

        private static int GetStepColumn(int stepIndex) {
            return stepIndex * 3;
        }

        /// <summary>
        /// Integer division undoes GetStepColumn, so 3i gives i. The column-0 branch gives the same
        /// result as the division.
        /// </summary>
        private static int GetStepIndex(int stepColumn) {
            if (stepColumn == 0)
                return 0;

            return stepColumn / 3;
        }
    }
}
