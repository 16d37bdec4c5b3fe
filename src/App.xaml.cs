using System.Windows;
using System.Threading;

namespace MacroRecorder
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Named mutex that enforces a single running copy; stays null in a second copy so OnExit
        /// knows there is nothing to release.
        /// </summary>
        private static Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Проверяем, не запущено ли уже приложение
            _mutex = new Mutex(true, "KeyClickerMacroRecorder", out bool createdNew);

            // createdNew is false when another process already holds the name; initiallyOwned was
            // requested but not granted.
            if (!createdNew)
            {
                // Если мьютекс не создан, значит приложение уже запущено
                MessageBox.Show(
                    "Кликер уже открыт в другом окне (проверьте в Трее)",
                    "Приложение уже запущено",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Этот экземпляр не владеет мьютексом
                _mutex.Dispose();
                // Cleared so OnExit skips ReleaseMutex, which would throw on a mutex this process
                // does not own.
                _mutex = null;
                
                // Завершаем текущий экземпляр приложения
                Shutdown();
                // Returning before base.OnStartup keeps StartupUri from opening the main window in
                // the second copy.
                return;
            }

            // Если это первый экземпляр, продолжаем запуск
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_mutex != null)
            {
                // Release must happen on the thread that acquired it, which is the UI thread that
                // ran OnStartup.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
            base.OnExit(e);
        }
    }
}
