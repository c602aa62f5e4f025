/*
 * Hosts the blank-assignment tab and lets the user drag an STL item from a list onto blocks shown
 * in a block visualizer. A mouse move with the left button held starts the drag: a copy of the
 * item is placed on an overlay canvas, drop targets are switched on in the view model, and the
 * call to DoDragDrop blocks until the drop ends. While it runs, the grid's drag-over handler moves
 * the copy with the mouse and the feedback handler shows the custom cursor. The finally block then
 * undoes every change. Resizing switches the item template between a plain and a scaling version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using DentalCAM.Views.Dialogs.NewUI.UserControls;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class BlockWorkflowBlankTab : UserControl
    {
        #region Members

        /// <summary>
        /// Angle in degrees for the RotateTransform on the overlay; in WPF a negative angle turns
        /// the dragged copy slightly counterclockwise.
        /// </summary>
        protected const double DRAGGED_STL_ANGLE = -1;
        /// <summary>
        /// Width in device-independent pixels at which the plain item template is used; anything
        /// narrower gets the Viewbox template.
        /// </summary>
        protected const double MIN_WIDTH_BEFORE_SCALING = 1920;

        /// <summary>
        /// Mouse offset inside the grabbed item, stored so the copy keeps the same grab point while
        /// it follows the mouse.
        /// </summary>
        protected Point MousePositionInStl { get; set; }
        protected ListView DraggedStlControl { get; set; }

        private Cursor _dragCursor;

        /// <summary>
        /// Loaded on first read and kept afterwards; if no stream comes back, the field stays null
        /// and the load is tried again on the next read.
        /// </summary>
        protected Cursor DragCursor
        {
            get
            {
                if (_dragCursor == null)
                {
                    // Retrieve the drag cursor from the Resources
                    StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri("/Resources/Images/NEW/CursorDrag.cur", UriKind.Relative));
                    if (streamInfo != null)
                    {
                        using (Stream stream = streamInfo.Stream)
                        {
                            _dragCursor = new Cursor(stream, true);
                        }
                    }
                }
                return _dragCursor;
            }
        }

        #endregion
        

        public BlockWorkflowBlankTab()
        {
            InitializeComponent();

            // Assumes the XAML sets mainGrid's DataContext to a BlockWorkflowBlankTabViewModel,
            // because the next line dereferences it without a null check.
            var vm = mainGrid.DataContext as BlockWorkflowBlankTabViewModel;
            vm.BlockViewVisualizer = simulatorVisualizerBlock.SimulatorVisualizer;

            BlockPreviewModule.Initialize(simulatorVisualizerBlock.SimulatorVisualizer);
        }

        public BlockWorkflowBlankTabViewModel GetViewModel()
        {
            return FindResource("BlockWorkflowBlankTabViewModel") as BlockWorkflowBlankTabViewModel;
        }

        /// <summary>
        /// Because DoDragDrop does not return until the drop finishes or is cancelled, all teardown
        /// sits in the finally block, so an exception during the drag still restores the overlay,
        /// the item and the view-model flags.
        /// </summary>
        private void ListViewItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Initiate drag and drop when drag threshold is reached
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var container = sender as ListViewItem;
                var dataContext = container?.DataContext;

                var stlViewModel = dataContext as STLFileViewModel;
                if (stlViewModel != null)
                {
                    var viewModel = GetViewModel();

                    // Allow drop
                    viewModel.AllowDropStlOnBlocks();
                    // If STL already being dragged, than abort
                    if (viewModel.IsStlBeingDragged)
                    {
                        // Guards against a nested drag, since mouse-move events keep arriving on
                        // this item while one is already running.
                        return;
                    }

                    try
                    {
                        e.Handled = true;

                        // Get index of dragged STL control
                        var index = viewModel.UnassignedStls.FindIndex(stl => stl == stlViewModel);

                        // The dataTemplate wraps into this contentPresenter
                        // If you want to delete the item be sure to get this instead of the contentPresenter
                        container.IsEnabled = false;

                        // Two coordinate spaces are needed: the mouse on the canvas places the
                        // copy, and the mouse inside the item gives the offset to subtract.
                        var mousePosition = e.GetPosition(dragStlCanvas);
                        MousePositionInStl = e.GetPosition(container);

                        // This works only when using an additional info from the STL relative to the mouse position
                        DraggedStlControl = new ListView();
                        // Uses the control's current size, so the copy matches the template that
                        // the list shows at this width.
                        DraggedStlControl.ItemTemplate = GetStlItemDataTemplateForScreenSize(RenderSize);
                        DraggedStlControl.ItemContainerStyle = FindResource("lviDragDrop") as Style;
                        DraggedStlControl.Items.Add(container.DataContext);
                        DraggedStlControl.Width = container.ActualWidth;
                        DraggedStlControl.Height = container.ActualHeight;
                        System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(DraggedStlControl, ScrollBarVisibility.Disabled);
                        System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(DraggedStlControl, ScrollBarVisibility.Disabled);

                        // Places the copy so the item appears under the same point the user
                        // grabbed; for example, mouse (300,200) on the canvas with offset (40,10)
                        // gives left 260 and top 190.
                        Canvas.SetLeft(DraggedStlControl, mousePosition.X - MousePositionInStl.X);
                        Canvas.SetTop(DraggedStlControl, mousePosition.Y - MousePositionInStl.Y);

                        // Rotate the dragged STL
                        dragStlCanvas.RenderTransform = new RotateTransform(DRAGGED_STL_ANGLE, mousePosition.X, mousePosition.Y);
                        dragStlCanvas.Children.Add(DraggedStlControl);
                        // Raises the overlay above the other content for the duration of the drag;
                        // the finally block puts it back to 0.
                        Panel.SetZIndex(dragStlCanvas, 110);
                        // Allow dropping the STL in the overlay
                        mainGrid.AllowDrop = true;
                        // Set flag that an STL is being dragged and initiate drag and drop
                        viewModel.IsStlBeingDragged = true;
                        DragDrop.DoDragDrop(container, new DataObject(typeof(STLFileViewModel), stlViewModel), DragDropEffects.Move);
                    }
                    finally
                    {
                        // The dataTemplate wraps into this contentPresenter
                        // If you want to delete the item be sure to get this instead of the contentPresenter
                        container.IsEnabled = true;
                        Panel.SetZIndex(dragStlCanvas, 0);
                        dragStlCanvas.Children.Remove(DraggedStlControl);
                        // Cancel dropping STL in block
                        mainGrid.AllowDrop = false;
                        viewModel.IsStlBeingDragged = false;

                        // Disallow drop
                        viewModel.DisallowDropStlOnBlocks();
                    }
                }
            }

		}

        private void MainGrid_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Move the dragged control while it is being dragged
            if (GetViewModel().IsStlBeingDragged)
            {
                var mouseLocation = e.GetPosition(dragStlCanvas);
                // Applies the same offset subtraction as at drag start, so the copy keeps
                // following the grab point.
                Canvas.SetLeft(DraggedStlControl, mouseLocation.X - MousePositionInStl.X);
                Canvas.SetTop(DraggedStlControl, mouseLocation.Y - MousePositionInStl.Y);
            }
        }

        private void ListViewItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Called repeatedly during the drag; it sets the custom cursor and marks the event
            // handled.
            Mouse.SetCursor(DragCursor);
            e.Handled = true;
        }


        private void BlockWorkflowBlankTab_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Nothing is changed if the list has not been created in the scroll viewer yet.
            ListView listViewItem = stlScrollViewer.FindVisualChild<ListView>();
            if(listViewItem != null) 
                listViewItem.ItemTemplate = GetStlItemDataTemplateForScreenSize(e.NewSize);
        }


        protected DataTemplate GetStlItemDataTemplateForScreenSize(Size screenSize)
        {
            // For example, a width of 1600 falls through to the Viewbox template, while 1920 or
            // more keeps the plain one.
            if (screenSize.Width >= MIN_WIDTH_BEFORE_SCALING)
            {
                var viewbox1 = FindResource("StlListViewItemDataTemplate") as DataTemplate;
                return viewbox1;
            }
            else
            {
                var viewbox2 = FindResource("StlListViewItemViewBoxDataTemplate") as DataTemplate;
                return viewbox2;
            }
        }
    }
}
