using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MacroRecorder.ViewModels;

namespace MacroRecorder
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly System.Windows.Forms.NotifyIcon _trayIcon;
        private string? _sortKey;
        private ListSortDirection _sortDirection;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();

            // Иконка в трее: свернутое окно скрывается, двойной клик возвращает его
            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "KeyClicker",
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };
            StateChanged += (s, e) =>
            {
                if (WindowState == WindowState.Minimized)
                    Hide();
            };
            Closed += (s, e) => _trayIcon.Dispose();
        }

        private MainViewModel ViewModel => (MainViewModel)DataContext;

        /// <summary>
        /// Показывает поверх всех окон обратный отсчет seconds, seconds - 1 ... 1, по секунде на число.
        /// </summary>
        public void ShowCountdown(int seconds)
        {
            var text = new TextBlock
            {
                Text = seconds.ToString(),
                FontSize = 48,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var countdownWindow = new Window
            {
                Owner = this,
                Topmost = true,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Width = 120,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = text
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) =>
            {
                if (--seconds > 0)
                {
                    text.Text = seconds.ToString();
                    return;
                }
                timer.Stop();
                countdownWindow.Close();
            };
            countdownWindow.Show();
            timer.Start();
        }

        // Сортировка по клику на заголовок: ключ в Tag, повторный клик меняет направление
        private void ActionsHeader_Click(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as GridViewColumnHeader)?.Tag is not string key)
                return;

            _sortDirection = key == _sortKey && _sortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            _sortKey = key;
            ViewModel.SortActions(key, _sortDirection);
        }

        private void ActionItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            var action = ((ListViewItem)sender).Content;
            if (ViewModel.EditActionCommand.CanExecute(action))
                ViewModel.EditActionCommand.Execute(action);
        }
    }
}
