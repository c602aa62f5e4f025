/*
 * Import tab whose progress bar follows the view model's ImportedObjectsPercentage. The view model
 * comes from the DataContext set by the XAML, and its change events feed a storyboard that
 * animates the bar to each new value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DentalCAM.ViewModels;

namespace DentalCAM.Views.Dialogs.NewUI
{
    public partial class ImportTab : UserControl
    {
        public ImportTabViewModel ViewModel { get; set; }
        
        public ImportTab()
        {
            InitializeComponent();
            
            // Relies on InitializeComponent having set the DataContext to an ImportTabViewModel;
            // otherwise ViewModel is null and the subscription below throws.
            ViewModel = DataContext as ImportTabViewModel;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImportTabViewModel.ImportedObjectsPercentage))
            {
                this.AnimateProgressBar(this.ViewModel.ImportedObjectsPercentage);
            }
        }


        /// <summary>
        /// Seconds of animation per unit of progress change.
        /// </summary>
        private double _progressAnimationSpeed = 3;
        
        /// <summary>
        /// Animate the importer progress bar to the given value.
        /// </summary>
        /// <param name="newValue">new progress bar value</param>
        protected void AnimateProgressBar(double newValue)
        {
            var oldValue = progressBar.Value;
            // Decreases jump straight to the value; increases take the difference times the speed,
            // for example from 10 to 11 lasts 3 seconds.
            var duration = oldValue > newValue ? new Duration(TimeSpan.Zero) : new Duration(TimeSpan.FromSeconds(Math.Abs(newValue - oldValue) * _progressAnimationSpeed));
            DoubleAnimation animation = new DoubleAnimation(oldValue,
                newValue, 
                duration);
            Storyboard.SetTarget(animation, this.progressBar);
            Storyboard.SetTargetProperty(animation, new PropertyPath(ProgressBar.ValueProperty));

            Storyboard story = new Storyboard();
            story.Children.Add(animation);
            // Every call starts a new storyboard from the bar's current value; by default Begin
            // replaces any running animation on the same property.
            story.Begin();
        }
    }
}
