using System;
using System.Collections.Generic;

namespace RalviTec.Core.Team;

/// <summary>How often a server list should poll a linked database.</summary>
public static class ServerSync
{
    /// <summary>
    /// Also used by Format as minutes per hour.
    /// </summary>
    public const int DefaultMinutes = 60;

    /// <summary>Retry interval when syncing fails, so as not to abuse a dead server.</summary>
    static readonly TimeSpan Retry = TimeSpan.FromMinutes(5);

    /// <summary>Values selectable in the UI.</summary>
    public static IReadOnlyList<int> Minutes { get; } = [5, 10, 15, 30, 60, 120, 240, 480, 1440];

    public static bool IsDue(ServerSource source, DateTime? loaded, DateTime? failed, DateTime now)
    {
        // Intervals are clamped to 5–1440 minutes but not snapped to the list. For example, 0
        // becomes 5 and 7 stays 7.
        var interval = TimeSpan.FromMinutes(Math.Clamp(source.SyncMinutes, Minutes[0], Minutes[^1]));
        // A failure less than five minutes old blocks syncing, even if nothing was ever loaded. A
        // failure time in the future is ignored.
        if (failed is { } failure && failure <= now && now - failure < Retry)
        {
            return false;
        }

        // A load time in the future counts as due.
        return loaded is not { } success || success > now || now - success >= interval;
    }

    /// <summary>A human label like "15 min" or "1 h"</summary>
    public static string Format(int minutes) => minutes >= DefaultMinutes ? $"{minutes / DefaultMinutes} h" : $"{minutes} min";
}
