/*
 * End-to-end tests that run dca_console as a child process against a Cloud server process started
 * per test on its own port, then read back the calls that server logged to check which actions and
 * values the DCA sent. Config builds the server's [Config] section, and the tick schedule is its
 * only variable part. Sent and actions pull fields out of each logged Send_data call. The printers
 * collection shares the Printers fixture, so the printer processes it starts are running while
 * these tests walk the range. Every test disposes its Cloud with using, which kills the server
 * process.
 */
using System.Text.Json;
using Xunit;

namespace DCA.Tests
{
    [Collection("printers")]
    public class OnlineTests
    {
        // the PAT Cloud's configuration for this DCA: printers 1 and 2 are mapped, 127.0.0.4 is mapped but does not answer
        public static string Config(string ticks) =>
            "[Config]\nPPData_tags=id;range;port;community;snmp_version;timeout;retry;lookup_ip;lookup_mac;lookup_dt_id;lookup_id;dca_device_ids;cpca_support;" +
            "discovery_tick;counters_tick;toner_tick;other_tick;error_tick;wrapper_tick;cpca_tick;fullwalk_tick\n" +
            "PPData_values=7;127.0.0.1-4;16100;public;1;1000;1;127.0.0.1,127.0.0.2,127.0.0.4;00005e005301,00005e005302,00005e005304;1,2,2;101,102,104;101,102,104;false,false,false;" + ticks + "\n" +
            "[Scopes]\ncounters=1;1.3.6.1.2.1.43.10.2.1.4.1.1,1.3.6.1.2.1.43.5.1.1.17.1|2;1.3.6.1.2.1.43.10.2.1.4.1.1\n" +
            "toner=1;1.3.6.1.2.1.43.11.1.1.9.1.|2;1.3.6.1.2.1.43.11.1.1.9.1.1\n" +
            "error=1;1.3.6.1.2.1.43.18.1.1.8.1.|2;1.3.6.1.2.1.43.18.1.1.8.1.\n" +
            "other=1;1.3.6.1.2.1.1.5.0|2;1.3.6.1.2.1.1.6.0\nall4=1;1.3.6.1.2.1.43.10.|2;1.3.6.1.2.1.43.10.\n";

        /// <summary>
        /// Supplies the eight values for discovery_tick through fullwalk_tick. They are appended
        /// after the thirteen fixed values in Config, so tags and values line up; discovery is
        /// disabled here.
        /// </summary>
        const string manual_ticks = "disable;4;4;8;1;disable;disable;disable";

        /// <summary>
        /// Reads one string field from args.multi_data of a logged call. GetProperty throws
        /// KeyNotFoundException if any level is missing, which fails the test.
        /// </summary>
        public static string Sent(JsonElement call, string member) =>
            call.GetProperty("args").GetProperty("multi_data").GetProperty(member).GetString();

        /// <summary>
        /// Lists every logged Send_data call as "ppAction ppArgs" in log order, so an empty ppArgs
        /// leaves a trailing space, as in "Send_data ".
        /// </summary>
        static List<string> actions(Cloud cloud) => cloud.Calls("Send_data").Select(c => Sent(c, "ppAction") + " " + Sent(c, "ppArgs")).ToList();

        [Fact]
        public void Ping_prints_the_diagnostic_and_the_cloud_echo()
        {
            using Cloud cloud = new Cloud(18101, Config(manual_ticks));
            // Appends key=R-1234 to the license so that ping can print it as the reseller ID.
            string output = Dca.Run(Dca.Folder(cloud.License + "key=R-1234\n"), "ping");
            Assert.Matches("SerialNumber:W1H", output);
            Assert.Contains("Reseller ID:R-1234", output);
            // The expected URL is in lowercase although License writes the path with capitals.
            Assert.Contains("PAT Cloud server url: http://127.0.0.1:18101/cloudservice_v9/application/service2.svc", output);
            Assert.Contains("PAT Cloud binding: BasicHttpBinding", output);
            Assert.Contains("PAT Cloud contract: IService2", output);
            Assert.Contains("Communication to PAT Cloud: OK", output);
            // NA in capitals turns the HTTPS endpoint off as skip does
            Assert.Contains("Communication to PAT Cloud: OK", Dca.Run(Dca.Folder(cloud.License.Replace("https_url=skip", "https_url=NA")), "ping"));
        }

