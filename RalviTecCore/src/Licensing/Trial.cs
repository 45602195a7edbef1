using System.Text.Json;

namespace RalviTec.Core.Licensing;

/// <summary>
/// The Business trial is local: it starts when Business is first chosen, and
/// choosing again never restarts it. A business licence must replace it.
/// </summary>
public sealed class Trial(string path, Func<DateOnly> today)
{
    public const int Days = 30;

    private State? _state;

    public UsageKind? Usage => _state?.Usage;

    /// <summary>
    /// For example, a trial started on day N has 20 days left on day N+10 and 0 from day N+30. A
    /// start date in the future also gives 0.
    /// </summary>
    public int DaysLeft =>
        _state is { Usage: UsageKind.Business, TrialStarted: { } started }
            ? (today().DayNumber - started.DayNumber is var elapsed && elapsed < 0)
                ? 0 // guards against a clock set backwards
                : Math.Max(0, Days - elapsed)
            : 0;

    public bool IsActive => DaysLeft > 0;

    /// <summary>
    /// True once Business was chosen and no days remain, including when the clock reads before the
    /// start.
    /// </summary>
    public bool IsExpired => Usage == UsageKind.Business && !IsActive;

    public void Load()
    {
        try
        {
            _state = File.Exists(path)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(path))
                : null;
        }
        catch (JsonException) { _state = null; }
    }

    /// <summary>First run only — choosing "Personal" here never unlocks sessions.</summary>
    public void Choose(UsageKind usage)
    {
        // An existing start date is kept whatever is chosen now, so switching away and back never
        // resets the trial. A first Business choice starts it today.
        var started = _state?.TrialStarted ?? (usage == UsageKind.Business ? today() : null);
        _state = new State(usage, started);
        // Every choice is written to disk, even when it is unchanged.
        AppPaths.WriteAtomic(path, JsonSerializer.Serialize(_state));
    }

    private sealed record State(
        UsageKind Usage,
        DateOnly? TrialStarted);
}
