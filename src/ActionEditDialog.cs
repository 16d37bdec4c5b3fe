/*
 * A modal WPF dialog, built entirely in code, for editing one MacroAction. The constructor copies
 * the incoming action into EditedAction, builds a four-row grid (type picker, read-only summary,
 * parameter panel, buttons), and then fills the parameter panel. Changing the type rewrites
 * EditedAction.Type and rebuilds the parameter controls for that type. Save parses only the
 * controls belonging to the current type into EditedAction and closes with DialogResult true. On
 * bad input it shows a message box and the dialog stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MacroRecorder.Models;

namespace MacroRecorder
{
    public class ActionEditDialog : Window
    {
        /// <summary>
        /// Holds the working copy; the action passed to the constructor is only read, never
        /// written. It carries the result when DialogResult is true.
        /// </summary>
        public MacroAction EditedAction { get; private set; }

        /// <summary>
        /// The editor fields below are reassigned each time the parameter panel is rebuilt, so only
        /// those for the current type point at visible controls.
        /// </summary>
        private TextBox _waitTimeTextBox;
        private ComboBox _actionTypeComboBox;
        /// <summary>
        /// Emptied and refilled by UpdateParameterPanel, so it must exist before that method is
        /// first called.
        /// </summary>
        private StackPanel _parameterPanel;

        // Элементы для редактирования для разных типов действий
        private TextBox _xCoordTextBox;
        /// <summary>
        /// Like _xCoordTextBox, this is created only for MouseMove and MouseClick.
        /// </summary>
        private TextBox _yCoordTextBox;
        /// <summary>
        /// Created only for MouseClick.
        /// </summary>
        private ComboBox _mouseButtonComboBox;
        /// <summary>
        /// Created only for KeyDown and KeyUp.
        /// </summary>
        private ComboBox _keyCodeComboBox;

        /// <summary>
        /// The caller must supply a non-null action, since its properties are read straight away.
        /// </summary>
        public ActionEditDialog(MacroAction action)
        {
            // Инициализация окна
            Title = "Редактирование действия";
            Width = 400;
            Height = 300;
            // CenterOwner centres the dialog only if the caller sets Owner; otherwise WPF places
            // it as if the location were Manual.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Создаем копию действия
            EditedAction = new MacroAction
            {
                Type = action.Type,
                X = action.X,
                Y = action.Y,
                MouseButton = action.MouseButton,
                KeyCode = action.KeyCode,
                WaitTime = action.WaitTime,
                Timestamp = action.Timestamp
            };

            // Создание пользовательского интерфейса
            Grid mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            // The star row lets the parameter panel take the height left over after the auto-sized
            // rows.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            // Панель выбора типа действия
            StackPanel typePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10)
            };

            typePanel.Children.Add(new Label { Content = "Тип действия:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });

            _actionTypeComboBox = new ComboBox
            {
                Width = 200,
                Margin = new Thickness(0),
                IsEditable = false
            };

            // Добавляем все доступные типы действий
            _actionTypeComboBox.Items.Add(ActionType.MouseMove);
            // The items are boxed ActionType values, so SelectedItem can be cast straight back to
            // ActionType in the handler.
            _actionTypeComboBox.Items.Add(ActionType.MouseClick);
            _actionTypeComboBox.Items.Add(ActionType.KeyDown);
            _actionTypeComboBox.Items.Add(ActionType.KeyUp);
            _actionTypeComboBox.Items.Add(ActionType.Wait);

            // Выбираем текущий тип действия
            _actionTypeComboBox.SelectedItem = action.Type;
            // The handler is attached only after the initial selection is set. Otherwise that
            // selection would call UpdateParameterPanel while _parameterPanel is still null.
            _actionTypeComboBox.SelectionChanged += ActionTypeComboBox_SelectionChanged;

            typePanel.Children.Add(_actionTypeComboBox);
            Grid.SetRow(typePanel, 0);
            mainGrid.Children.Add(typePanel);

            // Информационная строка
            TextBlock infoTextBlock = new TextBlock
            {
                Text = action.ToString(),
                Margin = new Thickness(10, 0, 10, 10),
                TextWrapping = TextWrapping.Wrap,
                FontStyle = FontStyles.Italic
            };

            // This summary is built once from the original action and does not update as fields
            // are edited.
            Grid.SetRow(infoTextBlock, 1);
            mainGrid.Children.Add(infoTextBlock);

            // Панель с параметрами для редактирования
            _parameterPanel = new StackPanel { Margin = new Thickness(10, 10, 10, 10) };
            Grid.SetRow(_parameterPanel, 2);
            mainGrid.Children.Add(_parameterPanel);

            // Панель с кнопками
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

            Grid.SetRow(buttonPanel, 3);
            mainGrid.Children.Add(buttonPanel);

            // Установка содержимого окна
            Content = mainGrid;

            // Обновление панели параметров для текущего типа действия
            UpdateParameterPanel();
        }

        private void ActionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem can be null if the selection is cleared, and that case is ignored.
            if (_actionTypeComboBox.SelectedItem != null)
            {
                EditedAction.Type = (ActionType)_actionTypeComboBox.SelectedItem;
                UpdateParameterPanel();
            }
        }

        /// <summary>
        /// Rebuilds the panel from EditedAction's current values, so text typed but not saved is
        /// lost on a type switch. For example, typing X=500 under MouseMove, switching to Wait and
        /// back refills X from EditedAction.X. A type with no case leaves the panel empty.
        /// </summary>
        private void UpdateParameterPanel()
        {
            _parameterPanel.Children.Clear();

            switch (EditedAction.Type)
            {
                case ActionType.MouseMove:
                    AddCoordinatesControls();
                    break;

                case ActionType.MouseClick:
                    AddCoordinatesControls();
                    AddMouseButtonControl();
                    break;

                case ActionType.KeyDown:
                case ActionType.KeyUp:
                    AddKeyCodeControl();
                    break;

                case ActionType.Wait:
                    AddWaitTimeControl();
                    break;
            }
        }

        private void AddCoordinatesControls()
        {
            StackPanel coordPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 5)
            };

            coordPanel.Children.Add(new Label { Content = "X:", VerticalAlignment = VerticalAlignment.Center });

            _xCoordTextBox = new TextBox
            {
                Text = EditedAction.X.ToString(),
                Width = 60,
                Margin = new Thickness(5, 0, 15, 0)
            };
            coordPanel.Children.Add(_xCoordTextBox);

            coordPanel.Children.Add(new Label { Content = "Y:", VerticalAlignment = VerticalAlignment.Center });

            _yCoordTextBox = new TextBox
            {
                Text = EditedAction.Y.ToString(),
                Width = 60,
                Margin = new Thickness(5, 0, 0, 0)
            };
            coordPanel.Children.Add(_yCoordTextBox);

            _parameterPanel.Children.Add(coordPanel);
        }

        private void AddMouseButtonControl()
        {
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 5)
            };

            buttonPanel.Children.Add(new Label { Content = "Кнопка мыши:", VerticalAlignment = VerticalAlignment.Center });

            _mouseButtonComboBox = new ComboBox
            {
                Width = 120,
                Margin = new Thickness(5, 0, 0, 0)
            };

            _mouseButtonComboBox.Items.Add(System.Windows.Input.MouseButton.Left);
            _mouseButtonComboBox.Items.Add(System.Windows.Input.MouseButton.Right);
            _mouseButtonComboBox.Items.Add(System.Windows.Input.MouseButton.Middle);

            // A null MouseButton falls back to Left, so the combo always starts with a selection.
            _mouseButtonComboBox.SelectedItem = EditedAction.MouseButton ?? System.Windows.Input.MouseButton.Left;
            buttonPanel.Children.Add(_mouseButtonComboBox);

            _parameterPanel.Children.Add(buttonPanel);
        }

        private void AddKeyCodeControl()
        {
            StackPanel keyPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 5)
            };

            keyPanel.Children.Add(new Label { Content = "Клавиша:", VerticalAlignment = VerticalAlignment.Center });

            _keyCodeComboBox = new ComboBox
            {
                Width = 150,
                Margin = new Thickness(5, 0, 0, 0)
            };

            // Every Key value except None is offered.
            foreach (System.Windows.Input.Key key in Enum.GetValues(typeof(System.Windows.Input.Key)))
            {
                if (key != System.Windows.Input.Key.None)
                {
                    _keyCodeComboBox.Items.Add(key);
                }
            }

            // Key.None was left out of the items, so a null KeyCode leaves the combo with no
            // selection.
            _keyCodeComboBox.SelectedItem = EditedAction.KeyCode ?? System.Windows.Input.Key.None;
            keyPanel.Children.Add(_keyCodeComboBox);

            _parameterPanel.Children.Add(keyPanel);
        }

        private void AddWaitTimeControl()
        {
            StackPanel waitPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 5)
            };

            waitPanel.Children.Add(new Label { Content = "Время ожидания (мс):", VerticalAlignment = VerticalAlignment.Center });

            _waitTimeTextBox = new TextBox
            {
                Text = EditedAction.WaitTime.ToString(),
                Width = 100,
                Margin = new Thickness(5, 0, 0, 0)
            };
            waitPanel.Children.Add(_waitTimeTextBox);

            _parameterPanel.Children.Add(waitPanel);
        }

        /// <summary>
        /// Only the fields for the current type are validated and copied. The rest keep the values
        /// copied from the original action. Validation failures are thrown as exceptions and caught
        /// below, so DialogResult stays unset and the window stays open.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                switch (EditedAction.Type)
                {
                    case ActionType.MouseMove:
                        // int.TryParse rejects decimals and blanks, so "12.5" or "" fails and the
                        // catch block reports the error.
                        if (int.TryParse(_xCoordTextBox.Text, out int x) && int.TryParse(_yCoordTextBox.Text, out int y))
                        {
                            EditedAction.X = x;
                            EditedAction.Y = y;
                        }
                        else
                        {
                            throw new Exception("Координаты должны быть числами");
                        }
                        break;

                    case ActionType.MouseClick:
                        if (int.TryParse(_xCoordTextBox.Text, out int clickX) && int.TryParse(_yCoordTextBox.Text, out int clickY))
                        {
                            EditedAction.X = clickX;
                            EditedAction.Y = clickY;
                            EditedAction.MouseButton = (System.Windows.Input.MouseButton)_mouseButtonComboBox.SelectedItem;
                        }
                        else
                        {
                            throw new Exception("Координаты должны быть числами");
                        }
                        break;

                    case ActionType.KeyDown:
                    case ActionType.KeyUp:
                        EditedAction.KeyCode = (System.Windows.Input.Key)_keyCodeComboBox.SelectedItem;
                        break;

                    case ActionType.Wait:
                        // Zero and negative values are rejected. "250" is accepted, while "0" or
                        // "-5" raises the error message.
                        if (int.TryParse(_waitTimeTextBox.Text, out int waitTime) && waitTime > 0)
                        {
                            EditedAction.WaitTime = waitTime;
                        }
                        else
                        {
                            throw new Exception("Время ожидания должно быть положительным числом");
                        }
                        break;
                }

                // Setting DialogResult closes a window that was shown with ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка ввода", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog closes with false, and EditedAction keeps any type change made through
            // the combo.
            DialogResult = false;
        }
    }
}
