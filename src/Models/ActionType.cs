namespace MacroRecorder.Models;

/// <summary>
/// Тип действия макроса
/// </summary>
public enum ActionType
{
    MouseMove,
    MouseClick,
    KeyDown,
    KeyUp,
    Wait
}
