using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Galvaza.Shared.Logger;

/// <summary>
/// Provides an asynchronous, queue-based logging mechanism that emits log entries to subscribers.
/// </summary>
/// <remarks>AsyncLogger allows you to log messages with different severity levels and process them
/// asynchronously. Log entries are delivered to subscribers through the LogReceived event, enabling flexible handling
/// of logs such as writing to files, databases, or user interfaces without blocking the main execution thread. This
/// class is suitable for scenarios where logging performance and concurrency are critical. All logging operations are
/// thread-safe.</remarks>
public sealed class AsyncLogger : IAsyncDisposable
{
    /// <summary>
    /// Lazy's default thread-safety mode runs the factory once, so concurrent first accesses to
    /// Instance share one logger and one processing task.
    /// </summary>
    private static readonly Lazy<AsyncLogger> Logger = new(() => new AsyncLogger());

    private readonly Channel<LogEntry> _channel;
    /// <summary>
    /// Because the channel is unbounded, writes never wait and TryWrite succeeds while the writer
    /// is open, but the queue grows without limit if subscribers fall behind producers.
    /// </summary>
    private readonly UnboundedChannelOptions _options = new()
    {
        // Allow multiple threads to call Log simultaneously (SingleWriter: false)
        SingleWriter = false,
        // Only one background task reads the queue at a time (SingleReader: true)
        SingleReader = true,
        // Prevent the logger thread from executing subscriber logic
        AllowSynchronousContinuations = false
    };
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _processingTask;

    private int _isDisposed;

    private AsyncLogger()
    {
        _channel = Channel.CreateUnbounded<LogEntry>(_options);
        // The reader loop runs on the thread pool for the whole lifetime of the instance,
        // independent of whichever thread first touched Instance.
        _processingTask = Task.Run(() => ProcessQueueAsync(_cts.Token));

        // Hooking process exit lets pending entries drain before the process ends, even when
        // DisposeAsync is never called explicitly.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    /// <summary>
    /// Gets the singleton instance of the asynchronous logger.
    /// </summary>
    /// <remarks>Use this property to access the shared asynchronous logger used throughout the
    /// application. The instance is initialized on first access and provides thread-safe logging operations. Avoid
    /// constructing additional logger instances when this singleton is available.</remarks>
    public static AsyncLogger Instance => Logger.Value;

    /// <summary>
    /// Gets a value indicating whether there are any event subscribers attached.
    /// </summary>
    /// <remarks>Use this property to determine if any handlers are currently subscribed to the event
    /// before raising or processing event-related logic. This can help avoid unnecessary work when there are no
    /// listeners.</remarks>
    public bool HasSubscribers => LogReceived is not null;

    /// <summary>
    /// Asynchronously releases all resources used by the current instance.
    /// </summary>
    /// <remarks>After calling this method, the instance should not be used. Any further operations on
    /// the instance may result in undefined behavior. This method is safe to call multiple times; subsequent calls
    /// have no effect.</remarks>
    /// <returns>A ValueTask that represents the asynchronous dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        // Only the first caller, whether an explicit dispose or the process-exit hook, gets past
        // this point; later calls return at once.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        // Detaching removes the AppDomain's reference to this instance.
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

        // Inform the channel no more items will be added
        _channel.Writer.TryComplete(); 

        // Once the writer is completed, Log calls are dropped because TryWrite returns false,
        // while entries already queued are still delivered before this await finishes.
        try
        {
            // Wait for the background task to process everything remaining
            await _processingTask; 
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cancellation comes only after the loop has drained, so queued entries are never cut
            // off by the token.
            await _cts.CancelAsync();
            _cts.Dispose();
        }
    }

    /// <summary>
    /// Occurs when a new log entry is received for processing.
    /// </summary>
    /// <remarks>Subscribe to this event to receive notifications about incoming log entries. Handlers
    /// are invoked on a background processing task, so ensure that handler code is thread-safe and
    /// does not block for extended periods. Unsubscribe from the event when the handler is no longer needed to avoid
    /// memory leaks.</remarks>
    public event Action<LogEntry>? LogReceived;

    /// <summary>
    /// Logs a message with the specified log level for a message produced by a custom string handler.
    /// </summary>
    /// <remarks>This method only logs the message if the specified log level is enabled. If logging is
    /// disabled for the given level, the message is not created or written. Use this overload to optimize performance
    /// when message construction is expensive or when working with custom string handlers.</remarks>
    /// <param name="level">The <see cref="LogLevel"/> at which to log the message. Determines the severity and visibility of the log
    /// entry.</param>
    /// <param name="handler">A reference to a <see cref="LogInterpolatedStringHandler"/> that constructs the log message. The handler is
    /// responsible for supplying the message content and may optimize message creation based on whether logging is
    /// enabled.</param>
    public void Log(LogLevel level, [InterpolatedStringHandlerArgument("", nameof(level))] ref LogInterpolatedStringHandler handler)
    {
        // A subscriber may attach between handler construction and this call, so skipping here
        // avoids enqueuing an empty message built by a disabled handler.
        if (!handler.IsEnabled)
        {
            return;
        }

        // This is the single ToStringAndClear call per handler; it releases the handler's buffer.
        this.Log(level, handler.ToStringAndClear());
    }

