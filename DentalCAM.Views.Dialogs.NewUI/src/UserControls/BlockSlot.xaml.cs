/*
 * Places an information panel in the left or right outer column of its grid according to
 * IsOnRightSide. It switches between scaled and full-size variants of several child controls when
 * the control's width crosses a threshold. Drag events are handed to the BlockSlotViewModel's
 * commands. IsOnRightSide changes go through the static OnPropertyChanged callback to the instance
 * layout method. Size changes restyle every TextBlock under the information panel with one of two
 * lazily cached styles.
 */
using System.Windows;
using System.Windows.Controls;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for BlockSlot.xaml
    /// </summary>
    public partial class BlockSlot : UserControl
    {
        /// <summary>
        /// Gap, in device-independent pixels, put on the side of the information panel that faces
        /// the middle column.
        /// </summary>
        public const float CENTER_MARGIN = 16f;
        /// <summary>
        /// Width below which the compact layout is used: 449 gives compact, while exactly 450 keeps
        /// the full-size layout.
        /// </summary>
        public const double MINIMUM_WIDTH_BEFORE_SCALING = 450;

        public static readonly DependencyProperty IsOnRightSideProperty =
            DependencyProperty.Register(nameof(IsOnRightSide), typeof(bool), typeof(BlockSlot), new PropertyMetadata(false, OnPropertyChanged));

        public bool IsOnRightSide
        {
            get => (bool)GetValue(IsOnRightSideProperty);
            set => SetValue(IsOnRightSideProperty, value);
        }

        public BlockSlot()
        {
            InitializeComponent();

            // The property callback only fires on a change, and the default is false, so the
            // initial left-side layout has to be applied here; it must follow InitializeComponent,
            // which creates informationPanelBorder.
            OnIsOnRightSidePropertyChanged();
        }

        private Style _informationPanelSmallTextStyle = null;
        /// <summary>
        /// Looked up once and then cached; if the resource is not a Style, the result is null and
        /// SetStyleRecursively leaves the text untouched.
        /// </summary>
        protected Style InformationPanelSmallTextStyle => _informationPanelSmallTextStyle ?? (_informationPanelSmallTextStyle = FindResource("txtBodySmall") as Style);

        private Style _informationPanelNormalTextStyle = null;
        protected Style InformationPanelNormalTextStyle => _informationPanelNormalTextStyle ?? (_informationPanelNormalTextStyle = FindResource("txtBodyMedium") as Style);


        protected void OnIsOnRightSidePropertyChanged()
        {
            // Right side: column 2 with a 16 left margin; left side: column 0 with a 16 right
            // margin, so the gap always faces column 1.
            Grid.SetColumn(informationPanelBorder, IsOnRightSide ? 2 : 0);
            informationPanelBorder.Margin = new Thickness(IsOnRightSide ? CENTER_MARGIN : 0, 0, IsOnRightSide ? 0 : CENTER_MARGIN, 0);
        }

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is shared through the metadata, so the property is checked before the
            // layout is re-applied.
            if (d is BlockSlot control)
            {
                if (e.Property == IsOnRightSideProperty)
                    control.OnIsOnRightSidePropertyChanged();
            }
        }

        private void me_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Each pair below is toggled in opposite directions, so exactly one variant of each is
            // visible at a time.
            bool belowMinimumSize = e.NewSize.Width < MINIMUM_WIDTH_BEFORE_SCALING;
            notEnoughSpaceViewbox.Visibility = belowMinimumSize ? Visibility.Visible : Visibility.Collapsed;
            notEnoughSpaceControl.Visibility = !belowMinimumSize ? Visibility.Visible : Visibility.Collapsed;
            
            blockButtonsViewbox.Visibility = belowMinimumSize ? Visibility.Visible : Visibility.Collapsed;
            blockButtonsControl.Visibility = !belowMinimumSize ? Visibility.Visible : Visibility.Collapsed;

            // Compact mode halves the vertical spacing: 10 becomes 5 and 20 becomes 10.
            blankInfoPanel.Margin= belowMinimumSize ? new Thickness(0, 5, 0, 0) : new Thickness(0, 10, 0, 0);
            stlInfoSingleTextBlock.Margin= belowMinimumSize ? new Thickness(0, 5, 0, 0) : new Thickness(0, 10, 0, 0);
            stlInfoMultiplePanel.Margin = belowMinimumSize ? new Thickness(0, 10, 0, 0) : new Thickness(0, 20, 0, 0);

            SetStyleRecursively<TextBlock>(informationPanel, belowMinimumSize ? InformationPanelSmallTextStyle : InformationPanelNormalTextStyle);
		}

        /// <summary>
        /// DataContext must be a BlockSlotViewModel; the raw DragEventArgs is passed as the command
        /// parameter.
        /// </summary>
        private void BlockPanel_DragEnter(object sender, DragEventArgs e)
        {
            ((BlockSlotViewModel)DataContext).BlockPanelDragEnterCommand.Execute(e);
        }

        private void BlockPanel_DragLeave(object sender, DragEventArgs e)
        {
            ((BlockSlotViewModel)DataContext).BlockPanelDragLeaveCommand.Execute(e);
        }

        private void BlockPanel_Drop(object sender, DragEventArgs e)
        {
            ((BlockSlotViewModel)DataContext).BlockPanelDropCommand.Execute(e);
        }

        /// <summary>
        /// Descends only through Decorator.Child and Panel.Children, so elements inside other
        /// containers are not reached. A null element or a null style stops that branch, and a
        /// child that is not a FrameworkElement becomes null through the cast.
        /// </summary>
        protected void SetStyleRecursively<T>(FrameworkElement uiElement, Style style)
            where T : FrameworkElement
        {
            if (uiElement == null || style == null)
                return;

            if (uiElement is T target)
                target.Style = style;

            if (uiElement is Decorator decorator)
                SetStyleRecursively<T>(decorator.Child as FrameworkElement, style);

            if (uiElement is Panel panel)
                foreach (var child in panel.Children)
                    SetStyleRecursively<T>(child as FrameworkElement, style);
        }
    }
}
