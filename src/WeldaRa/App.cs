using System;
using System.Windows;

namespace WeldaRa
{
    /// <summary>
    /// The program's start: opens the map window.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new MainWindow());
        }
    }
}
