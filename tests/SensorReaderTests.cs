/*
 * Builds throwaway sensor trees, points SENSORS_ROOT at them, and runs SensorReader over them to
 * check how raw proc and hwmon values become Vitals. Tree writes the files and sets the variable.
 * Chip prefixes file names with one hwmon folder and its name file. Read opens a reader over the
 * tree, takes one reading and disposes the reader.
 */
using Xunit;

// Every test points SENSORS_ROOT at its own made-up tree, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaRo.Tests;

public class SensorReaderTests
{
    // 20 % busy since boot; 16 GB RAM, half used; 4 GB swap, all used.
    internal const string Stat = "proc/stat=cpu  100 0 100 700 100 0 0 0 0 0";
    /// <summary>
    /// 16777216 kB divided by 1024² gives 16 GB total and 8 GB available, so 50 % used.
    /// </summary>
    internal const string Mem = "proc/meminfo=MemTotal: 16777216 kB\nMemAvailable: 8388608 kB\nSwapTotal: 4194304 kB\nSwapFree: 0 kB";

    /// <summary>Writes "path=text" files under a new SENSORS_ROOT and returns it.</summary>
    internal static string Tree(params string[] files)
    {
        var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        foreach (var file in files)
        {
            // Splits at the first '=', so the file text may itself hold '=' or newlines, as Mem
            // does.
            var (path, text) = (Path.Combine(root, file[..file.IndexOf('=')]), file[(file.IndexOf('=') + 1)..]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        // The variable is set only after every file exists, so a reader opened next sees the whole
        // tree.
        Environment.SetEnvironmentVariable("SENSORS_ROOT", root);
        return root;
    }

    internal static string[] Chip(string dir, string name, params string[] files) =>
        [$"sys/class/hwmon/{dir}/name={name}", .. files.Select(f => $"sys/class/hwmon/{dir}/{f}")];

    internal static Vitals Read(params string[] files)
    {
        Tree(files);
        using var reader = new SensorReader();
        return reader.Read();
    }

    [Fact]
    public void CpuReadsLoadPackagePowerAndNamedPackageTemperatureOverHotterCore()
    {
        var v = Read([Stat, Mem, .. Chip("hwmon0", "coretemp", "temp1_label=CPU Package", "temp1_input=60000",
            "temp2_input=90000", "power1_label=CPU Package", "power1_average=35000000")]);
        // The labelled "CPU Package" temperature of 60 wins over the hotter, unlabelled 90. Then
        // 35000000 µW divided by 1e6 gives 35 W.
        Assert.Equal((60f, 20f, 35f), (v.CpuTemp, v.CpuUsage, v.CpuPower));
    }

    [Fact]
    public void CpuWithoutNamedTemperatureUsesHottestPlausibleAndZeroPowerIsNoReading()
    {
        // 0 and 150000 (150 °C) are out of range, which leaves 71 as the hottest. A power reading
        // of 0 counts as no reading.
        var v = Read([Stat, Mem, .. Chip("hwmon0", "k10temp", "temp1_input=0", "temp2_input=71000",
            "temp3_input=55000", "temp4_input=150000", "power1_label=Package", "power1_input=0")]);
        Assert.Equal(71f, v.CpuTemp);
        Assert.Null(v.CpuPower);
    }

    [Fact]
    public void GpuReadsTemperatureLoadPowerLimitAndOneFanPair()
    {
        // gpu_busy_percent sits in the chip's device folder, which Chip does not build, so it is
        // written with its full path into the same hwmon0.
        var v = Read([Stat, Mem, "sys/class/hwmon/hwmon0/device/gpu_busy_percent=40", .. Chip("hwmon0", "amdgpu",
            "temp1_input=61000", "power1_label=GPU Power", "power1_average=120000000", "power1_cap=240000000",
            "fan1_input=1500", "fan2_input=900", "pwm1=51", "pwm2=255")]);
        // 120 W of a 240 W cap is a 50 % limit. Only fan1 and pwm1 (51 → 20 %) make up the single
        // GPU fan.
        Assert.Equal((61f, 40f, 120f, 50f), (v.GpuTemp, v.GpuUsage, v.GpuPower, v.GpuPowerLimit));
        Assert.Equal([new FanReading("GPU", 1500, 20)], v.Fans);
    }

    [Fact]
    public void DiscreteGpuWinsOverIntelGraphics()
    {
        // The i915 chip has a busy file of 90 but loses to nouveau, so usage stays null instead of
        // taking Intel's value.
        var v = Read([Stat, Mem, .. Chip("hwmon0", "nouveau", "temp1_input=70000"),
            "sys/class/hwmon/hwmon1/device/gpu_busy_percent=90", .. Chip("hwmon1", "i915", "temp1_input=50000")]);
        Assert.Equal(70f, v.GpuTemp);
        Assert.Null(v.GpuUsage);
    }

    [Fact]
    public void RamComesFromPhysicalMemoryNotTheVirtualNode()
    {
        var v = Read(Stat, Mem);
        Assert.Equal((50f, 8f, 16f), (v.RamUsage, v.RamUsed, v.RamTotal));
    }

    [Fact]
    public void FansPairWithTheirControlsByNumberAndAnUnpairedControlStandsAlone()
    {
        var v = Read([Stat, Mem, .. Chip("hwmon0", "nct6775", "fan1_label=CPU Fan #1", "fan1_input=1200",
            "fan2_input=800", "fan3_input=0", "pwm2=51", "pwm1=255", "pwm4=102")]);
        // pwm1 at 255 gives fan1 100 %, though it is written after pwm2. fan3 at 0 RPM with no
        // control is left out. pwm4 at 102 (40 %) has no fan, so it stands alone with a null
        // speed, under the name expected exactly as written.
        Assert.Equal([new("CPU Fan 1", 1200, 100), new("Fan 2", 800, 20), new("Fan  4", null, 40)], v.Fans);
    }

    [Fact]
    public void MissingDriverIsReportedBesideTheReadings()
    {
        var v = Read(Stat, Mem);
        Assert.False(v.DriverInstalled);
        Assert.Equal(20f, v.CpuUsage);
    }

    [Fact]
    public void FailedReadCarriesTheErrorAndTheNextReadOpensAgain()
    {
        // Only meminfo exists, so Open throws on the missing proc/stat and the reading carries
        // that error.
        var root = Tree(Mem);
        using var reader = new SensorReader();
        var failed = reader.Read();
        Assert.NotNull(failed.Error);
        Assert.Null(failed.RamUsage);

        // Stat[10..] drops the ten characters of "proc/stat=", leaving just the file text.
        File.WriteAllText(Path.Combine(root, "proc/stat"), Stat[10..]);
        Assert.Equal(50f, reader.Read().RamUsage);
    }

    [Fact]
    public void ReopenFindsHardwareThatAppearedSinceOpen()
    {
        Tree(Stat, Mem);
        using var reader = new SensorReader();
        reader.Read();
        // The new tree replaces SENSORS_ROOT, but the reader keeps the hardware it found when it
        // opened. The nzxt fan therefore appears only after Reopen.
        Tree([Stat, Mem, .. Chip("hwmon0", "nzxt", "fan1_input=2000")]);
        Assert.Empty(reader.Read().Fans);

        reader.Reopen();
        Assert.Equal([new FanReading("Fan 1", 2000, null)], reader.Read().Fans);
    }
}
