using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;

namespace TorlaRo;

/// <summary>
/// Reads full sensor data through LibreHardwareMonitorLib and its bundled PawnIo
/// (portable IO driver) — no separate LibreHardwareMonitor.exe needed, and the
/// understanding is identical to the one inside LHM itself.
/// </summary>
public sealed class SensorReader : IDisposable
{
    private Computer _computer = CreateComputer();
    private readonly UpdateVisitor _visitor = new();
    private bool _opened;

    /// <summary>Whether the PawnIo driver is usable (needed for most sensors).</summary>
    public static bool DriverInstalled
    {
        get
        {
            // Any exception from the driver check counts as not installed.
            try { return PawnIo.IsInstalled; } catch { return false; }
        }
    }

    private static Computer CreateComputer() => new()
    {
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,
        IsControllerEnabled = true,
        IsStorageEnabled = false,
        IsNetworkEnabled = false,
        IsBatteryEnabled = false,
        IsPsuEnabled = false,
    };

    public void Open()
    {
        // Read calls Open on every poll, so a second call must do nothing.
        if (_opened) return;
        _computer.Open();
        _opened = true;
    }

    /// <summary>Recreate the computer object (used after resume / re-install).</summary>
    public void Reopen()
    {
        Dispose();
        _computer = CreateComputer();
        Open();
    }

