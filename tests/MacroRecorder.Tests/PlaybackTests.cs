using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MacroRecorder.Models;
using Xunit;

namespace MacroRecorder.Tests;

// Wait actions only: playback sends no input, so it runs without Windows.
public class PlaybackTests
{
    private static Macro WaitMacro(int waitTime, int count)
    {
        var macro = new Macro { PlaybackSpeed = 100 };
        for (int i = 0; i < count; i++)
            macro.Actions.Add(new MacroAction { Type = ActionType.Wait, WaitTime = waitTime });
        return macro;
    }

    [Fact]
    public void RepeatedPlaybackReportsEachPassAndActionThenCompletesOnce()
    {
        var macro = WaitMacro(1, 2);
        macro.RepeatCount = 3;
        var recorder = new Models.MacroRecorder();
        var events = new List<string>();
        recorder.RepeatCountChanged += (s, e) => events.Add($"повтор {e.currentRepeat}/{e.totalRepeats}");
        recorder.PlaybackProgress += (s, e) => events.Add($"{e.progress}% #{e.actionIndex} {e.currentExecutingAction != null}");
        recorder.PlaybackComplete += (s, e) => events.Add("конец");

        recorder.PlayMacro(macro, CancellationToken.None);

        var pass = new[] { "50% #0 True", "100% #1 True" };
        var expected = new List<string>();
        for (int i = 1; i <= 3; i++)
        {
            expected.Add($"повтор {i}/3");
            expected.AddRange(pass);
        }
        expected.Add("100% #-1 False");
        expected.Add("конец");
        Assert.Equal(expected, events);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LoopedPlaybackRunsUntilStoppedAndDoesNotComplete(bool byStopPlayback)
    {
        var macro = WaitMacro(5, 1);
        macro.IsLooped = true;
        var recorder = new Models.MacroRecorder();
        var totals = new List<int>();
        var secondPass = new ManualResetEventSlim();
        int ends = 0;
        recorder.RepeatCountChanged += (s, e) =>
        {
            lock (totals) totals.Add(e.totalRepeats);
            if (e.currentRepeat == 2) secondPass.Set();
        };
        recorder.PlaybackProgress += (s, e) => { if (e.actionIndex < 0) Interlocked.Increment(ref ends); };
        recorder.PlaybackComplete += (s, e) => Interlocked.Increment(ref ends);
        using var cancellation = new CancellationTokenSource();

        var playback = Task.Run(() => recorder.PlayMacro(macro, cancellation.Token));
        Assert.True(secondPass.Wait(TimeSpan.FromSeconds(5)));
        if (byStopPlayback)
            recorder.StopPlayback();
        else
            cancellation.Cancel();

        await playback.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, ends);
        lock (totals) Assert.All(totals, total => Assert.Equal(-1, total));
    }

    [Fact]
    public void HigherSpeedPlaysFaster()
    {
        var recorder = new Models.MacroRecorder();

        TimeSpan Play(double speed)
        {
            var macro = WaitMacro(100, 2);
            macro.PlaybackSpeed = speed;
            var watch = Stopwatch.StartNew();
            recorder.PlayMacro(macro, CancellationToken.None);
            return watch.Elapsed;
        }

        TimeSpan fast = Play(400);
        TimeSpan slow = Play(50);

        Assert.True(fast * 3 < slow, $"400%: {fast}, 50%: {slow}");
    }
}