        [Fact]
        public void Manual_actions_send_the_walks_and_values_of_the_printers_that_answer()
        {
            using Cloud cloud = new Cloud(18102, Config(manual_ticks));
            string folder = Dca.Folder(cloud.License);

            // The first walk is expected from 00005e005303 although lookup_mac lists only 01, 02
            // and 04, so discovery reports a printer found in the range that the lookup lists do
            // not hold.
            Dca.Run(folder, "console", "discovery");
            JsonElement walk = cloud.Calls("Send_data").First();
            Assert.Equal("00005e005303", Sent(walk, "ppData_value").Split(';')[0]);
            // walk_data arrives base64 encoded; decoding it as UTF-8 gives the walk lines that are
            // searched.
            Assert.Contains("1.3.6.1.2.1.43.10.2.1.4.1.1 65 30800", System.Text.Encoding.UTF8.GetString(walk.GetProperty("args").GetProperty("walk_data").GetBytesFromBase64()));
            Assert.Equal(new[] { "Send_data ", "discovery_done ", "Tick_Done 7" }, actions(cloud));

            // Calls returns an empty list while the log is absent, so deleting it lets the next
            // actions() check see only the next run's calls while the server keeps running.
            File.Delete(Path.Combine(cloud.Folder, "pat_cloud.log"));
            Dca.Run(folder, "console", "all2");
            Assert.Equal(new[] { "Send_data ", "Send_data ", "process_done printerFullWallkProcess", "Tick_Done 7" }, actions(cloud));

            File.Delete(Path.Combine(cloud.Folder, "pat_cloud.log"));
            // Two actions in one run each get their own process_done, and a single Tick_Done
            // closes the tick.
            Dca.Run(folder, "console", "counters", "error");
            List<JsonElement> sent = cloud.Calls("Send_data");
            // Send_data calls are filtered out because their number depends on how many printers
            // answered.
            Assert.Equal(new[] { "process_done counters", "process_done error", "Tick_Done 7" }, actions(cloud).Where(a => !a.StartsWith("Send_data")));
            JsonElement printer1 = sent.First(c => Sent(c, "ppData_value").StartsWith("00005e005301") && c.GetProperty("args").GetProperty("data_scope").GetString() == "counters");
            Assert.Equal("1.3.6.1.2.1.43.10.2.1.4.1.1 Counter32 116947\n1.3.6.1.2.1.43.5.1.1.17.1 OctetString XKM01234\n",
                System.Text.Encoding.UTF8.GetString(printer1.GetProperty("args").GetProperty("walk_data").GetBytesFromBase64()));
            Assert.DoesNotContain(sent, c => Sent(c, "ppAction") == "Send_data" && Sent(c, "ppData_value").Contains("127.0.0.4"));
            // The last call is the tick report: each field holds one entry per answering printer
            // joined by ";DD;", with printer 1 first and nothing for 127.0.0.4.
            JsonElement tick = sent.Last();
            Assert.Equal("00005e005301;DD;00005e005302", Sent(tick, "ppData_tag"));
            Assert.Equal("101;DD;102", Sent(tick, "ppData_ext1"));
            Assert.Equal("3;DD;2", Sent(tick, "ppData_ext2"));
        }

        [Fact]
        public void The_auto_schedule_runs_the_scopes_that_the_tick_is_due_for()
        {
            // discovery every 5 hours puts the first tick at 24: errors (every hour), other data (every 4 hours) and counters (05: every tick) are due, toner is not
            using Cloud cloud = new Cloud(18103, Config("5;05;4;4;1;disable;disable;disable"));
            // No action after console, so the tick runs whatever scopes the schedule in the config
            // makes due.
            Dca.Run(Dca.Folder(cloud.License), "console");
            Assert.Equal(new[] { "process_done counters", "process_done other", "process_done error", "Tick_Done 7" }, actions(cloud).Where(a => !a.StartsWith("Send_data")));

            using Cloud now = new Cloud(18104, Config("now;4;4;8;1;disable;disable;disable"));
            // With discovery_tick=now, run mode sends the same discovery calls as the manual
            // discovery action in the test above.
            Dca.Run(Dca.Folder(now.License + "rtc_client_config_disabled=true\n"), "run");
            Assert.Equal(new[] { "Send_data ", "discovery_done ", "Tick_Done 7" }, actions(now));
        }

        [Fact]
        public void Without_the_cloud_ping_and_console_report_the_error_and_end()
        {
            // No Cloud is started, so nothing listens on 18109. Both modes must report the failure
            // and still exit within Run's timeout.
            string folder = Dca.Folder("[PATDCA]\nhttp_url=http://127.0.0.1:18109/CloudService_v9/Application/Service2.svc\nhttps_url=skip\n");
            Assert.Contains("ERROR Check PAT Cloud access", Dca.Run(folder, "ping"));
            Assert.Contains("Communication with to PAT Cloud: ERROR", Dca.Run(folder, "console", "counters"));
        }
    }
}

namespace DCA.Tests
{
    [Collection("static")]
    public class OnlineLibraryTests
    {
        [Fact]
        public void Register_and_connection_check_reach_the_cloud()
        {
            using Cloud cloud = new Cloud(18105, OnlineTests.Config("disable;4;4;8;1;disable;disable;disable"));
            // Calls the library in-process instead of starting dca_console.
            dca_lib.DeviceWalker walker = new dca_lib.DeviceWalker();
            // The walker is pointed at a license folder whose http_url targets this test's Cloud.
            walker.setMainFolderPath(Dca.Folder(cloud.License));
            dca_lib.PrinterRecord record = new dca_lib.PrinterRecord { data1 = "W1HSERIAL", data3 = "W1HSERIAL-NA" };
            // The expected reply is serial, the second serial field and the office string, as the
            // server answers them.
            Assert.Equal("Registered W1HSERIAL W1HSERIAL-NA: Office;Company;Reseller", dca_lib.DeviceWalker.register2FenviTo(record, "Office;Company;Reseller"));
            Assert.Equal("true", walker.checkFenviToConnection());
            // Disposing the cloud kills its process, so the second check gets a refused connection
            // and returns the error text instead of "true".
            cloud.Dispose();
            Assert.Contains("Connection refused", walker.checkFenviToConnection());
        }
    }
}
