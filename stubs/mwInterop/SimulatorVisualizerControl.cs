// Stands in for the MeldeRix engine's (mwInterop) WPF host of the 3-D view,
// MeldeRix.CNCSimVisualization.WPF.SimulatorVisualizerControl: an empty UserControl that creates its SimulatorVisualizer,
// exposes it, and passes its size on to it. Nothing is drawn.
using System.Windows.Controls;

namespace MeldeRix.CNCSimVisualization.WPF
{
    public class SimulatorVisualizerControl : UserControl
    {
        public SimulatorVisualizerControl()
        {
            SizeChanged += (s, e) => SimulatorVisualizer.ClientSize = new Point2d<int>((int)e.NewSize.Width, (int)e.NewSize.Height);
        }

        public SimulatorVisualizer SimulatorVisualizer { get; } = new SimulatorVisualizer();
    }
}
