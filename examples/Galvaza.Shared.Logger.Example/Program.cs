using Galvaza.Shared.Logger;

var logger = AsyncLogger.Instance;
// Subscribe before logging: entries logged while nobody listens are not delivered to later
// handlers.
logger.LogReceived += entry => Console.WriteLine($"{entry.Level}: {entry.Message}");

var itemCount = 3;
var elapsedSeconds = 1.5;
logger.Debug("Starting the example");
logger.Information($"Loaded {itemCount} items in {elapsedSeconds:F2} s");
logger.Warning($"Only {itemCount} items were found");
logger.Error("Could not save the items");

// No wait here: the logger delivers what is still queued when the process exits.
