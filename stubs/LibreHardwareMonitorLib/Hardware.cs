// Stand-in for LibreHardwareMonitorLib, which the package registry here does not serve: only what
// TorlaRo calls. It does the library's work the Linux way, reading the kernel's sensor files under
// the folder named by SENSORS_ROOT (default "/"), so that a made-up tree can stand in for a machine.
using System.Globalization;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// Imitates LibreHardwareMonitor's Computer by reading Linux proc and hwmon files. Unlike the
/// library, HardwareType and SensorType list only a few of its kinds: there is no Storage, Network,
/// Battery or Psu hardware, and no Voltage or Clock sensors.
/// </summary>
public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, EmbeddedController, Cooler }

public enum SensorType { Temperature, Load, Power, Fan, Control, Data }

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

/// <summary>
/// The library's IParameter has a name, description and value; here it is empty, and no sensor
/// exposes parameters.
/// </summary>
public interface IParameter { }

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

/// <summary>
/// The library's ISensor also carries Identifier, Min, Max, Hardware and more; this stub gives only
/// the type, the name and the value from the last Update.
/// </summary>
public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

/// <summary>
/// The library's IHardware also has Identifier, Parent and GetReport, which are absent here.
/// </summary>
public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public sealed class Computer : IComputer
{
    // Chip names from sys/class/hwmon/*/name that are hardware of their own.
    private static readonly Dictionary<string, HardwareType> Chips = new()
    {
        ["amdgpu"] = HardwareType.GpuAmd, ["nouveau"] = HardwareType.GpuNvidia, ["i915"] = HardwareType.GpuIntel,
        ["thinkpad"] = HardwareType.EmbeddedController, ["dell_smm"] = HardwareType.EmbeddedController,
    };

    // hwmon files per sensor: prefix, suffix, type, name when there is no label, divisor to the unit shown.
    private static readonly (string Prefix, string Suffix, SensorType Type, string Name, double Divisor)[] Kinds =
    [
        ("temp", "_input", SensorType.Temperature, "Temperature", 1000),
        ("fan", "_input", SensorType.Fan, "Fan", 1),
        ("pwm", "", SensorType.Control, "Fan Control", 2.55),
        ("power", "_average", SensorType.Power, "Power", 1e6),
        ("power", "_input", SensorType.Power, "Power", 1e6),
    ];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    /// <summary>
    /// The library adds storage, network, battery and power-supply hardware when these are set;
    /// this stub ignores IsStorageEnabled, IsNetworkEnabled, IsBatteryEnabled and IsPsuEnabled.
    /// </summary>
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    internal static string Root => Environment.GetEnvironmentVariable("SENSORS_ROOT") ?? "/";

    /// <summary>Finds the hardware and its sensors; values are read on Update.</summary>
    public void Open()
    {
        var root = Root;
        string At(string path) => Path.Combine(root, path);
        // As a failing driver would, throw when the kernel's counters can't be read.
        File.ReadAllText(At("proc/stat"));
        File.ReadAllText(At("proc/meminfo"));

        var cpu = new Node(HardwareType.Cpu, "CPU");
        long idle = 0, total = 0;
        cpu.Add("CPU Total", SensorType.Load, () =>
        {
            // First line: "cpu  user nice system idle iowait irq softirq ..." in ticks since boot.
            var ticks = File.ReadLines(At("proc/stat")).First()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            long newIdle = ticks[3] + ticks[4], newTotal = ticks.Sum();
            var busy = 100 - Percent(newIdle - idle, newTotal - total);
            (idle, total) = (newIdle, newTotal);
            return busy;
        });
        var board = new Node(HardwareType.Motherboard, "Motherboard");
        var found = new List<Node> { cpu, Memory("Total Memory", "MemTotal", "MemAvailable"), Memory("Virtual Memory", "SwapTotal", "SwapFree") };

        var hwmon = At("sys/class/hwmon");
        foreach (var dir in (Directory.Exists(hwmon) ? Directory.GetDirectories(hwmon) : []).OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = File.ReadAllText(Path.Combine(dir, "name")).Trim();
            var type = Chips.TryGetValue(name, out var t) ? t
                : name.StartsWith("nzxt") || name.StartsWith("corsair") ? HardwareType.Cooler
                : name is "coretemp" or "k10temp" or "zenpower" ? HardwareType.Cpu
                : HardwareType.SuperIO;
            var chip = type == HardwareType.Cpu ? cpu : new Node(type, name);
            if (type == HardwareType.SuperIO) board.Subs.Add(chip);
            else if (type != HardwareType.Cpu) found.Add(chip);

            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
            var numbered = new HashSet<string>();
            foreach (var kind in Kinds)
                foreach (var file in files)
                {
                    var n = Regex.Match(file, $"^{kind.Prefix}(\\d+){kind.Suffix}$").Groups[1].Value;
                    if (n == "" || !numbered.Add(kind.Prefix + n)) continue;
                    var label = Path.Combine(dir, $"{kind.Prefix}{n}_label");
                    chip.Add(File.Exists(label) ? File.ReadAllText(label).Trim() : $"{kind.Name} #{n}", kind.Type,
                        () => Number(Path.Combine(dir, file), kind.Divisor));
                }

            if (type is not (HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel)) continue;
            string busy = Path.Combine(dir, "device/gpu_busy_percent"), power = Path.Combine(dir, "power1_average"), cap = Path.Combine(dir, "power1_cap");
            if (File.Exists(busy)) chip.Add("GPU Core", SensorType.Load, () => Number(busy));
            if (File.Exists(power) && File.Exists(cap)) chip.Add("GPU Power", SensorType.Load, () => Percent(Number(power), Number(cap)));
        }
        if (board.Subs.Count > 0) found.Add(board);

        foreach (var hardware in found)
            if (hardware.HardwareType switch
                {
                    HardwareType.Cpu => IsCpuEnabled,
                    HardwareType.Memory => IsMemoryEnabled,
                    HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel => IsGpuEnabled,
                    HardwareType.Cooler => IsControllerEnabled,
                    _ => IsMotherboardEnabled,
                })
                Hardware.Add(hardware);

        Node Memory(string name, string totalKey, string freeKey)
        {
            // meminfo lines read "MemTotal:       16318412 kB"; the values are read again on each update.
            float? Kb(string key) => File.ReadLines(At("proc/meminfo")).Select(l => l.Split(':')).Where(p => p[0] == key)
                .Select(p => (float?)float.Parse(p[1].Replace("kB", ""), CultureInfo.InvariantCulture)).FirstOrDefault();
            var node = new Node(HardwareType.Memory, name);
            node.Add("Memory", SensorType.Load, () => Percent(Kb(totalKey) - Kb(freeKey), Kb(totalKey)));
            node.Add("Memory Used", SensorType.Data, () => (Kb(totalKey) - Kb(freeKey)) / (1024f * 1024));
            node.Add("Memory Available", SensorType.Data, () => Kb(freeKey) / (1024f * 1024));
            return node;
        }
    }

    public void Close() => Hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    /// <summary>Visits the top-level hardware only; sub-hardware is reached through each hardware's visitor.</summary>
    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in Hardware) hardware.Accept(visitor);
    }

    private static float Number(string path, double divisor = 1) =>
        (float)(double.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture) / divisor);

    private static float? Percent(float? part, float? whole) => whole > 0 ? 100 * part / whole : null;

    private sealed class Sensor(string name, SensorType type, Func<float?> read) : ISensor
    {
        public SensorType SensorType => type;
        public string Name => name;
        public float? Value { get; private set; }
        public void Update() => Value = read();
    }

    private sealed class Node(HardwareType type, string name) : IHardware
    {
        private readonly List<Sensor> _sensors = [];
        public readonly List<IHardware> Subs = [];
        public HardwareType HardwareType => type;
        public string Name => name;
        public ISensor[] Sensors => [.. _sensors];
        public IHardware[] SubHardware => [.. Subs];
        public void Add(string sensorName, SensorType sensorType, Func<float?> read) => _sensors.Add(new Sensor(sensorName, sensorType, read));
        public void Update() => _sensors.ForEach(s => s.Update());
        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
    }
}