    /// <summary>Poll every sensor and map it onto the app's Vitals model.</summary>
    public Vitals Read()
    {
        try
        {
            Open();
            // Sensor values are only refreshed by this visit. Without it every Read would return
            // the same stale numbers.
            _computer.Accept(_visitor);

            float? cpuTemp = null, cpuUsage = null, cpuPower = null;
            float? gpuTemp = null, gpuUsage = null, gpuPower = null, gpuPowerLimit = null;
            float? ramUsage = null, ramUsed = null, ramAvail = null;
            var fans = new List<FanReading>();

            foreach (var hw in _computer.Hardware)
            {
                switch (hw.HardwareType)
                {
                    case HardwareType.Cpu:
                        // Package and Tctl/Tdie names come first. Only if none of these names
                        // exist does PickTemp fall back to the hottest plausible temperature on
                        // this CPU.
                        cpuTemp = PickTemp(hw, "CPU Package", "Core (Tctl/Tdie)", "Core (Tdie)",
                            "Core Average", "CPU Cores", "Core Max");
                        cpuUsage = Pick(hw, SensorType.Load, "CPU Total");
                        cpuPower = Pick(hw, SensorType.Power, "CPU Package", "Package");
                        // A zero or negative package power is treated as no reading. A null value
                        // does not match the pattern and stays null.
                        if (cpuPower is <= 0) cpuPower = null;
                        break;

                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        // Prefer a discrete GPU (NVIDIA/AMD) over integrated (Intel).
                        var temp = PickTemp(hw, "GPU Core", "GPU Hot Spot");
                        var usage = Pick(hw, SensorType.Load, "GPU Core", "D3D 3D");
                        var power = Pick(hw, SensorType.Power, "GPU Power", "GPU Package", "GPU Core");
                        var lim = Pick(hw, SensorType.Load, "GPU Power", "GPU Board Power");
                        // Intel graphics only fill in when no temperature has been found yet.
                        // NVIDIA/AMD always run this block but keep earlier values wherever their
                        // own reading is null. With two discrete boards, the later one wins field
                        // by field.
                        if (gpuTemp is null || hw.HardwareType != HardwareType.GpuIntel)
                        {
                            gpuTemp = temp ?? gpuTemp;
                            gpuUsage = usage ?? gpuUsage;
                            gpuPower = power ?? gpuPower;
                            gpuPowerLimit = lim ?? gpuPowerLimit;
                        }
                        // GPU fans (and any fans sitting under it)
                        CollectFans(hw, "GPU", fans);
                        break;

                    case HardwareType.Memory:
                        // The virtual-memory node is skipped so page-file figures never overwrite
                        // physical RAM.
                        if (!hw.Name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                        {
                            // Memory.Load is already a percentage; its friendlier than Data sensors.
                            ramUsage = Pick(hw, SensorType.Load, "Memory") ?? ramUsage;
                            ramUsed = Pick(hw, SensorType.Data, "Memory Used") ?? ramUsed;
                            ramAvail = Pick(hw, SensorType.Data, "Memory Available") ?? ramAvail;
                        }
                        break;

                    case HardwareType.Motherboard:
                        // Super I/O chips (Nuvoton/ITE) often hang on the motherboard as
                        // subhardware holding the real CPU fan / CPU temp sensors.
                        foreach (var sub in hw.SubHardware)
                            CollectFans(sub, null, fans);
                        break;

                    case HardwareType.Cooler:
                    case HardwareType.EmbeddedController:
                        CollectFans(hw, null, fans);
                        break;
                }
            }

            // A total is given only when both parts are known, e.g. used 12 + available 20 = 32.
            var ramTotal = ramUsed is not null && ramAvail is not null
                ? ramUsed + ramAvail
                : null;

            return new Vitals(cpuTemp, cpuUsage, cpuPower, gpuTemp, gpuUsage, gpuPower, gpuPowerLimit,
                ramUsage, ramUsed, ramTotal, fans, DriverInstalled, null);
        }
        catch (Exception ex)
        {
            // Any failure yields empty vitals carrying the message. If Open threw, _opened is
            // still false, so the next Read tries Open again.
            return Vitals.Empty with { Error = ex.Message };
        }
    }

    /// <summary>Pair each control sensor with its own fan sensor, by number when possible.</summary>
    private static void CollectFans(IHardware hw, string? label, List<FanReading> into)
    {
        // Only active readings, not pump (Level) sensors or sensor-less slots.
        var rpms = hw.Sensors.Where(s =>
            s.SensorType == SensorType.Fan && (s.Value ?? 0) > 0).ToList();
        // Sensors with no value or a value of 0 are dropped before pairing.
        var controls = hw.Sensors.Where(s =>
            s.SensorType == SensorType.Control && (s.Value ?? 0) > 0).ToList();

        // With a label, at most one entry is added per board, built from the first reading of each
        // kind, and no per-number pairing is done.
        if (label is not null)
        {
            // GPU scope: one overall fan pair for this board.
            var rpm = rpms.FirstOrDefault()?.Value;
            var ctrl = controls.FirstOrDefault()?.Value;
            if (rpm is not null || ctrl is not null) into.Add(new FanReading(label, rpm, ctrl));
            return;
        }

        foreach (var r in rpms)
        {
            // Pairing compares only the digits in the names, e.g. "Fan #2" and "Fan Control #2"
            // both give "2". Names without digits give "" and match each other.
            var num = Digits(r.Name);
            var c = controls.FirstOrDefault(x => Digits(x.Name) == num);
            into.Add(new FanReading(FriendlyFanName(r.Name), r.Value, c?.Value));
            // Removing the match stops it pairing again and stops it reappearing in the leftover
            // loop.
            if (c is not null) controls.Remove(c);
        }

        // Any unmatched fan sensors left over.
        foreach (var c in controls)
            into.Add(new FanReading(FriendlyFanName(c.Name), null, c.Value));
    }

    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>"CPU Fan #1" → "CPU Fan 1": drop the '#' so it reads as one fan.</summary>
    private static string FriendlyFanName(string raw)
    {
        var s = raw.Replace("Control", "", StringComparison.OrdinalIgnoreCase).Trim();
        // Every '#' is dropped, e.g. "Fan #3" becomes "Fan 3".
        s = s.Replace("#", "");
        // Keep the row label tight so a long super-I/O name can't push the divider.
        return s.Length <= 12 ? s : s[..12];
    }

    /// <summary>
    /// Package first, then known core names, then any real core temp (0 &lt; t &lt; 150 °C).
    /// </summary>
    private static float? PickTemp(IHardware hw, params string[] preferredNames)
    {
        var named = Pick(hw, SensorType.Temperature, preferredNames);
        if (named is not null) return named;

        // The range is exclusive: 0 and 150 and above are discarded as bogus readings.
        var cores = hw.Sensors
            .Where(s => s.SensorType == SensorType.Temperature && s.Value is { } v && v > 0 && v < 150)
            .Select(s => s.Value!.Value)
            .ToList();
        return cores.Count > 0 ? cores.Max() : null;
    }

    /// <summary>
    /// Pick a sensor value: first matching name, else the first sensor of the type.
    /// Only takes the fallback when there are no preferred names at all — so a
    /// missing package reading can't silently borrow a core temperature.
    /// </summary>
    private static float? Pick(IHardware hw, SensorType type, params string[] preferredNames)
    {
        var sensors = hw.Sensors.Where(s => s.SensorType == type).ToList();
        foreach (var name in preferredNames)
        {
            var hit = sensors.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (hit is not null) return hit.Value;
        }
        // The first name present wins even if its value is null. Later names are not tried.
        return preferredNames.Length == 0 ? sensors.FirstOrDefault()?.Value : null;
    }

    public void Dispose()
    {
        if (_opened)
        {
            // _opened is reset even when Close throws, so Open can run again.
            try { _computer.Close(); } catch { /* nothing actionable on teardown */ }
            _opened = false;
        }
    }

    /// <summary>Visitor that refreshes every hardware node and its sub-hardware.</summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            // Recursing here is what refreshes super I/O chips under the motherboard, which
            // Traverse alone does not reach.
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }

        public void VisitParameter(IParameter parameter) { }
    }
}
