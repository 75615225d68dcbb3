namespace Galvaza.Shared.Logger;

/// <summary>
/// Represents a record that encapsulates a log entry, including its timestamp, severity level, and message content.
/// </summary>
/// <remarks>Use this type to model structured log data for logging frameworks or monitoring systems. The record
/// provides value-based equality and is suitable for serialization or comparison scenarios. All members are immutable
/// after initialization.</remarks>
/// <param name="Timestamp">The date and time, including time zone offset, when the log entry was created.</param>
/// <param name="Level">The severity level of the log entry, indicating its importance or category.</param>
/// <param name="Message">The descriptive message associated with the log entry. Cannot be null.</param>
public readonly record struct LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Message);
