using MELVINIX.Telemetry.Enums;
using MELVINIX.Telemetry.Interfaces;
using Prism.Services.Dialogs;

namespace MELVINIX.Tests;

/// <summary>
/// Telemetry that keeps what the program records: events, exceptions, messages and measurement sets.
/// </summary>
public sealed class RecordingTelemetry : ITelemetryService
{
    public List<(string Name, Dictionary<string, string> Tags)> Events { get; } = new();

    public List<(Exception Exception, Dictionary<string, string> Tags)> Exceptions { get; } = new();

    public List<(string Message, List<KeyValuePair<string, string>> Tags, List<KeyValuePair<string, object>> Extras)> Messages { get; } = new();

    public List<(string Name, IDictionary<string, double> Measurements, List<KeyValuePair<string, string>> Tags)> Measurements { get; } = new();

    public void AddBreadcrumbs(string message, TelemetryLevel telemetryLevel = TelemetryLevel.Info) { }

    public void RecordEvent(string eventName, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info)
    {
        lock (Events)
        {
            Events.Add((eventName, tagProperties?.ToDictionary(tag => tag.Key, tag => tag.Value)));
        }
    }

    public void RecordException(Exception ex, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null)
    {
        lock (Exceptions)
        {
            Exceptions.Add((ex, tagProperties?.GroupBy(tag => tag.Key).ToDictionary(group => group.Key, group => group.Last().Value)));
        }
    }

    public void RecordMessage(string message, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, TelemetryLevel telemetryLevel = TelemetryLevel.Info, IReadOnlyList<string> fingerprint = null)
    {
        lock (Messages)
        {
            Messages.Add((message, tagProperties?.ToList() ?? new(), extraProperties?.ToList() ?? new()));
        }
    }

    public void RecordMeasurements(string name, double value, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance") { }

    public void RecordMultipleMeasurements(string transactionName, IDictionary<string, double> measurements, TelemetryMeasurementUnit measurementUnit, IEnumerable<KeyValuePair<string, string>> tagProperties = null, IEnumerable<KeyValuePair<string, object>> extraProperties = null, string operation = "performance")
    {
        lock (Measurements)
        {
            Measurements.Add((transactionName, measurements, tagProperties?.ToList() ?? new()));
        }
    }
}

/// <summary>
/// A dialog service that keeps the name and title of each dialog the program opens, and answers none.
/// </summary>
public sealed class RecordingDialogs : IDialogService
{
    public List<(string Name, string Title)> Shown { get; } = new();

    public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Record(name, parameters);

    public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) => Record(name, parameters);

    private void Record(string name, IDialogParameters parameters)
    {
        lock (Shown)
        {
            Shown.Add((name, parameters?.GetValue<string>("Title")));
        }
    }
}

internal static class Waiting
{
    /// <summary>
    /// Waits up to five seconds for a condition the program meets on another thread.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            await Task.Delay(20);
        }
    }
}
