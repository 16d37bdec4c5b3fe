using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MacroRecorder.Models;

/// <summary>
/// Записанный макрос с настройками воспроизведения; сохраняется через XmlSerializer
/// </summary>
public class Macro : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private int _repeatCount = 1;
    private bool _isLooped;
    private double _playbackSpeed = 200;
    private int _pauseBetweenRepeats;
    private TimeSpan _executionTime;

    public string Name { get => _name; set => SetField(ref _name, value); }

    public DateTime CreationDate { get; set; }

    public int RepeatCount { get => _repeatCount; set => SetField(ref _repeatCount, value); }

    public bool IsLooped { get => _isLooped; set => SetField(ref _isLooped, value); }

    // Скорость в процентах: 100 - нормальная, 200 - вдвое быстрее
    public double PlaybackSpeed { get => _playbackSpeed; set => SetField(ref _playbackSpeed, value); }

    // Пауза между повторами в секундах
    public int PauseBetweenRepeats { get => _pauseBetweenRepeats; set => SetField(ref _pauseBetweenRepeats, value); }

    public TimeSpan ExecutionTime { get => _executionTime; set => SetField(ref _executionTime, value); }

    public List<MacroAction> Actions { get; set; } = new();

    /// <summary>
    /// Время одного прохода действий с учетом скорости воспроизведения
    /// (скорость 0 и ниже считается нормальной, 100%, как при воспроизведении)
    /// </summary>
    public void CalculateExecutionTime()
    {
        double speed = PlaybackSpeed > 0 ? PlaybackSpeed : 100;
        ExecutionTime = TimeSpan.FromMilliseconds(Actions.Sum(a => (double)a.WaitTime) * 100 / speed);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
