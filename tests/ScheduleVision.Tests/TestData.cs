using Microsoft.Extensions.DependencyInjection;
using ScheduleAnalysis.DependencyInjection;
using SchedulePlan.DependencyInjection;
using ScheduleVisualization.DependencyInjection;

namespace ScheduleVision.Tests;

/// <summary>Test data under tests/Data and the services composed as App.OnStartup composes them.</summary>
internal static class TestData
{
    public static string Plan => Path.Combine(AppContext.BaseDirectory, "Data", "plan.xml");

    public static ServiceProvider Services() =>
        new ServiceCollection().AddSchedulePlan().AddScheduleAnalysis().AddScheduleVisualization().BuildServiceProvider();

    /// <summary>A fresh folder under the system temp folder.</summary>
    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "sv-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Writes text as a file in a fresh temp folder and returns its path.</summary>
    public static string WriteTemp(string text, string name = "plan.xml")
    {
        var path = Path.Combine(TempFolder(), name);
        File.WriteAllText(path, text);
        return path;
    }
}
