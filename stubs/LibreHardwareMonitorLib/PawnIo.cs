// Stand-in for LibreHardwareMonitorLib's PawnIo driver check (see Hardware.cs): on Linux the
// kernel's hwmon folder plays the part of the driver that most sensors need.
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor.PawnIo;

public static class PawnIo
{
    public static bool IsInstalled => Directory.Exists(Path.Combine(Computer.Root, "sys/class/hwmon"));
}
