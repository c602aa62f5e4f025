/*
 * Base for the view models: PropertyChanged is raised directly on the context's synchronized
 * thread, and a call from any other thread is re-sent through the context.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
  public abstract class ViewModelBase : INotifyPropertyChanged
  {
    protected readonly WPFContext context = new();
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (context.IsSynchronized)
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      else
        context.Invoke(() => { OnPropertyChanged(propertyName); });
    }
  }
}
