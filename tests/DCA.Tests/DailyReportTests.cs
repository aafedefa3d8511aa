/*
 * Writes daily CSV files for four printers over last month, using DeviceWalker's private
 * writeToCsvFile, and checks daily_report against them. The checks cover counter readings, period
 * differences, grouped reports and CSV output. The constructor gives every test a fresh folder and
 * Dispose deletes it. The expected results show that devices without a serial are matched by MAC
 * across days, and that SN3 keeps its history when its MAC changes to M3x on the last day.
 */
using System.Globalization;
using System.Reflection;
using dca_lib;
using Xunit;

namespace DCA.Tests;

// daily_report on the daily CSV files (";D;") as the offline run writes them
[Collection("static")]
public class DailyReportTests : IDisposable
{
    /// <summary>
    /// M0 is the first day of last month, M1 its 15th and M2 its last day. A run in March 2024
    /// gives 1, 15 and 29 February, so the file for M2.AddDays(1) falls in the current month,
    /// outside Last Month.
    /// </summary>
    static readonly DateTime M0 = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-1), M1 = M0.AddDays(14), M2 = M0.AddMonths(1).AddDays(-1);
    /// <summary>
    /// The trailing slash lets file names be appended directly, as in folder + "daily".
    /// </summary>
    readonly string folder = Dca.Folder("[OfflinePPSConfig]\nPPData_tags=range\nPPData_values=127.0.0.1\n") + "/";
    readonly daily_report report;

    /// <summary>
    /// Tags and values pair by position: serial, PP102 total, PP109 mono, PP124 color, PP501 zero
    /// and PP114 total again. The reading time is 09:00 on the given day.
    /// </summary>
    static DeviceCommonData Device(string mac, string serial, string location, int total, int mono, int color, DateTime day) => new DeviceCommonData
    {
        host_ip = "127.0.0.1", host_mac = mac, host_location = location, host_hostname = "p", device_name = "Printer", host_total = total, last_send_offline = day.AddHours(9),
        PpTagList = "PPSerialNumber;D;PP102;D;PP109;D;PP124;D;PP501;D;PP114", PpValueList = serial + ";D;" + total + ";D;" + mono + ";D;" + color + ";D;0;D;" + total,
    };

    void Write(string file, params DeviceCommonData[] devices) => typeof(DeviceWalker).GetMethod("writeToCsvFile", BindingFlags.NonPublic | BindingFlags.Static)
        .Invoke(null, new object[] { 2, folder + file, devices });

    void Day(DateTime day, params (string mac, string serial, string location, int total, int mono, int color)[] devices)
        => Write("daily/" + day.ToString("yyyy-MM-dd") + ".csv", devices.Select(d => Device(d.mac, d.serial, d.location, d.total, d.mono, d.color, day)).ToArray());

    public DailyReportTests()
    {
        // The main folder path is set before any file is written, so DeviceWalker works in this
        // test's folder.
        new DeviceWalker().setMainFolderPath(folder);
        Directory.CreateDirectory(folder + "daily");
        // A: serial SN1; B and D: no serial; C: SN3 with a new MAC on the last day; B's color counter reads -1 on the first day
        Day(M0, ("M1", "SN1", "Hall", 100, 80, 20), ("M2", "", "Hall", 10, 10, -1), ("M3", "SN3", "Office", 1000, 1000, 0), ("M4", "", "Office", 5, 5, 0));
        Day(M1, ("M1", "SN1", "Hall", 150, 110, 40), ("M3", "SN3", "Office", 1100, 1100, 0));
        Day(M2, ("M1", "SN1", "Hall", 300, 200, 100), ("M2", "", "Hall", 50, 40, 10), ("M3x", "SN3", "Office", 1500, 1500, 0), ("M4", "", "Office", 25, 25, 0));
        Day(M2.AddDays(1), ("M1", "SN1", "Hall", 999, 999, 0));
        // temp2.csv holds today's readings, which generateCountersData returns when given an empty
        // date: 1234 for M1, instead of any daily value.
        Write("temp2.csv", Device("M1", "SN1", "Hall", 1234, 1000, 234, DateTime.Today));
        report = new daily_report(folder);
    }

    public void Dispose() => Directory.Delete(folder, true);

    static List<Dictionary<string, object>> Rows(Dictionary<string, object> r) => (List<Dictionary<string, object>>)((Dictionary<string, object>)r["PPDataReportSub"])["PPJOBDATAGROUP_SUBGROUPS"];

    [Fact]
    public void Reports_the_counters_and_the_differences_of_a_period()
    {
        var latest = report.generateCountersData("", "");
        Assert.Equal(("M1", "SN1", "1234", "234", DateTime.Today.ToString("dd/MM/yyyy") + " 09:00:00"), (latest[0].PPMac, latest[0].PPSerialNumber, latest[0].PP102, latest[0].PP124, latest[0].PPOReadingDateOffline));
        // The date is passed as MM/dd/yyyy in the invariant culture. M9 appears in no file, so a
        // single row comes back.
        var day = report.generateCountersData(M1.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), "M1;M9");
        Assert.Equal(("M1", "150", "Hall"), (Assert.Single(day).PPMac, day[0].PP102, day[0].PPLocation));
        Assert.StartsWith("IP Address,Hostname,Mac,Device,Location,Vendor,Serial Number, Total 1,Total (Mono + Color),Total Mono,Total Color,Total Scan,Reading Date\n127.0.0.1,p,M1,Printer,Hall,,SN1,150,150,110,40,0,", daily_report.generateCSV1(day));
        // The quoted location comes out wrapped in quotes, with each inner quote doubled.
        Assert.Equal("Location\n\"Hall \"\"B\"\"\"\n", daily_report.generateCSV(new List<daily_report.StorageData> { new() { PPLocation = "Hall \"B\"" } }, new[] { "PPLocation" }, new[] { "Location" }));

        report.setPeriod("Last Month");
        // Last Month takes each device's first and last readings from M0 to M2. For M1 that gives
        // 300 - 100 = 200, PP109 200 - 80 = 120 and PP124 100 - 20 = 80, while SN3 gives 1500 -
        // 1000 = 500 under its newer MAC M3x.
        var diff = report.generateReportData("");
        Assert.Equal(new[] { "M1=200", "M2=40", "M3x=500", "M4=20" }, diff.Select(d => d.PPMac + "=" + d.PP102).OrderBy(s => s));
        var a = diff.Single(d => d.PPMac == "M1");
        Assert.Equal(("100", "300", "120", "80", M0.ToString("dd/MM/yyyy") + " 09:00:00", M2.ToString("dd/MM/yyyy") + " 09:00:00"), (a.StartPP102, a.EndPP102, a.PP109, a.PP124, a.PPStartReadingDate, a.PPEndReadingDate));
        Assert.Contains("127.0.0.1,p,M1,Printer,Hall,,SN1,100,100,80,20,0,300,300,200,100,0,200,200,120,80,0,", daily_report.generateCSV2(diff));
        Assert.Single(report.generateReportData("M2"));

        // Rows are sorted by PP102 in descending order and cut to 2, so PPTotalOriginals of 700 is
        // 500 + 200, without M2's 40 and M4's 20.
        var counters = report.generateReport("Counters", "Last Month", "", "", "", diff, "", "desc", "2");
        Assert.Equal((M0.ToString("yyyy-MM-dd"), M2.ToString("yyyy-MM-dd")), ((string)counters["PPDataReportFrom"], (string)counters["PPDataReportTo"]));
        Assert.Equal(new[] { "M3x:500", "M1:200" }, Rows(counters).Select(r => r["name"] + ":" + r["PP102"]));
        Assert.Equal(("700", "700"), (((Dictionary<string, object>)counters["PPDataReportSub"])["PPTotalOriginals"], ((Dictionary<string, object>)counters["PPDataReportSub"])["PPSHEETSTOTAL"]));
        Assert.Equal(new[] { "M4:20", "M2:40", "M1:200", "M3x:500" }, Rows(report.generateReport("Serial Number", "Last Month", "", "", "", diff, "", "asc", "")).Select(r => r["name"] + ":" + r["PPTotalOriginals"]));
        // Location sums its devices. Hall gives 200 + 40 = 240, with color 80 + 10 = 90 because
        // M2's -1 start counts as 0; Office gives 500 + 20 = 520.
        Assert.Equal(new[] { "Hall:240:90", "Office:520:0" }, Rows(report.generateReport("Location", "Last Month", "", "", "", diff, "", "", "")).Select(r => r["name"] + ":" + r["PPTotalOriginals"] + ":" + r["PPCOLORTOTAL"]));

        report.setPeriod("Custom");
        Assert.True(report.setStartEnd(M0.ToString("yyyy-MM-dd"), M1.ToString("yyyy-MM-dd")));
        // From M0 to M1, M2 and M4 have a single reading and give 0, and M3 gives 1100 - 1000 =
        // 100 under its old MAC.
        Assert.Equal(new[] { "M1=50", "M2=0", "M3=100", "M4=0" }, report.generateReportData("").Select(d => d.PPMac + "=" + d.PP102).OrderBy(s => s));
    }

    [Fact]
    public void Negative_counters_and_differences_count_as_0()
    {
        report.setPeriod("Last Month");
        // M2's color starts at -1, which is read as 0, so the difference is 10 - 0 = 10.
        Assert.Equal("10", report.generateReportData("M2")[0].PP124);
        // Rewriting M2's file drops M1's total below its start (90 < 100) and sets its mono to -1,
        // so both differences are clamped to 0.
        Write("daily/" + M2.ToString("yyyy-MM-dd") + ".csv", Device("M1", "SN1", "Hall", 90, -1, 0, M2), Device("M2", "", "Hall", 50, 40, 10, M2));
        var diff = report.generateReportData("M1;M2");
        Assert.Equal(("0", "0"), (diff.Single(d => d.PPMac == "M1").PP102, diff.Single(d => d.PPMac == "M1").PP109));
        // getTotal sums the rows: PP102 is 0 + 40 = 40 and PP109 is 0 + (40 - 10) = 30.
        Assert.Equal(("40", "30"), (daily_report.getTotal(diff)[0].PP102, daily_report.getTotal(diff)[0].PP109));
    }

    [Fact]
    public void A_bad_date_string_is_refused()
    {
        // setStartEnd returns false for an impossible date or a non-date string instead of
        // throwing.
        Assert.False(report.setStartEnd("2024-13-45", "2024-03-31"));
        Assert.False(report.setStartEnd("2024-03-01", "end"));
        // generateCountersData rejects a yyyy-MM-dd date with a FormatException, unlike the
        // MM/dd/yyyy form used above.
        Assert.Throws<FormatException>(() => report.generateCountersData(M1.ToString("yyyy-MM-dd"), ""));
    }
}
