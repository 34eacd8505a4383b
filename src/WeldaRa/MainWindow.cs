using System.Windows;
using System.Windows.Controls;

namespace WeldaRa
{
    /// <summary>
    /// The map window: lists the road networks and shows the chosen one.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly ListBox networkList = new ListBox();

        public MainWindow()
        {
            Width = 1000;
            Height = 700;
            foreach (RoadNetwork network in RoadNetworks.Networks)
                networkList.Items.Add(network.Name);
            networkList.SelectionChanged += (s, e) => ShowNetwork(RoadNetworks.GetNetwork((string)networkList.SelectedItem));

            DockPanel root = new DockPanel();
            DockPanel.SetDock(networkList, Dock.Left);
            root.Children.Add(networkList);
            Content = root;
            networkList.SelectedIndex = 0;
        }

        private void ShowNetwork(RoadNetwork network)
        {
            if (network == null)
                return;
            Title = network.Info;
        }
    }
}
