namespace RalviTec.Core.Ssh;

/// <summary>Runs work that may block on its own thread.</summary>
internal static class Blocking
{
    /// <summary>
    /// LongRunning gives the work its own thread, so blocking calls do not hold pool threads. Once
    /// started, the work cannot be cancelled.
    /// </summary>
    public static Task<T> Run<T>(Func<T> action) => Task.Factory.StartNew(
        action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    public static Task Run(Action action) => Task.Factory.StartNew(
        action, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
