/*
 * Shows a read-only help window built entirely in code: a scroll viewer wraps a vertical stack of
 * bold section headings, each followed by an indented, wrapping text block, with a close button at
 * the bottom. All text is fixed except the macro file location, which is computed from the user's
 * application-data folder each time the dialog is constructed. Nothing here reads the app's actual
 * hotkeys or speed settings, so the listed values must be kept in step with them by hand.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace MacroRecorder
{
    /// <summary>
    /// Окно справки для приложения KeyClicker
    /// </summary>
    public class HelpDialog : Window
    {
        /// <summary>
        /// The window has no XAML, so the constructor builds the whole visual tree and sets the
        /// order of every element in the stack.
        /// </summary>
        public HelpDialog()
        {
            Title = "Справка - KeyClicker";
            Width = 550;
            Height = 480;
            // CenterOwner positions the window relative to its Owner, which the caller must set
            // before Show or ShowDialog for the centering to apply.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // Создаем содержимое окна
            ScrollViewer scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(10)
            };
            
            // Children appear top to bottom in the order they are added, so each heading must be
            // added just before its body text.
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(5)
            };
            
            // Заголовок
            stackPanel.Children.Add(new TextBlock
            {
                Text = "KeyClicker - программа для записи и воспроизведения макросов",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            
            // Основные возможности
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Основные возможности:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            // Body blocks use a 10-unit left margin to indent them under their heading, and the
            // verbatim string's trailing line break leaves a blank line before the next heading.
            TextBlock featuresText = new TextBlock
            {
                Text = @"• Запись движений мыши, нажатий клавиш и кликов
• Сохранение и загрузка записанных макросов
• Настройка скорости воспроизведения
• Многократное повторение макроса
• Экспорт и импорт макросов
",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 0, 0, 10)
            };
            stackPanel.Children.Add(featuresText);
            
            // Горячие клавиши
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Горячие клавиши:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            TextBlock hotkeysText = new TextBlock
            {
                Text = @"• Ctrl + R: Начать запись нового макроса
• Ctrl + S: Остановить запись или воспроизведение
• DELETE: Удалить выбранные действия
• Правый клик: Открыть контекстное меню для действий
",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 0, 0, 10)
            };
            stackPanel.Children.Add(hotkeysText);
            
            // Инструкция по использованию
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Инструкция по использованию:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            // Doubled quotes inside this verbatim string render as single quotes around button
            // captions, and the leading spaces are kept literally to indent the sub-items.
            TextBlock instructionsText = new TextBlock
            {
                Text = @"1. Запись макроса:
   - Нажмите кнопку ""Начать запись"" или Ctrl+R
   - Выполните нужные действия мышью и клавиатурой
   - Нажмите ""Остановить"" или Ctrl+S для завершения записи
   - При необходимости сохраните макрос с новым именем

2. Воспроизведение макроса:
   - Выберите макрос из списка слева
   - Нажмите ""Воспроизвести""
   - Для остановки нажмите ""Остановить"" или Ctrl+S

3. Редактирование действий:
   - Выделите одно или несколько действий
   - Нажмите DELETE для удаления или используйте контекстное меню
   - Используйте правый клик для редактирования действия
   - При редактировании автоматически создается новая версия

4. Экспорт/Импорт макросов:
   - Для экспорта выберите макрос и нажмите ""Экспорт""
   - Для импорта нажмите ""Импорт"" и выберите файл
",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 0, 0, 10)
            };
            stackPanel.Children.Add(instructionsText);
            
            // Настройки скорости
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Настройки скорости:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            TextBlock speedText = new TextBlock
            {
                Text = @"Скорость воспроизведения задается в процентах:
• 100% - нормальная скорость
• 200% - х2 скорость (по умолчанию)
• 500% - х5 скорость
",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 0, 0, 10)
            };
            stackPanel.Children.Add(speedText);
            
            // Информация о файлах
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Расположение файлов:",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            // Path.Combine joins the roaming application-data folder with KeyClicker and
            // macros.xml, so the shown path follows the current user's profile; it is only
            // displayed and never checked for existence.
            TextBlock filesText = new TextBlock
            {
                Text = $@"Сохраненные макросы хранятся в файле:
{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KeyClicker", "macros.xml")}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(10, 0, 0, 10)
            };
            stackPanel.Children.Add(filesText);
            
            // Кнопка закрытия
            Button closeButton = new Button
            {
                Content = "Закрыть",
                Width = 80,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Close works whether the dialog was opened with Show or ShowDialog, unlike setting
            // DialogResult, which needs a modal window.
            closeButton.Click += (s, e) => Close();
            stackPanel.Children.Add(closeButton);
            
            // The stack sits inside the scroll viewer, so long text scrolls vertically while the
            // 10-unit margin keeps it off the window edges.
            scrollViewer.Content = stackPanel;
            Content = scrollViewer;
        }
    }
}
