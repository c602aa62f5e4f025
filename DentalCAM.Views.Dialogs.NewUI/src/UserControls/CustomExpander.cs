/*
 * Holds display data for one item as dependency properties: ID, STLHeight, Material, LockKind, the
 * cavity and drilling lists, and expansion and selection visibility. It reports two user actions
 * as plain events with EventArgs.Empty and the control as sender, so listeners read the state from
 * the sender's properties. SelectionChanged fires when the left button is released inside a grid,
 * unless the release lands directly on a Button. LockStatusChanged fires on the lock button's
 * click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for CustomExpander.xaml
    /// </summary>
    public partial class CustomExpander : UserControl
    {
        public event EventHandler SelectionChanged;
        public event EventHandler LockStatusChanged;

        public CustomExpander()
        {
            InitializeComponent();
        }

        /// <summary>
        /// No metadata is given, so the default is Visible; IsExpanded defaults to false, and the
        /// string and list properties default to null.
        /// </summary>
        public static readonly DependencyProperty SelectionVisibilityProperty =
            DependencyProperty.Register(nameof(SelectionVisibility), typeof(Visibility), typeof(CustomExpander));

        public Visibility SelectionVisibility
        {
            get => (Visibility)GetValue(SelectionVisibilityProperty);
            set => SetValue(SelectionVisibilityProperty, value);
        }

        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(CustomExpander));

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public static readonly DependencyProperty IDProperty =
            DependencyProperty.Register(nameof(ID), typeof(string), typeof(CustomExpander));

        public string ID
        {
            get => (string)GetValue(IDProperty);
            set => SetValue(IDProperty, value);
        }

        public static readonly DependencyProperty STLHeightProperty =
            DependencyProperty.Register(nameof(STLHeight), typeof(string), typeof(CustomExpander));

        public string STLHeight
        {
            get => (string)GetValue(STLHeightProperty);
            set => SetValue(STLHeightProperty, value);
        }

        public static readonly DependencyProperty MaterialProperty =
            DependencyProperty.Register(nameof(Material), typeof(string), typeof(CustomExpander));

        public string Material
        {
            get => (string)GetValue(MaterialProperty);
            set => SetValue(MaterialProperty, value);
        }

        public static readonly DependencyProperty LockKindProperty =
            DependencyProperty.Register(nameof(LockKind), typeof(string), typeof(CustomExpander));

        public string LockKind
        {
            get => (string)GetValue(LockKindProperty);
            set => SetValue(LockKindProperty, value);
        }

        /// <summary>
        /// The list is stored by reference, so changing it in place raises no property change; only
        /// assigning a different list does.
        /// </summary>
        public static readonly DependencyProperty CavitiesListProperty =
            DependencyProperty.Register(nameof(CavitiesList), typeof(List<string>), typeof(CustomExpander));

        public List<string> CavitiesList
        {
            get => (List<string>)GetValue(CavitiesListProperty);
            set => SetValue(CavitiesListProperty, value);
        }

        public static readonly DependencyProperty DrillingsListProperty =
            DependencyProperty.Register(nameof(DrillingsList), typeof(List<string>), typeof(CustomExpander));

        public List<string> DrillingsList
        {
            get => (List<string>)GetValue(DrillingsListProperty);
            set => SetValue(DrillingsListProperty, value);
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Checks only the element directly under the pointer; this keeps a click on a button
            // within the row from also counting as a selection.
            if (e.OriginalSource is Button)
                return;

            if (sender is Grid doubleClickedGrid)
            {
                Point mousePos = e.GetPosition(doubleClickedGrid);
                // The bounds are inclusive and relative to the grid. For a grid 200 wide, a
                // release at X = 200 selects, while X = -3 (the pointer released outside) does
                // not.
                if (mousePos.X >= 0 && mousePos.X <= doubleClickedGrid.ActualWidth && mousePos.Y >= 0 && mousePos.Y <= doubleClickedGrid.ActualHeight)
                    SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void LockButton_Click(object sender, RoutedEventArgs e)
        {
            // Raised on every click with no lock state attached; subscribers decide what the new
            // state is.
            LockStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
