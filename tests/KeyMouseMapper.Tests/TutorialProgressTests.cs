/*
 * Checks that TutorialProgress writes every change straight to tutorial_progress.json, by reading
 * the file back rather than trusting in-memory state.
 */
using System.Text.Json;
using KeyMouseMapper.Services;
using Xunit;

namespace KeyMouseMapper.Tests;

public class TutorialProgressTests
{
    [Fact]
    public void Progress_IsWrittenToDiskAndResetClearsIt()
    {
        // Reset runs first so progress left by earlier runs cannot leak into the counts.
        TutorialProgress.Reset();
        TutorialProgress.MarkCompleted("flash");
        TutorialProgress.MarkCompleted("flash");
        TutorialProgress.SetLastStep("rotation");
        TutorialProgress.Mode = "bogus";

        var onDisk = ReadFile();
        Assert.Equal(new[] { "flash" }, onDisk.Completed);
        Assert.Equal("rotation", onDisk.LastStep);
        // Marking a step twice stores it once, and an unrecognized Mode is saved as an empty
        // string.
        Assert.Equal("", onDisk.Mode);
        Assert.Equal(1, TutorialProgress.CompletedCount);

        foreach (var step in TutorialProgress.MainFlow) TutorialProgress.MarkCompleted(step);
        // Finished becomes true once every step in MainFlow is completed.
        Assert.True(ReadFile().Finished);

        TutorialProgress.Reset();
        Assert.Empty(ReadFile().Completed);
        Assert.False(TutorialProgress.IsCompleted("flash"));
    }

    private static TutorialProgress.Data ReadFile() =>
        JsonSerializer.Deserialize<TutorialProgress.Data>(File.ReadAllText(Path.Combine(TestEnvironment.AppData, "tutorial_progress.json")))!;
}
