using System.Net;
using System.Text.Json;
using Xunit;

namespace DCA.Tests;

// printer web-page counters: dca_console FOLDER offline wrapper, and console web1 with the PAT Cloud stand-in
[Collection("printers")]
public class WrapperJobTests
{
    // model 1: one command (GET the usage page); model 2: several (GET the usage page, then POST for the impressions table with a parameter and a header); model 3: none
    static string wrapper(string post_url) => "[Wrapper]\nwrapper_1=25\nwrapper_2=19,32\nwrapper_3=\n" +
        "wrapper_ext1_25=url;DD;method\nwrapper_ext2_25=http://#ip_address#:16180/usage.html;DD;get\n" +
        "wrapper_ext1_19=url;DD;method\nwrapper_ext2_19=http://#ip_address#:16180/usage.html;DD;GET\n" +
        "wrapper_ext1_32=url;DD;method;DD;parameters;DD;header\n" +
        "wrapper_ext2_32=" + post_url + ";DD;post;DD;user;TV;admin;PP;page;TV;impressions;DD;X-Printer;TV;#ip_address#\n";

    /// <summary>
    /// Returns the CSV line that starts with the IP and a semicolon, with any trailing CR removed.
    /// First throws if the row is missing, which fails the test.
    /// </summary>
    static string csv_row(string folder, string name, string ip) =>
        Dca.Csv(folder, name).Split('\n').First(l => l.StartsWith(ip + ";")).TrimEnd('\r');

    [Fact]
    public void Offline_wrapper_merges_the_page_counters_into_the_devices_and_updates_the_reading_date()
    {
        // csv_header matches the temp1.csv rows checked below, and nf_default_scope pairs the two
        // SNMP tags with their OIDs through ";D;".
        string folder = Dca.Folder("[OfflinePPSConfig]\nPPData_tags=range;port;community;snmp_version;timeout;retry\nPPData_values=127.0.0.1-3;16100;public;1;2000;1\n" +
            "csv_header=PPIp;PPSerialNumber;PP101;PP102;PP109;PP124;PP501;PPOReadingDateOffline\ncsv_header3=PPIp;PPOReadingDateOffline\n" +
            "[DeviceTypes]\ntype=2\nnf_default_scope_tags=PPSerialNumber;D;PP101\nnf_default_scope_values=1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1\n" +
            wrapper("http://#ip_address#:16180/impressions.html"));
        // Discovery runs first, so license.lic gains the found devices' lookup_ip and a
        // wrapper_model_id column that the test then fills.
        Dca.Run(folder, "offline", "discovery");
        dca_lib.IniFile ini = new dca_lib.IniFile(Path.Combine(folder, "license.lic"));
        List<string> tags = ini.Read("PPData_tags", "OfflinePPSConfig").Split(';').ToList();
        string[] values = ini.Read("PPData_values", "OfflinePPSConfig").Split(';');
        Dictionary<string, string> model = new Dictionary<string, string> { ["127.0.0.1"] = "1", ["127.0.0.2"] = "3", ["127.0.0.3"] = "2" };
        values[tags.IndexOf("wrapper_model_id")] = string.Join(",", values[tags.IndexOf("lookup_ip")].Split(',').Select(ip => model[ip]));
        ini.Write("PPData_values", string.Join(";", values), "OfflinePPSConfig");

        Dca.Run(folder, "offline", "counters1", "wrapper");
        // The reading date is checked only to the day, including the space that separates it from
        // the time.
        string today = DateTime.Now.ToString("dd/MM/yyyy ");
        Assert.StartsWith("127.0.0.1;XKM01234;116947;132092;132092;;23456;" + today, csv_row(folder, "temp1.csv", "127.0.0.1"));
        // Model 3 has no commands, so the page columns of .2 stay empty and only its SNMP counter
        // is set.
        Assert.StartsWith("127.0.0.2;PHBLM12345;42108;;;;;" + today, csv_row(folder, "temp1.csv", "127.0.0.2"));
        // The row for .3 draws on both of model 2's commands, the usage page and the impressions
        // page.
        Assert.StartsWith("127.0.0.3;VCF9Z01234;30800;33954;21888;12066;5210;" + today, csv_row(folder, "temp1.csv", "127.0.0.3"));
        // Today's daily file must hold the page counter twice in a row in ";D;"-joined form.
        Assert.Contains(";D;132092;D;132092;D;", Dca.Csv(folder, Path.Combine("daily", DateTime.Now.ToString("yyyy-MM-dd") + ".csv")));

        // a later wrapper run starts from temp.dat and gives the new reading date
        string first = csv_row(folder, "temp3.csv", "127.0.0.1");
        // The sleep makes the next reading date differ at least in its seconds, so the new
        // temp3.csv row cannot equal the first.
        Thread.Sleep(1100);
        Dca.Run(folder, "offline", "wrapper");
        Assert.NotEqual(first, csv_row(folder, "temp3.csv", "127.0.0.1"));
        // A run with wrapper alone, without counters1, still leaves the counters of .3 in
        // temp1.csv.
        Assert.StartsWith("127.0.0.3;VCF9Z01234;30800;33954;21888;12066;5210;" + today, csv_row(folder, "temp1.csv", "127.0.0.3"));
    }

