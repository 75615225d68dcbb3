/*
 * Exercises the shared logger singleton by subscribing handlers to LogReceived, logging, and
 * awaiting delivery, since entries reach handlers asynchronously. CollectAsync subscribes a
 * collector, runs the logging action, waits until the requested number of entries arrives, and
 * then unsubscribes. Because every test uses the same instance and its subscriber list, each test
 * removes every handler it adds before finishing. The last test runs the example program as a
 * child process to check that entries still queued at exit are delivered.
 */
using System.Diagnostics;
using Xunit;

namespace Galvaza.Shared.Logger.Tests;

/// <summary>
/// Tests of the shared <see cref="AsyncLogger"/> instance, kept in one class so that they run one at a time.
/// </summary>
public class AsyncLoggerTests
{
    /// <summary>
    /// Bounds every wait, so a lost entry fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly AsyncLogger _logger = AsyncLogger.Instance;

    /// <summary>
    /// Plain messages arrive in the order logged, with their level and a UTC timestamp.
    /// </summary>
    [Fact]
    public async Task PlainMessagesArriveInOrderWithLevelAndUtcTimestamp()
    {
        // Taken before logging, so each timestamp must fall between this and the time checked
        // after delivery.
        var before = DateTimeOffset.UtcNow;
        var entries = await this.CollectAsync(5, () =>
        {
            _logger.Log(LogLevel.Warning, "logged");
            _logger.Debug("debug");
            _logger.Information("information");
            _logger.Warning("warning");
            _logger.Error("error");
        });

        var expected = new[]
        {
            (LogLevel.Warning, "logged"),
            (LogLevel.Debug, "debug"),
            (LogLevel.Information, "information"),
            (LogLevel.Warning, "warning"),
            (LogLevel.Error, "error")
        };
        Assert.Equal(expected, entries.Select(entry => (entry.Level, entry.Message)));
        Assert.All(entries, entry => Assert.Equal(TimeSpan.Zero, entry.Timestamp.Offset));
        Assert.All(entries, entry => Assert.InRange(entry.Timestamp, before, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// An interpolated message is formatted while someone listens, and neither evaluated nor delivered otherwise.
    /// </summary>
    [Fact]
    public async Task InterpolatedMessageIsFormattedOnlyWhileSomeoneListens()
    {
        var evaluations = 0;
        string Evaluate()
        {
            evaluations++;
            return "value";
        }

        // No handler is subscribed at this point, so the interpolated argument must not be
        // evaluated and the count stays zero.
        _logger.Log(LogLevel.Error, $"unheard {Evaluate()}");
        Assert.Equal(0, evaluations);

        // The format specifier must be applied, so 255 with X4 becomes four uppercase hex digits,
        // "00FF".
        var entries = await this.CollectAsync(1, () => _logger.Information($"{Evaluate()} is {255:X4}"));

        Assert.Equal("value is 00FF", Assert.Single(entries).Message);
        Assert.Equal(LogLevel.Information, entries[0].Level);
    }

    /// <summary>
    /// Every subscriber gets each entry even when another throws, which is reported through Trace, and an
    /// unsubscribed handler gets nothing more.
    /// </summary>
    [Fact]
    public async Task EverySubscriberGetsEntriesDespiteOneThatThrows()
    {
        var report = new StringWriter();
        var listener = new TextWriterTraceListener(report);
        var firstMessages = new List<string>();
        var secondMessages = new List<string>();
        var secondReceived = new SemaphoreSlim(0);
        // This handler is added first, so the handlers added after it must still receive entries
        // even though it throws.
        Action<LogEntry> failing = _ => throw new InvalidOperationException("subscriber broke");
        Action<LogEntry> first = entry => firstMessages.Add(entry.Message);
        Action<LogEntry> second = entry =>
        {
            secondMessages.Add(entry.Message);
            secondReceived.Release();
        };

        Trace.Listeners.Add(listener);
        _logger.LogReceived += failing;
        _logger.LogReceived += first;
        _logger.LogReceived += second;
        try
        {
            Assert.True(_logger.HasSubscribers);
            _logger.Information("one");
            Assert.True(await secondReceived.WaitAsync(Timeout));
            // The first handler is removed only after "one" has reached the second handler, so
            // "two" must reach the second handler but not the first.
            _logger.LogReceived -= first;
            _logger.Information("two");
            Assert.True(await secondReceived.WaitAsync(Timeout));
        }
        finally
        {
            _logger.LogReceived -= failing;
            _logger.LogReceived -= first;
            _logger.LogReceived -= second;
            Trace.Listeners.Remove(listener);
        }

        // All three handlers were removed in the finally block, so none should remain.
        Assert.False(_logger.HasSubscribers);
        Assert.Equal(new[] { "one" }, firstMessages);
        Assert.Equal(new[] { "one", "two" }, secondMessages);
        Assert.Contains("Log subscriber failure: System.InvalidOperationException: subscriber broke", report.ToString());
    }

    /// <summary>
    /// The example program ends without waiting, and process exit still delivers every entry it queued, in order.
    /// </summary>
    [Fact]
    public async Task ProcessExitDeliversEveryQueuedEntry()
    {
        var startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Galvaza.Shared.Logger.Example.dll"))
        {
            RedirectStandardOutput = true,
            Environment = { ["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1" }
        };
        using var process = Process.Start(startInfo)!;
        // Reading starts before the wait, so a full output pipe cannot block the child while the
        // test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var exited = process.WaitForExit(Timeout);
        if (!exited)
        {
            // Ends a stuck child so that it does not outlive the test; the assertion below then
            // reports the failure.
            process.Kill();
        }

        Assert.True(exited);
        Assert.Equal(0, process.ExitCode);
        var expected = new[]
        {
            "Debug: Starting the example",
            "Information: Loaded 3 items in 1.50 s",
            "Warning: Only 3 items were found",
            "Error: Could not save the items"
        };
        // The final newline would otherwise leave an empty last piece, so RemoveEmptyEntries drops
        // it.
        Assert.Equal(expected, (await output).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    private async Task<List<LogEntry>> CollectAsync(int count, Action log)
    {
        var entries = new List<LogEntry>();
        // Keeps the awaiting test code from resuming inline on the thread that raised LogReceived,
        // inside Collect.
        var delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Collect(LogEntry entry)
        {
            entries.Add(entry);
            // Completes on exactly the count-th entry; later entries are still added to the list
            // but do not complete the task again.
            if (entries.Count == count)
            {
                delivered.TrySetResult();
            }
        }

        _logger.LogReceived += Collect;
        try
        {
            log();
            await delivered.Task.WaitAsync(Timeout);
        }
        finally
        {
            // Runs even when the wait times out, so the shared logger keeps no collector from this
            // call.
            _logger.LogReceived -= Collect;
        }

        return entries;
    }
}
