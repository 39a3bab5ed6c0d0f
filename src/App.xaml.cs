using System.Windows;
using System.Windows.Threading;

namespace AAEmuLauncher;

public partial class App : Application
{
    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Объясняем языком человека, а не падаем без предупреждения.
        MessageBox.Show(e.Exception.Message, "BrareNex — ошибка",
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the launcher running after the message box instead of ending
        // the process.
        e.Handled = true;
    }
}