    [Fact]
    public async Task Web1_fetches_the_pages_of_the_cloud_commands_and_sends_them_back()
    {
        // the POST goes to a page that records what it is sent and answers with printer 3's impressions table
        using HttpListener page = new HttpListener();
        // The port matches the POST URL given to the cloud config below.
        page.Prefixes.Add("http://127.0.0.1:18501/");
        page.Start();
        // GetContext blocks on a pool thread for exactly one request, and the handler answers with
        // printer 3's impressions page as the result of command 32.
        Task<string> posted = Task.Run(() =>
        {
            HttpListenerContext c = page.GetContext();
            // Captures the method, the X-Printer header and the body. The header was configured as
            // #ip_address#, so the printer's IP is expected there.
            string request = c.Request.HttpMethod + " " + c.Request.Headers["X-Printer"] + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
            c.Response.OutputStream.Write(File.ReadAllBytes(Path.Combine(Printers.Root, "stubs/printers/www3/impressions.html")));
            c.Response.Close();
            return request;
        });
        using Cloud cloud = new Cloud(18500, "[Config]\nPPData_tags=id;range;port;lookup_ip;dca_device_ids;wrapper_model_id;discovery_tick\n" +
            "PPData_values=1;127.0.0.1-3;16100;127.0.0.1,127.0.0.2,127.0.0.3;101,102,103;1,3,2;disable\n" + wrapper("http://127.0.0.1:18501/impressions.html"));

        Dca.Run(Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n"), "console", "web1");

        // One getWrapperModel call per device, in device order, carrying the ids from
        // wrapper_model_id.
        Assert.Equal(new[] { "101 1", "102 3", "103 2" }, cloud.Calls("getWrapperModel").Select(c => c.GetProperty("args"))
            .Select(a => a.GetProperty("device_id").GetInt32() + " " + a.GetProperty("model_id").GetInt32()));
        List<JsonElement> sent = cloud.Calls("sendWrapperData").Select(c => c.GetProperty("args")).ToList();
        // Device 102 has model 3 with no commands, so it sends nothing. Model 2 sends 19 with
        // next_command_id 32, then 32 with 0, and 0 follows the last command of each model.
        Assert.Equal(new[] { "101 1 25 0", "103 2 19 32", "103 2 32 0" }, sent.Select(a => string.Join(" ",
            new[] { "device_id", "model_id", "command_id", "next_command_id" }.Select(k => a.GetProperty(k).GetInt32()))));
        Assert.Contains("Total.Total\" class=\"align-right\">132,092.0<", sent[0].GetProperty("result").GetString());
        Assert.Contains("Total.Total\" class=\"align-right\">33,954.0<", sent[1].GetProperty("result").GetString());
        Assert.Contains("<div class=\"hpPageText\">12,066.0</div>", sent[2].GetProperty("result").GetString());
        // The POST must be recorded within two seconds of the run ending; otherwise WaitAsync
        // throws TimeoutException.
        string request = await posted.WaitAsync(TimeSpan.FromSeconds(2));
        Assert.StartsWith("POST 127.0.0.3 ", request);
        // The parameters go as multipart form data, one part each for user and page.
        Assert.Contains("name=\"user\"\r\n\r\nadmin\r\n", request);
        Assert.Contains("name=\"page\"\r\n\r\nimpressions\r\n", request);
    }
}
