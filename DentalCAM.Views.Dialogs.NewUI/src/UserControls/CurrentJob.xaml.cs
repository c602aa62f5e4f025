/*
 * Displays a job's progress on one of two SegmentedProgressBar instances, chosen by
 * DetailsVisibility. NonDetailsVisibility is kept as its inverse through the property callback.
 * When the DataContext changes, the control moves its PropertyChanged subscription from the old
 * JobViewModel to the new one. Each ProgressBarValue change starts a storyboard that animates the
 * active bar from its currently displayed value. Brush, border and command dependency properties
 * are also exposed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI.UserControls
{
    /// <summary>
    /// Interaction logic for CurrentJob.xaml
    /// </summary>
    public partial class CurrentJob : UserControl
    {
        /// <summary>
        /// The default is Visible, which matches NonDetailsVisibility's default of Collapsed, so
        /// both start consistent before any change fires the callback.
        /// </summary>
        public static readonly DependencyProperty DetailsVisibilityProperty = DependencyProperty.Register(
            "DetailsVisibility", typeof(Visibility), typeof(CurrentJob), new PropertyMetadata(Visibility.Visible, DetailsVisibilityChangedCallback));

        public Visibility DetailsVisibility
        {
            get => (Visibility)GetValue(DetailsVisibilityProperty);
            set => SetValue(DetailsVisibilityProperty, value);
        }

        /// <summary>
        /// Has no property wrapper; only the DetailsVisibility callback writes it.
        /// </summary>
        public static readonly DependencyProperty NonDetailsVisibilityProperty = DependencyProperty.Register(
            "NonDetailsVisibility", typeof(Visibility), typeof(CurrentJob), new PropertyMetadata(Visibility.Collapsed));

        public static void DetailsVisibilityChangedCallback(object sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as CurrentJob).SetValue(NonDetailsVisibilityProperty, Invert((Visibility) e.NewValue));
        }

        /// <summary>
        /// Hidden also maps to Visible, because only Visible maps to Collapsed.
        /// </summary>
        private static Visibility Invert(Visibility value) => value == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        

        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
            "Background", typeof(Brush), typeof(CurrentJob), new PropertyMetadata(new SolidColorBrush(Colors.White)));

        public Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register(
            "BorderBrush", typeof(Brush), typeof(CurrentJob), new PropertyMetadata(new SolidColorBrush(Colors.Black)));

        public Brush BorderBrush
        {
            get => (Brush)GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        public static readonly DependencyProperty BorderThicknessProperty = DependencyProperty.Register(
            "BorderThickness", typeof(Thickness), typeof(CurrentJob), new PropertyMetadata(new Thickness(1)));

        public Thickness BorderThickness
        {
            get => (Thickness)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }

        public static readonly DependencyProperty DetailsPressedCommandProperty =
            DependencyProperty.Register("DetailsPressedCommand", typeof(DelegateCommand), typeof(CurrentJob));

        public DelegateCommand DetailsPressedCommand
        {
            get => (DelegateCommand)GetValue(DetailsPressedCommandProperty);
            set => SetValue(DetailsPressedCommandProperty, value);
        }

        public CurrentJob()
        {
            InitializeComponent();
            // Subscribed here, so the first assigned DataContext is also caught, with a null
            // OldValue.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Detaching the old view model stops a replaced job from animating this control; a
        /// DataContext that is not a JobViewModel is ignored.
        /// </summary>
        protected void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue is JobViewModel oldJob)
                oldJob.PropertyChanged -= OnViewModelPropertyChanged;

            if (args.NewValue is JobViewModel newJob)
                newJob.PropertyChanged += OnViewModelPropertyChanged;
        }

        /// <summary>
        /// Only ProgressBarValue triggers an animation; every other property name is ignored.
        /// </summary>
        protected void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args != null)
                if (sender is JobViewModel jobViewModel)
                    if (args.PropertyName == nameof(JobViewModel.ProgressBarValue))
                        AnimateProgressBar(jobViewModel.ProgressBarValue);

        }

        protected void AnimateProgressBar(double newValue)
        {
            // While an animation runs, Value returns the animated value, so a new animation
            // continues from the displayed position. By default, Begin replaces the running
            // animation.
            double currentValue = ActiveProgressBar.Value;

            // Decreases always take 1 s. Increases take one second per unit of difference: 20 to
            // 50 takes 30 s, 50 to 20 takes 1 s, and an equal value gives a zero duration.
            Duration duration = currentValue > newValue
                ? new Duration(TimeSpan.FromSeconds(1))
                : new Duration(TimeSpan.FromSeconds(Math.Abs(newValue - currentValue)));

            DoubleAnimation animation = new DoubleAnimation(currentValue, newValue, duration);
            Storyboard.SetTarget(animation, ActiveProgressBar);
            Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(SegmentedProgressBar.Value)));

            Storyboard storyboard = new Storyboard { Children = { animation } };
            storyboard.Begin();
        }

        /// <summary>
        /// Any value other than Visible (Collapsed or Hidden) selects ProgressBarForJobDetails;
        /// Visible selects ProgressBarForJobQueue.
        /// </summary>
        public SegmentedProgressBar ActiveProgressBar => DetailsVisibility != Visibility.Visible
            ? ProgressBarForJobDetails 
            : ProgressBarForJobQueue;
    }
}
