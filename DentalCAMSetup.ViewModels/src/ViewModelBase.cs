/*
 * Base for view models that raise PropertyChanged. When the WPFContext is not synchronized, the
 * notification re-invokes itself through that context, so handlers run only where IsSynchronized
 * holds. CallerMemberName supplies the name of the calling property when no name is passed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;

namespace DentalCAMSetup.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        // application context for wpf classes
        protected readonly WPFContext context = new WPFContext();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (context.IsSynchronized)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs(propertyName));
            }
            else
            {
                context.Invoke(new Action(delegate
                {
                    this.OnPropertyChanged(propertyName);
                }));
            }
        }
    }
}
