/*
 * Hosts the residual-material view and forwards commands it receives by name through the global
 * Mediator to the ResidualMaterialJobDisplayerViewModel that each instance creates as its
 * DataContext. The handlers are registered once, in the static constructor, and hold no instance;
 * every message carries the target displayer, either as the parameter itself or as element 0 of an
 * object[]. Each handler casts that element to ResidualMaterialJobDisplayer and its DataContext to
 * the view model, so the DataContext must not be replaced, or the call fails with a null
 * reference. Some messages inject the simulator, visualizer and blank; others drive display,
 * refresh and STL selection.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaktionslogik für ResidualMaterialJobDisplayer.xaml
    /// </summary>
    public partial class ResidualMaterialJobDisplayer : UserControl
    {
        public static readonly DependencyProperty SimulatorMediatorFunctionProperty = DependencyProperty.Register("SimulatorMediatorFunction", typeof(string), typeof(ResidualMaterialJobDisplayer));
        /// <summary>
        /// Static constructors run once per type, so these names are registered only once however
        /// many displayers exist.
        /// </summary>
        static ResidualMaterialJobDisplayer()
        {
            #region register mediator functions
            // Expects an object[] of { displayer, simulator }; a second element that is not a
            // Simulator stores null in the view model.
            Mediator.Instance.Register("ResidualMaterialJobDisplayerSetSimulator", (parameter) =>
            {
                object[] args = parameter as object[];
                ((((ResidualMaterialJobDisplayer)args[0])
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .simulator) = args[1] as Simulator;
            });
            Mediator.Instance.Register("ResidualMaterialJobDisplayerSetSimulatorVisualizer", (parameter) =>
            {
                object[] args = parameter as object[];
                ((((ResidualMaterialJobDisplayer)args[0])
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .simulatorVisualizer) = args[1] as SimulatorVisualizer;
            });
            // Expects an object[] of { displayer, blank, optional bool, optional
            // ResidualMaterialDisplayerResult } and returns the view model's
            // LoadJobInBlankFromCache result to the sender.
            Mediator.Instance.Register("ResidualMaterialJobDisplayerSetBlank", (parameter) =>
            {
                object[] args = parameter as object[];
                ResidualMaterialJobDisplayer residualMaterialJobDisplayer = (ResidualMaterialJobDisplayer)args[0];
                ((residualMaterialJobDisplayer
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .blank) = args[1] as ViewModels.Module.Blank;
                bool IDBJallowInterDentalBlockSTL = default;
                // Elements 2 and 3 are optional: a shorter array leaves them at their defaults
                // (false and null).
                if (args.Length >= 3)
                {
                    IDBJallowInterDentalBlockSTL = Convert.ToBoolean(args[2]);
                }
                ResidualMaterialDisplayerResult residualMaterialDisplayerResult = default;
                // A missing, null or differently typed fourth element leaves the result null, and
                // it is passed to LoadJobInBlankFromCache that way.
                if (args.Length >= 4)
                {
                    if (args[3] != null)
                    {
                        residualMaterialDisplayerResult = args[3] as
                            ResidualMaterialDisplayerResult;
                    }
                }
                // The order here is: switch the properties view to the top view, enable
                // compare-all, clear the original job files, build the original STLs only when the
                // view model asks for them, and then load the job from the cache.
                Mediator.Instance.Send("PropertiesAndJobViewModelTopViewClick", null);
                (residualMaterialJobDisplayer.DataContext as
                ResidualMaterialJobDisplayerViewModel)
                .RemainingMaterialCompareAllEnabled = true;
                (residualMaterialJobDisplayer.DataContext as
                ResidualMaterialJobDisplayerViewModel)
                .ClearOriginalJobFiles(true);

                if ((residualMaterialJobDisplayer.DataContext as
                ResidualMaterialJobDisplayerViewModel)
                .ShouldCreateOriginalStls())
                {
                    (residualMaterialJobDisplayer.DataContext as
                        ResidualMaterialJobDisplayerViewModel)
                        .CreateOriginalStls();
                }

                return (residualMaterialJobDisplayer.DataContext as
                ResidualMaterialJobDisplayerViewModel)
                .LoadJobInBlankFromCache(residualMaterialDisplayerResult);
            });
            // For this and the following single-object messages, the parameter is the displayer
            // itself rather than an array.
            Mediator.Instance.Register("ResidualMaterialJobDisplayerRemoveAllJobSTLs", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .RemoveAllJobSTLs(false, true);
            });
            Mediator.Instance.Register("ResidualMaterialJobDisplayerRefreshUntilCalculationEnds", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .RefreshUntilCalculationEnds();
            });

            //Clears the Simulator's Visualizer

            Mediator.Instance.Register("ResidualMaterialJobDisplayerClearVisualizer", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .ClearVisualizer(false);
            });
            Mediator.Instance.Register("ResidualMaterialJobDisplayerAddBlankToVisualizer", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .AddBlankToVisualizer();
            });
            // Element 1 must be a boxed int, because the unboxing cast throws for any other type,
            // including long or null.
            Mediator.Instance.Register("ResidualMaterialHighlightSelectedSTLs", (parameter) =>
            {
                object[] args = parameter as object[];
                ResidualMaterialJobDisplayer residualMaterialJobDisplayer = (ResidualMaterialJobDisplayer)args[0];
                int selectedSTLIndex = (int)(args[1]);
                (residualMaterialJobDisplayer
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .ResidualMaterialHighlightSelectedSTLs(selectedSTLIndex);
            });
            // Returns the view model's answer for the given index, so senders can read the
            // selection result back through the Mediator.
            Mediator.Instance.Register("ResidualMaterialSelectSTLFrom3DViewer", (parameter) =>
            {
                object[] args = parameter as object[];
                ResidualMaterialJobDisplayer residualMaterialJobDisplayer = (ResidualMaterialJobDisplayer)args[0];
                int index = (int)(args[1]);
                return (residualMaterialJobDisplayer
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .ResidualMaterialSelectSTLFrom3DViewer(index);
            });
            Mediator.Instance.Register("ResetResidualMaterialSelectSTLFrom3DViewer", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .ResetResidualMaterialSelectSTLFrom3DViewer();
            });


            // Calls the same view-model method as
            // ResidualMaterialJobDisplayerAddBlankToVisualizer, under a second message name.
            Mediator.Instance.Register("ResidualMaterialDisplayBlank", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .AddBlankToVisualizer();
            });

            // HaltRefresh and AllowRefresh are registered as a pair, so senders can pause the view
            // model's refreshing and then resume it.
            Mediator.Instance.Register("ResidualMaterialHaltRefresh", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .HaltRefresh();
            });

            Mediator.Instance.Register("ResidualMaterialAllowRefresh", (parameter) =>
            {
                (((ResidualMaterialJobDisplayer)parameter)
                .DataContext as ResidualMaterialJobDisplayerViewModel)
                .AllowRefresh();
            });
            #endregion
        }
        public ResidualMaterialJobDisplayer()
        {
            // The view model is assigned before InitializeComponent, so bindings in the XAML find
            // it from the start, and every Mediator handler relies on this exact type being the
            // DataContext.
            this.DataContext = new ResidualMaterialJobDisplayerViewModel();
            InitializeComponent();
        }
        public string SimulatorMediatorFunction
        {
            get { return (string)GetValue(SimulatorMediatorFunctionProperty); }
            set { SetValue(SimulatorMediatorFunctionProperty, value); }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