    /// <summary>
    /// Logs a message with the specified log level.
    /// </summary>
    /// <remarks>If no subscribers are attached to log events, the message is not recorded. The log
    /// entry is processed asynchronously.</remarks>
    /// <param name="level">The severity level of the log message. Determines the importance and filtering of the log entry.</param>
    /// <param name="message">The message content to be logged. Cannot be null.</param>
    public void Log(LogLevel level, string message)
    {
        // With no subscribers the entry is discarded rather than buffered, so a subscriber
        // attached later sees only entries logged after it attached.
        if (!this.HasSubscribers)
        {
            return;
        }

        // The timestamp is taken at the call, not at delivery, so queue delay does not shift the
        // recorded time.
        var entry = new LogEntry(DateTimeOffset.UtcNow, level, message);

        _channel.Writer.TryWrite(entry);
    }

    /// <summary>
    /// Logs a message at the Debug log level using the specified interpolated string handler.
    /// </summary>
    /// <remarks>This method is typically used with compiler support for interpolated string arguments to
    /// ensure that the message is only evaluated if the Debug log level is enabled. Use this method to avoid
    /// unnecessary string allocations when logging is disabled.</remarks>
    /// <param name="handler">An interpolated string handler responsible for constructing the log message. The handler must be
    /// initialized with appropriate literal and formatted values.</param>
    public void Debug([InterpolatedStringHandlerArgument("")] ref LogInterpolatedStringHandler handler)
    {
        this.Log(LogLevel.Debug, ref handler);
    }

    /// <summary>
    /// Logs a message with the Debug log level.
    /// </summary>
    /// <param name="message">The message to log at the Debug level. This value can be null.</param>
    public void Debug(string message)
    {
        this.Log(LogLevel.Debug, message);
    }

    /// <summary>
    /// Logs an informational message using the specified interpolated string handler.
    /// </summary>
    /// <remarks>This method is intended to be used with C# interpolated string handlers to avoid
    /// unnecessary string allocations when the message is not logged. Use this method to log messages at the
    /// Information level for general runtime events or flow of execution.</remarks>
    /// <param name="handler">An interpolated string handler that constructs the log message. The handler is responsible for supplying the
    /// message content in a deferred manner to optimize performance.</param>
    public void Information([InterpolatedStringHandlerArgument("")] ref LogInterpolatedStringHandler handler)
    {
        this.Log(LogLevel.Information, ref handler);
    }

    /// <summary>
    /// Logs an informational message to the current logging destination.
    /// </summary>
    /// <remarks>Use this method to record general informational messages that indicate normal application
    /// operation. The log level is set to Information. Ensure that logging is configured before calling this
    /// method.</remarks>
    /// <param name="message">The message to log as informational. Cannot be null.</param>
    public void Information(string message)
    {
        this.Log(LogLevel.Information, message);
    }

    /// <summary>
    /// Logs a warning message using the specified interpolated string handler.
    /// </summary>
    /// <remarks>This method is typically used with string interpolation to provide efficient logging of
    /// warning messages. The handler parameter enables deferred evaluation of the message, improving performance when
    /// logging is conditional.</remarks>
    /// <param name="handler">An interpolated string handler that constructs the warning message. The handler is responsible for capturing
    /// the message and its arguments for efficient logging.</param>
    public void Warning([InterpolatedStringHandlerArgument("")] ref LogInterpolatedStringHandler handler)
    {
        this.Log(LogLevel.Warning, ref handler);
    }

    /// <summary>
    /// Logs a warning message using the configured logging infrastructure.
    /// </summary>
    /// <param name="message">The warning message to log. Cannot be null.</param>
    public void Warning(string message)
    {
        this.Log(LogLevel.Warning, message);
    }

    /// <summary>
    /// Logs an error message using the specified interpolated string handler.
    /// </summary>
    /// <remarks>This method is typically used with string interpolation to efficiently log error
    /// messages. The handler parameter allows for deferred evaluation of the message content, which can improve
    /// performance when logging is conditional.</remarks>
    /// <param name="handler">An interpolated string handler that constructs the log message. The handler is responsible for providing
    /// the message content in a deferred manner to avoid unnecessary string allocations.</param>
    public void Error([InterpolatedStringHandlerArgument("")] ref LogInterpolatedStringHandler handler)
    {
        this.Log(LogLevel.Error, ref handler);
    }

    /// <summary>
    /// Logs an error message using the configured logging infrastructure.
    /// </summary>
    /// <param name="message">The error message to log. Cannot be null.</param>
    public void Error(string message)
    {
        this.Log(LogLevel.Error, message);
    }

    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        await foreach (var entry in _channel.Reader.ReadAllAsync(cancellationToken))
        {
            // Reading the event into a local freezes the subscriber set for this entry; it can be
            // null if everyone unsubscribed after the entry was queued, in which case the entry is
            // dropped.
            var handler = this.LogReceived;
            if (handler is not null)
            {
                // Each subscriber is invoked on its own so that one throwing does not stop
                // delivery to the rest, as a direct multicast invocation would.
                foreach (var subscriber in handler.GetInvocationList().Cast<Action<LogEntry>>())
                {
                    try
                    {
                        subscriber(entry);
                    }
                    catch (Exception ex)
                    {
                        // Failures go to Trace so that a broken subscriber does not feed new
                        // entries back into this queue.
                        Trace.TraceError($"Log subscriber failure: {ex}");
                    }
                }
            }
        }
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        // Blocks the process-exit thread until the queue drains.
        this.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
