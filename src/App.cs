using System.Windows;

namespace TalriNor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // before MainWindow (StartupUri) opens
            AppSettings.Load();
            License.Load();
            base.OnStartup(e);
        }
    }
}
