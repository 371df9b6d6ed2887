namespace TorlaRo;

/// <summary>One poll of the machine, as the overlay shows it. A null reading is one the sensors did not give.</summary>
public sealed record Vitals(
    float? CpuTemp, float? CpuUsage, float? CpuPower,
    float? GpuTemp, float? GpuUsage, float? GpuPower, float? GpuPowerLimit,
    float? RamUsage, float? RamUsed, float? RamTotal,
    IReadOnlyList<FanReading> Fans, bool DriverInstalled, string? Error)
{
    /// <summary>No readings, no fans, no error. DriverInstalled is true, so a failed read shows its error and no driver warning.</summary>
    public static readonly Vitals Empty = new(null, null, null, null, null, null, null, null, null, null, [], true, null);
}

/// <summary>One fan: its speed in RPM and its duty in %.</summary>
public sealed record FanReading(string Label, float? Rpm, float? Control);
