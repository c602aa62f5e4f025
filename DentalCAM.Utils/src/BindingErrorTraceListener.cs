/*
 * Shows WPF data binding trace messages in pop-up boxes. SetTrace registers one shared listener on
 * the binding trace source. Write fragments collect in a buffer until WriteLine completes a
 * message, which is then queued to the UI dispatcher as a message box. Pressing Cancel calls
 * CloseTrace, which flushes, detaches and drops the listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Diagnostics;

namespace DentalCAM.Utils
{
  public class BindingErrorTraceListener : DefaultTraceListener
  {
    /// <summary>
    /// Single shared instance; null while tracing is off, so SetTrace adds it to the source only
    /// once.
    /// </summary>
    private static BindingErrorTraceListener listener;

    // new listener Write and WriteLine methods, as required
    StringBuilder Message = new StringBuilder();

    public static void SetTrace(SourceLevels level = SourceLevels.Warning,
                                TraceOptions options = TraceOptions.None)
    {
      if (listener == null)
      {
        listener = new BindingErrorTraceListener();
        PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
      }
      // Options and level are updated on every call, even when the listener already exists.
      listener.TraceOutputOptions = options;
      PresentationTraceSources.DataBindingSource.Switch.Level = level;      
    }

    public static void CloseTrace()
    {
      if (listener != null)
      {
        listener.Flush();
        listener.Close();
        PresentationTraceSources.DataBindingSource.Listeners.Remove(listener);
        listener = null;
      }
    }

    public override void Write(string message)
    {
      this.Message.Append(message);
    }

    public override void WriteLine(string message)
    {
      this.Message.Append(message);
      // The text is captured and the buffer cleared before queuing, because the dialog runs later
      // while the buffer keeps filling.
      var final = Message.ToString();
      Message.Clear();
      // BeginInvoke returns at once, so the tracing thread is not blocked while the box is open.
      Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                 (Action)(() =>
      {
        if ( MessageBox.Show(final, "Binding Error" , MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
        {
          CloseTrace();
        }
      }));
    }
  }
}
