/*
 * Asks the user for one line of text in a small modal window: a label with the question, a text
 * box and OK/Cancel buttons stacked in three auto-sized grid rows. The caller may preset Answer as
 * the default, shows the window with ShowDialog, and reads Answer only when the result is true,
 * because Answer changes only on OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace MacroRecorder
{
    public class InputDialog : Window
    {
        private TextBox _textBox;
        
        public string Answer { get; set; }
        
        public InputDialog(string title, string question)
        {
            this.Title = title;
            this.Width = 300;
            this.Height = 150;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // Создаем элементы UI
            Grid grid = new Grid();
            // Three auto-height rows hold the question, the input and the buttons in that order,
            // and Grid.SetRow below picks the row for each.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            
            Label questionLabel = new Label { Content = question, Margin = new Thickness(10, 10, 10, 5) };
            Grid.SetRow(questionLabel, 0);
            grid.Children.Add(questionLabel);
            
            // Callers set Answer after the constructor, so the box is filled from it again when the
            // window loads.
            _textBox = new TextBox { Text = Answer, Margin = new Thickness(10, 5, 10, 10) };
            Loaded += (s, e) => _textBox.Text = Answer;
            Grid.SetRow(_textBox, 1);
            grid.Children.Add(_textBox);
            
            StackPanel buttonPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 10)
            };
            
            Button okButton = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 5, 0) };
            okButton.Click += OkButton_Click;
            
            Button cancelButton = new Button { Content = "Отмена", Width = 70 };
            cancelButton.Click += CancelButton_Click;
            
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            
            Grid.SetRow(buttonPanel, 2);
            grid.Children.Add(buttonPanel);
            
            this.Content = grid;
            
            // Фокус на текстовое поле
            _textBox.Focus();
        }
        
        /// <summary>
        /// Copies the box text into Answer before closing, so Cancel or closing the window leaves
        /// Answer at its preset value; an empty box yields an empty string.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Answer = _textBox.Text;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
