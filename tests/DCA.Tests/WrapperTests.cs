/*
 * Unit tests that call the library in-process. WebCounterParserTests reaches the private static
 * wc_parser.parse_command through reflection and checks the tag=value pairs it extracts from small
 * page fragments for each command id. OfflineWrapperTests writes a license.lic with a [Wrapper]
 * section into a temporary folder and points the static offline_wrapper.MAIN_FOLDER_PATH at it.
 * xUnit builds a new instance per test, so this setup and the folder deletion in Dispose run
 * around every test.
 */
using System.Reflection;
using dca_lib;
using Xunit;

namespace DCA.Tests;

// wc_parser: counters out of printer web pages, by wrapper command id
public class WebCounterParserTests
{
    /// <summary>
    /// E and S open a table cell whose id names the counter, and R closes the id and opens the
    /// right-aligned value.
    /// </summary>
    const string E = "<td id=\"UsagePage.EquivalentImpressionsTable.", S = "<td id=\"UsagePage.ScanCountsDestinationTable.", R = "\" class=\"align-right\">";
    const string Hp = " Equivalent Impressions (A4/Letter):</td>\n<td class=\"itemFont\">";
    const string Caption = "<caption>Equivalent Impressions (A4/Letter)</caption><table><tr><td><div>TOTAL</div></td>", D = "<td><div class=\"hpPageText\">";

    /// <summary>
    /// Invoke wraps any exception from the parser in TargetInvocationException; the cast yields
    /// null when the method returns null.
    /// </summary>
    internal static parser_storage Parse(int commandId, string page) => (parser_storage)typeof(wc_parser)
        .GetMethod("parse_command", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { commandId, page });

    /// <summary>
    /// Worked cases: for 19, a total of 1,500 fills PP102, PP109 and PP113, while scan Send 10 plus
    /// Fax 5 gives PP501=15. For 25, 100+20+3=123 fills three tags and copy alone gives PP222=20.
    /// For 2,345.6 the fraction is dropped, giving 2345. For 32, the cells 200, 100, 300 map to
    /// PP109, PP124 and PP102.
    /// </summary>
    [Theory]
    [InlineData(19, E + "Total.Total" + R + "1,500</td>" + S + "Send.Value" + R + "10</td>" + S + "Fax.Value" + R + "5</td>", "PP102=1500;PP109=1500;PP113=1500;PP501=15")]
    [InlineData(25, E + "Print.Total" + R + "100</td>" + E + "Copy.Total" + R + "20</td>" + E + "Fax.Total" + R + "3</td>", "PP109=123;PP113=123;PP102=123;PP222=20")]
    [InlineData(27, "<r xmlns=\"urn:x\"><A4EquivalentImpressions><TotalImpressions>1234.0</TotalImpressions><MonochromeImpressions>1000.0</MonochromeImpressions></A4EquivalentImpressions></r>", "PP102=1234;PP109=1000;PP113=1000")]
    [InlineData(30, Caption + D + "1,000.0</div></td>" + D + "1,500.0</div></td></tr></table>", "PP102=1500;PP109=1000;PP113=1000")]
    [InlineData(30, "Total" + Hp + "2,345.6</td>", "PP102=2345;PP109=2345;PP113=2345")]
    [InlineData(31, "Total" + Hp + "300.0</td>Monochrome" + Hp + "200.0</td>Color" + Hp + "100.0</td>", "PP102=300;PP109=200;PP113=200;PP124=100;PP123=100")]
    [InlineData(32, Caption + D + "200.0</div></td>" + D + "100.0</div></td>" + D + "300.0</div></td></tr></table>", "PP102=300;PP109=200;PP113=200;PP124=100;PP123=100")]
    [InlineData(33, "Total" + Hp + "400.0</td>", "PP102=400;PP109=400;PP113=400")]
    [InlineData(33, "<html>no counters</html>", "")]
    public void Parses_the_counters_of_each_command(int commandId, string page, string expected)
    {
        var ps = Parse(commandId, page);
        // Zips the tags with the values in order, so each expected string fixes the order in which
        // a command adds tags; a page without counters gives "".
        Assert.Equal(expected, string.Join(";", ps.newTags.Zip(ps.newValues, (t, v) => t + "=" + v)));
    }

    [Fact]
    public void Unknown_command_gives_null()
    {
        Assert.Null(Parse(99, "<html></html>"));
    }
}

// offline_wrapper: wrapper commands from license.lic [Wrapper] and their counters merged into a device
[Collection("static")]
public class OfflineWrapperTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("dca").FullName + "/";

    public OfflineWrapperTests()
    {
        // Model 12 lists command 33 and model 13 an empty list; ext1 and ext2 of command 33 are
        // what getOfflineWrapperCommand returns.
        File.WriteAllText(dir + "license.lic", "[Wrapper]\nwrapper_12=33\nwrapper_13=\nwrapper_ext1_33=http://127.0.0.1:8080/usage\nwrapper_ext2_33=#ip_address#\n");
        offline_wrapper.MAIN_FOLDER_PATH = dir;
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Reads_the_wrapper_commands_of_a_model()
    {
        Assert.Equal("33", offline_wrapper.getOfflineCommandWrapper(12));
        // Model 14 is absent from the file and reads as "".
        Assert.Equal("", offline_wrapper.getOfflineCommandWrapper(14));
        var reply = offline_wrapper.getOfflineWrapperCommand(33);
        Assert.Equal(("OK", "http://127.0.0.1:8080/usage", "#ip_address#"), (reply.ppAction, reply.ppPPData_ext1, reply.ppPPData_ext2));
    }

    [Fact]
    public void Checkifexist_accepts_empty_ids_and_configured_wrappers_only()
    {
        // null, a blank id and a model with commands are accepted; a model with an empty list, an
        // absent model and a non-numeric id are not.
        Assert.True(offline_wrapper.checkifexist(null));
        Assert.True(offline_wrapper.checkifexist(" "));
        Assert.True(offline_wrapper.checkifexist("12"));
        Assert.False(offline_wrapper.checkifexist("13"));
        Assert.False(offline_wrapper.checkifexist("14"));
        Assert.False(offline_wrapper.checkifexist("x"));
    }

    [Fact]
    public void ProcessWrapperData_merges_the_parsed_counters()
    {
        var device = new DeviceCommonData { PpTagList = "PP102;D;PP900", PpValueList = "1;D;x" };
        // Command 33 parses 400: PP102 is updated in place, PP109 and PP113 are appended, and
        // PPOReadingDateOffline is added from last_send_offline in dd/MM/yyyy HH:mm:ss.
        offline_wrapper.processWrapperData(device, 33, "Total Equivalent Impressions (A4/Letter):</td> <td class=\"itemFont\">400.0</td>");
        Assert.Equal("PP102;D;PP900;D;PP109;D;PP113;D;PPOReadingDateOffline", device.PpTagList);
        Assert.Equal("400;D;x;D;400;D;400;D;" + device.last_send_offline.ToString("dd/MM/yyyy HH:mm:ss"), device.PpValueList);
        // The counters send time is set as well, away from its default.
        Assert.NotEqual(default, device.last_send_counters);

        var other = new DeviceCommonData { PpTagList = "PP102", PpValueList = "1" };
        // An unknown command and a page without counters both leave the device's lists unchanged.
        offline_wrapper.processWrapperData(other, 99, "<html></html>");
        offline_wrapper.processWrapperData(other, 33, "<html></html>");
        Assert.Equal(("PP102", "1"), (other.PpTagList, other.PpValueList));
    }
}
