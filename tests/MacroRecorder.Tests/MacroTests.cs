using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Serialization;
using MacroRecorder.Models;
using Xunit;

namespace MacroRecorder.Tests;

public class MacroTests
{
    [Fact]
    public void MacroListKeepsEveryFieldThroughXml()
    {
        var time = new DateTime(2026, 3, 4, 5, 6, 7, 890);
        var macro = new Macro
        {
            Name = "Тестовый макрос",
            CreationDate = time,
            RepeatCount = 3,
            IsLooped = true,
            PlaybackSpeed = 150.5,
            PauseBetweenRepeats = 2,
            ExecutionTime = TimeSpan.FromMilliseconds(1234),
            Actions =
            {
                new MacroAction { Type = ActionType.MouseMove, X = 10, Y = -20, WaitTime = 5, Timestamp = time },
                new MacroAction { Type = ActionType.MouseClick, X = 30, Y = 40, MouseButton = MouseButton.Right, WaitTime = 6, Timestamp = time.AddSeconds(1) },
                new MacroAction { Type = ActionType.KeyDown, KeyCode = Key.A, WaitTime = 7, Timestamp = time.AddSeconds(2) },
                new MacroAction { Type = ActionType.KeyUp, KeyCode = Key.A, WaitTime = 8, Timestamp = time.AddSeconds(3) },
                new MacroAction { Type = ActionType.Wait, WaitTime = 500, Timestamp = time.AddSeconds(4) }
            }
        };

        var serializer = new XmlSerializer(typeof(List<Macro>));
        var writer = new StringWriter();
        serializer.Serialize(writer, new List<Macro> { macro });
        var read = Assert.Single((List<Macro>)serializer.Deserialize(new StringReader(writer.ToString()))!);

        Assert.Equal(
            (macro.Name, macro.CreationDate, macro.RepeatCount, macro.IsLooped, macro.PlaybackSpeed, macro.PauseBetweenRepeats, macro.ExecutionTime),
            (read.Name, read.CreationDate, read.RepeatCount, read.IsLooped, read.PlaybackSpeed, read.PauseBetweenRepeats, read.ExecutionTime));
        Assert.Equal(macro.Actions.Select(Fields), read.Actions.Select(Fields));
    }

    private static object Fields(MacroAction a) => (a.Type, a.X, a.Y, a.MouseButton, a.KeyCode, a.WaitTime, a.Timestamp);

    [Fact]
    public void ExecutionTimeFollowsPlaybackSpeedAndNotifiesTheList()
    {
        var macro = new Macro
        {
            PlaybackSpeed = 250,
            Actions = { new MacroAction { WaitTime = 100 }, new MacroAction { Type = ActionType.Wait, WaitTime = 400 } }
        };
        var changed = new List<string?>();
        macro.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        macro.CalculateExecutionTime();

        Assert.Equal(TimeSpan.FromMilliseconds(200), macro.ExecutionTime);
        Assert.Contains(nameof(Macro.ExecutionTime), changed);

        // Скорость 0 из сохраненного файла считается нормальной (100%)
        macro.PlaybackSpeed = 0;
        macro.CalculateExecutionTime();
        Assert.Equal(TimeSpan.FromMilliseconds(500), macro.ExecutionTime);
    }
}
