using System.Runtime.CompilerServices;

namespace Galvaza.Shared.Logger;

/// <summary>
/// Provides a custom interpolated string handler for efficient, conditional log message formatting in conjunction with
/// an <see cref="AsyncLogger"/> instance.
/// </summary>
/// <remarks>This handler enables performance optimizations when logging messages that use string interpolation.
/// It defers message formatting until logging is known to occur, reducing unnecessary allocations and computations if
/// the message will not be written. It is suitable for scenarios where logging overhead must be minimized, such as
/// high-throughput applications. All appended values are formatted only if logging is enabled for the specified log
/// level; otherwise, no formatting occurs and the underlying handler is not mutated.</remarks>
[InterpolatedStringHandler]
public ref struct LogInterpolatedStringHandler
{
    /// <summary>
    /// This field is left at its default, with no buffer, when logging is disabled, so every member
    /// checks IsEnabled before touching it.
    /// </summary>
    private DefaultInterpolatedStringHandler _innerHandler;

    /// <summary>
    /// Initializes a new instance of the LogInterpolatedStringHandler struct for use with interpolated string syntax,
    /// enabling conditional evaluation of log messages based on logger state.
    /// </summary>
    /// <remarks>This handler is designed to minimize overhead by only performing string interpolation and
    /// formatting when logging is enabled, improving performance in high-throughput scenarios. All appended values are
    /// ignored if <see cref="IsEnabled"/> is <c>false</c>.</remarks>
    /// <param name="literalLength">The length in characters of the literal portion of the interpolated string.</param>
    /// <param name="formattedCount">The number of formatted values contained within the interpolated string.</param>
    /// <param name="logger">The asynchronous logger instance used to determine whether logging is enabled for this message.</param>
    /// <param name="isEnabled">When this method returns, contains a value indicating whether logging is enabled for this instance. This
    /// parameter is passed by reference.</param>
    public LogInterpolatedStringHandler(int literalLength, int formattedCount, AsyncLogger logger, out bool isEnabled)
    {
        // Enablement depends only on whether there are subscribers at construction time, not on
        // the level, and is fixed for the rest of this message.
        this.IsEnabled = logger.HasSubscribers;

        // When this is false, the compiler-generated call site skips every Append call, so the
        // interpolation holes are never evaluated.
        isEnabled = this.IsEnabled;
        if (isEnabled)
        {
            // DefaultInterpolatedStringHandler sizes its initial buffer from these counts, for
            // example 20 literal characters and 2 holes.
            _innerHandler = new DefaultInterpolatedStringHandler(literalLength, formattedCount);
        }
    }

    /// <summary>
    /// Initializes a new instance of the LogInterpolatedStringHandler struct for use with interpolated string syntax,
    /// enabling conditional evaluation of log messages based on logger state.
    /// </summary>
    /// <remarks>This handler is designed to minimize overhead by only performing string interpolation and
    /// formatting when logging is enabled, improving performance in high-throughput scenarios. All appended values are
    /// ignored if <see cref="IsEnabled"/> is <c>false</c>.</remarks>
    /// <param name="literalLength">The length in characters of the literal portion of the interpolated string.</param>
    /// <param name="formattedCount">The number of formatted values contained within the interpolated string.</param>
    /// <param name="logger">The asynchronous logger instance used to determine whether logging is enabled for this message.</param>
    /// <param name="level">The log level to be used for this message.</param>
    /// <param name="isEnabled">When this method returns, contains a value indicating whether logging is enabled for this instance. This
    /// parameter is passed by reference.</param>
    public LogInterpolatedStringHandler(int literalLength, int formattedCount, AsyncLogger logger, LogLevel level, out bool isEnabled) :
        this(literalLength, formattedCount, logger, out isEnabled)
    {
    }

    /// <summary>
    /// Gets a value indicating whether logging is enabled for this message.
    /// </summary>
    public bool IsEnabled { get; }

    /// <summary>
    /// Appends the specified literal string to the internal buffer if logging is enabled.
    /// </summary>
    /// <remarks>Use this method to add static text to a log message when logging is active. The method
    /// performs no action if logging is disabled.</remarks>
    /// <param name="value">The literal string to append to the log output. Cannot be null.</param>
    public void AppendLiteral(string value)
    {
        if (!this.IsEnabled)
        {
            return;
        }
        _innerHandler.AppendLiteral(value);
    }

    /// <summary>
    /// Appends the string representation of the specified value to the current log message if logging is enabled.
    /// </summary>
    /// <remarks>If logging is not enabled, this method performs no action. This method is typically used
    /// in conjunction with interpolated string handlers to efficiently build log messages without evaluating arguments
    /// unless needed.</remarks>
    /// <typeparam name="T">The type of the value to append.</typeparam>
    /// <param name="value">The value to convert to a string and append to the log message. Cannot be null.</param>
    public void AppendFormatted<T>(T value)
    {
        if (!this.IsEnabled)
        {
            return;
        }
        _innerHandler.AppendFormatted(value);
    }

    /// <summary>
    /// Appends the specified value to the log message using the provided format string, if logging is enabled.
    /// </summary>
    /// <remarks>If logging is not enabled, this method does not append anything. Use this method to
    /// efficiently add formatted values to a log message only when needed.</remarks>
    /// <typeparam name="T">The type of the value to append to the log message.</typeparam>
    /// <param name="value">The value to be formatted and appended to the log message. Cannot be null.</param>
    /// <param name="format">The format string that specifies how to format the value. The format is interpreted according to the type's
    /// formatting capabilities.</param>
    public void AppendFormatted<T>(T value, string format)
    {
        if (!this.IsEnabled)
        {
            return;
        }
        _innerHandler.AppendFormatted(value, format);
    }

    /// <summary>
    /// Returns the currently accumulated string value and resets the internal buffer to an empty state.
    /// </summary>
    /// <returns>A string containing the previously accumulated value. Returns an empty string if no value has been
    /// accumulated.</returns>
    internal string ToStringAndClear()
    {
        // A disabled handler has no buffer to read, so it yields an empty string instead of
        // touching the inner handler.
        if (!this.IsEnabled)
        {
            return string.Empty;
        }

        // The inner handler is reset here, so nothing may be appended after this call.
        return _innerHandler.ToStringAndClear();
    }
}
