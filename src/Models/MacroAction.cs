using System;
using System.Windows.Input;

namespace MacroRecorder.Models;

/// <summary>
/// Одно записанное или добавленное действие макроса
/// </summary>
public class MacroAction
{
    public ActionType Type { get; set; }

    // Экранные координаты в пикселях
    public int X { get; set; }
    public int Y { get; set; }

    public MouseButton? MouseButton { get; set; }

    public Key? KeyCode { get; set; }

    // Миллисекунды ожидания перед действием; для Wait - само ожидание
    public int WaitTime { get; set; }

    public DateTime Timestamp { get; set; }

    public override string ToString()
    {
        return Type switch
        {
            ActionType.MouseMove => $"Перемещение мыши в ({X}, {Y})",
            ActionType.MouseClick => $"Клик {MouseButton} в ({X}, {Y})",
            ActionType.KeyDown => $"Нажатие клавиши {KeyCode}",
            ActionType.KeyUp => $"Отпускание клавиши {KeyCode}",
            _ => $"Ожидание {WaitTime} мс"
        };
    }
}
