/*
 * Checks OverlayForm.Rows against readings taken from made-up sensor trees built with
 * SensorReaderTests' helpers. Also checks that Shortcuts.RemoveAll works on links placed under a
 * throwaway HOME.
 */
using Xunit;
using static TorlaRo.Tests.SensorReaderTests;

namespace TorlaRo.Tests;

public class OverlayTests
{
    [Fact]
    public void RowsShowEachReadingWithDashesForMissingValues()
    {
        // The expected text follows from these trees. CPU 20 % comes from Stat, and 54000
        // millidegrees gives 54 °C. The GPU has no gpu_busy_percent file, so its load shows
        // dashes. 120 W of a 240 W cap gives a 50 % limit. A pwm1 of 51 over the divisor 2.55
        // gives 20 %.
        var rows = OverlayForm.Rows(Read([Stat, Mem, .. Chip("hwmon0", "coretemp", "temp1_input=54000"),
            .. Chip("hwmon1", "amdgpu", "temp1_input=61000", "power1_label=GPU Power", "power1_average=120000000",
                "power1_cap=240000000"), .. Chip("hwmon2", "dell_smm", "fan1_input=1200", "pwm1=51")]));
        Assert.Equal([
            ("CPU", "54 °C  20 %  -- W"),
            ("GPU", "61 °C  -- %  120 W  50 % limit"),
            ("RAM", "50 %  8.0 / 16.0 GB"),
            ("Fan 1", "1200 RPM  20 %"),
        ], rows);
    }

    [Fact]
    public void RowsTellWhenTheDriverIsMissingOrTheReadFailed()
    {
        // A tree with only proc files and no hwmon chip must still yield the driver row beside the
        // readings.
        Assert.Contains(("Driver", "PawnIO driver is not installed: most sensors are unavailable"), OverlayForm.Rows(Read(Stat, Mem)));
        // The error row must come last, after whatever rows precede it.
        Assert.Equal(("Error", "boom"), OverlayForm.Rows(Vitals.Empty with { Error = "boom" }).Last());
    }

    [Fact]
    public void RemoveAllDeletesBothLinksAndOnlyAnEmptyStudioFolder()
    {
        // Mono puts the desktop under HOME and gives no start-menu folder, so links land relative to the current directory.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        // HOME and the current directory are process-wide, so this relies on the assembly-level
        // ban on parallel tests.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.CurrentDirectory = home;
        Directory.CreateDirectory(Path.GetDirectoryName(Shortcuts.DesktopLink)!);
        Directory.CreateDirectory(Shortcuts.StartMenuFolder);
        File.WriteAllText(Shortcuts.DesktopLink, "");
        File.WriteAllText(Shortcuts.StartMenuLink, "");
        var other = Path.Combine(Shortcuts.StartMenuFolder, "Other.lnk");
        File.WriteAllText(other, "");

        // Only the two app links are counted. Other.lnk stays, so the start-menu folder must
        // survive.
        Assert.Equal(2, Shortcuts.RemoveAll());
        Assert.False(Shortcuts.DesktopExists || Shortcuts.StartMenuExists);
        Assert.True(Directory.Exists(Shortcuts.StartMenuFolder));

        // Once the folder is empty, a second call removes no link but does delete the folder.
        File.Delete(other);
        Assert.Equal(0, Shortcuts.RemoveAll());
        Assert.False(Directory.Exists(Shortcuts.StartMenuFolder));
    }
}
