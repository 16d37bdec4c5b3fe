/*
 * Lets the user change a macro's name, repeat count, loop flag, pause between repeats and playback
 * speed in a two-column form of labels and inputs. The constructor copies the macro's current
 * values into the controls as text. Save parses and range-checks them, writes them straight onto
 * the same Macro object the caller passed in, then closes with a true result. Cancel writes
 * nothing, though a Save attempt that failed validation may already have changed some fields.
 */
using System.Windows;
using System.Windows.Controls;
using MacroRecorder.Models;

namespace MacroRecorder
{
    public class MacroEditDialog : Window
    {
        private TextBox _nameTextBox;
        private TextBox _repeatCountTextBox;
        private CheckBox _isLoopedCheckBox;
        private TextBox _pauseTextBox;
        private TextBox _speedTextBox;
        
        /// <summary>
        /// Reference to the caller's macro: edits land on it directly, so there is no copy to
        /// commit or discard.
        /// </summary>
        private Macro _macro;
        
        public MacroEditDialog(Macro macro)
        {
            _macro = macro;
            
            this.Title = "Редактирование макроса";
            this.Width = 400;
            this.Height = 320;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // Создаем элементы UI
            Grid grid = new Grid();
            // Six auto rows: five label/input pairs in rows 0 to 4 and the button panel in row 5.
            for (int i = 0; i < 6; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            }
            // The first column sizes to the widest label, and the star column gives the inputs all
            // the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            
            // Название
            Label nameLabel = new Label { Content = "Имя макроса:", Margin = new Thickness(10, 10, 5, 5) };
            Grid.SetRow(nameLabel, 0);
            Grid.SetColumn(nameLabel, 0);
            grid.Children.Add(nameLabel);
            
            _nameTextBox = new TextBox { Text = macro.Name, Margin = new Thickness(5, 10, 10, 5) };
            Grid.SetRow(_nameTextBox, 0);
            Grid.SetColumn(_nameTextBox, 1);
            grid.Children.Add(_nameTextBox);
            
            // Количество повторений
            Label repeatCountLabel = new Label { Content = "Количество повторений:", Margin = new Thickness(10, 5, 5, 5) };
            Grid.SetRow(repeatCountLabel, 1);
            Grid.SetColumn(repeatCountLabel, 0);
            grid.Children.Add(repeatCountLabel);
            
            _repeatCountTextBox = new TextBox { Text = macro.RepeatCount.ToString(), Margin = new Thickness(5, 5, 10, 5) };
            Grid.SetRow(_repeatCountTextBox, 1);
            Grid.SetColumn(_repeatCountTextBox, 1);
            grid.Children.Add(_repeatCountTextBox);
            
            // Циклическое выполнение
            Label isLoopedLabel = new Label { Content = "Циклическое выполнение:", Margin = new Thickness(10, 5, 5, 5) };
            Grid.SetRow(isLoopedLabel, 2);
            Grid.SetColumn(isLoopedLabel, 0);
            grid.Children.Add(isLoopedLabel);
            
            _isLoopedCheckBox = new CheckBox 
            { 
                IsChecked = macro.IsLooped, 
                Margin = new Thickness(5, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(_isLoopedCheckBox, 2);
            Grid.SetColumn(_isLoopedCheckBox, 1);
            grid.Children.Add(_isLoopedCheckBox);
            
            // Пауза между повторениями
            Label pauseLabel = new Label { Content = "Пауза между повторами (сек):", Margin = new Thickness(10, 5, 5, 5) };
            Grid.SetRow(pauseLabel, 3);
            Grid.SetColumn(pauseLabel, 0);
            grid.Children.Add(pauseLabel);
            
            _pauseTextBox = new TextBox { Text = macro.PauseBetweenRepeats.ToString(), Margin = new Thickness(5, 5, 10, 5) };
            Grid.SetRow(_pauseTextBox, 3);
            Grid.SetColumn(_pauseTextBox, 1);
            grid.Children.Add(_pauseTextBox);
            
            // Скорость воспроизведения
            Label speedLabel = new Label { Content = "Скорость воспроизведения (%):", Margin = new Thickness(10, 5, 5, 5) };
            Grid.SetRow(speedLabel, 4);
            Grid.SetColumn(speedLabel, 0);
            grid.Children.Add(speedLabel);
            
            _speedTextBox = new TextBox { Text = macro.PlaybackSpeed.ToString(), Margin = new Thickness(5, 5, 10, 5) };
            Grid.SetRow(_speedTextBox, 4);
            Grid.SetColumn(_speedTextBox, 1);
            grid.Children.Add(_speedTextBox);
            
            // Кнопки
            StackPanel buttonPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 10, 10)
            };
            
            Button saveButton = new Button { Content = "Сохранить", Width = 80, Margin = new Thickness(0, 0, 5, 0) };
            saveButton.Click += SaveButton_Click;
            
            Button cancelButton = new Button { Content = "Отмена", Width = 80 };
            cancelButton.Click += CancelButton_Click;
            
            buttonPanel.Children.Add(saveButton);
            buttonPanel.Children.Add(cancelButton);
            
            Grid.SetRow(buttonPanel, 5);
            // Spanning both columns lets the right-aligned panel reach the window's right edge
            // instead of staying inside the label column.
            Grid.SetColumnSpan(buttonPanel, 2);
            grid.Children.Add(buttonPanel);
            
            this.Content = grid;
        }
        
        /// <summary>
        /// Validates the fields in a fixed order and stops at the first bad one with an error box,
        /// leaving the dialog open; fields written before that point stay changed on the macro. For
        /// example, with repeat count 3 and pause -1, Name and RepeatCount are already updated when
        /// the pause error shows.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The name is taken as typed, with no check for empty or duplicate names.
            _macro.Name = _nameTextBox.Text;
            
            // Only integers of 1 or more pass, so "0", "-2", "2.5" or text all show the error.
            if (int.TryParse(_repeatCountTextBox.Text, out int repeatCount) && repeatCount > 0)
            {
                _macro.RepeatCount = repeatCount;
            }
            else
            {
                MessageBox.Show("Количество повторений должно быть положительным числом", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Zero is allowed here, unlike the repeat count, while "-1" or a fraction is rejected.
            if (int.TryParse(_pauseTextBox.Text, out int pause) && pause >= 0)
            {
                _macro.PauseBetweenRepeats = pause;
            }
            else
            {
                MessageBox.Show("Время паузы должно быть неотрицательным числом", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // double.TryParse uses the current culture, matching the ToString that filled the box,
            // so the decimal separator follows system settings; "150" gives 150 and "0" is
            // rejected.
            if (double.TryParse(_speedTextBox.Text, out double speed) && speed > 0)
            {
                _macro.PlaybackSpeed = speed;
            }
            else
            {
                MessageBox.Show("Скорость должна быть положительным числом", "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // IsChecked is nullable, and a null third state is saved as false.
            _macro.IsLooped = _isLoopedCheckBox.IsChecked ?? false;
            
            // Reached only when all three numbers are valid; closes the modal dialog with a true
            // result.
            DialogResult = true;
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
