/*
 * Tests parsing that needs no phone: vCard building from content-query rows, battery and sensor
 * parsing of dumpsys text, and the Xiaomi check, all fed literal strings.
 */
using PhoneProgrammer.Adb;

namespace PhoneProgrammer.Adb.Tests;

/// <summary>Jobs that need no device: vCard building, battery and sensor parsing, Xiaomi detection.</summary>
public class ParserTests
{
    [Fact]
    public void BuildVcard_MakesOneCardPerRowWithANumber()
    {
        // Row 0 has a comma inside the name, row 1 has an empty name, and rows 2 and 3 have no
        // usable number.
        var rows = "Row: 0 display_name=Yılmaz, Ayşe, data1=+90 555 111 22 33\n" +
                   "Row: 1 display_name=, data1=+905551112233\n" +
                   "Row: 2 display_name=No Number, data1=\n" +
                   "Row: 3 display_name=Null Number, data1=null\n" +
                   "Row: 4 display_name=Mehmet Demir, data1=0212 444 00 00\n";

        var vcf = ContactsService.BuildVcard(rows);

        // Three cards result: rows 2 and 3, with an empty number and "null", are skipped.
        Assert.Equal(3, vcf.Split("BEGIN:VCARD").Length - 1);
        Assert.Contains("FN:Yılmaz, Ayşe" + Environment.NewLine + "TEL;TYPE=CELL:+90 555 111 22 33", vcf);
        // An empty name falls back to the number as the FN line.
        Assert.Contains("FN:+905551112233", vcf);
        Assert.Contains("FN:Mehmet Demir", vcf);
        Assert.DoesNotContain("No Number", vcf);
        Assert.DoesNotContain("Null Number", vcf);
    }

    [Fact]
    public void ParseBattery_ReadsDumpsysAndCycleCount()
    {
        const string dumpsys = """
            Current Battery Service state:
              AC powered: false
              USB powered: true
              Max charging voltage: 5000000
              status: 2
              health: 2
              present: true
              level: 87
              scale: 100
              voltage: 4321
              current now: -350000
              temperature: 312
              technology: Li-ion
            """;

        // The second argument is the cycle-count text, parsed from "412\n".
        var b = DiagnosticsParser.ParseBattery(dumpsys, "412\n");

        Assert.Equal(87, b.Level);
        // Temperature is in tenths of a degree: 312 gives 31.2.
        Assert.Equal(31.2, b.TemperatureC);
        Assert.Equal(4321, b.VoltageMv);
        // Current is divided by 1000: -350000 gives -350 mA.
        Assert.Equal(-350, b.CurrentMa);
        // The numeric health and status codes, both 2 here, are mapped to text labels.
        Assert.Equal("İyi", b.Health);
        Assert.Equal("Şarj oluyor", b.Status);
        Assert.Equal("Li-ion", b.Technology);
        Assert.Equal(412, b.CycleCount);
    }

    [Fact]
    public void ParseBattery_MissingKeysGiveZeroOrNull()
    {
        // Cycle-count text that is not a number gives a null CycleCount.
        var b = DiagnosticsParser.ParseBattery("  level: 50\n", "cat: cycle_count: No such file or directory");

        Assert.Equal(50, b.Level);
        // VoltageMv falls back to 0 while the other missing values are null, so 0 here means "not
        // reported".
        Assert.Equal(0, b.VoltageMv);
        Assert.Null(b.TemperatureC);
        Assert.Null(b.CurrentMa);
        Assert.Null(b.Health);
        Assert.Null(b.Status);
        Assert.Null(b.Technology);
        Assert.Null(b.CycleCount);
    }

    [Fact]
    public void SummarizeSensors_TellsWhichSensorsAreListed()
    {
        const string dumpsys = """
            Sensor List:
            0x00000001) LSM6DSO Accelerometer | STMicro | ver: 1 | type: android.sensor.accelerometer(1)
            0x00000004) LSM6DSO Gyroscope     | STMicro | ver: 1 | type: android.sensor.gyroscope(4)
            0x00000008) TMD3702 Proximity     | AMS     | ver: 1 | type: android.sensor.proximity(8)
            """;

        var present = DiagnosticsParser.SummarizeSensors(dumpsys).Where(s => s.present).Select(s => s.name);

        // The names come in the parser's own order, not in the dump's order, where proximity was
        // last.
        Assert.Equal(new[] { "Yakınlık (Proximity)", "İvmeölçer (Accelerometer)", "Jiroskop (Gyroscope)" }, present);
    }

    /// <summary>
    /// A Xiaomi match on either the brand or the manufacturer is enough; a brand of "Redmi" counts.
    /// </summary>
    [Theory]
    [InlineData("Redmi", "", true)]
    [InlineData("google", "Xiaomi", true)]
    [InlineData("samsung", "samsung", false)]
    public void IsXiaomi_MatchesBrandOrManufacturer(string brand, string manufacturer, bool expected)
        => Assert.Equal(expected, ContactsService.IsXiaomi(brand, manufacturer));
}
