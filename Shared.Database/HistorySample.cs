/*
 * Holds one timestamped history value, kept as raw text.
 */
namespace Shared.Database;

public sealed class HistorySample
{
    public DateTime Time { get; set; }

    public string ValueRaw { get; set; } = string.Empty;
}
