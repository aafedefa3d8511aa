using System.Net.Sockets;
using System.Text.Json;
using cpca_device;
using Xunit;

namespace DCA.Tests;

// the online cpca action: dca_console FOLDER console cpca, with the CPCA device stand-in on 127.0.0.6 and nothing on 127.0.0.7
public class CpcaActionTests
{
    [Fact]
    public void Cpca_action_sends_the_device_counters_parts_and_markers_and_skips_a_host_without_cpca()
    {
        using UdpClient device = CpcaDevice.Start("127.0.0.6", 47545, Path.Combine(AppContext.BaseDirectory, "cpca_device.json"));
        using Cloud cloud = new Cloud(18200, "[Config]\nPPData_tags=id;range;port;lookup_ip;lookup_mac;lookup_dt_id;dca_device_ids;cpca_support;discovery_tick;cpca_tick\n"
            + "PPData_values=1;127.0.0.6-7;16100;127.0.0.6,127.0.0.7;00:00:5e:00:53:06,00:00:5e:00:53:07;1,1;101,102;true,true;disable;disable\n");

        string output = Dca.Run(Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n"), "console", "cpca");

        // Keeping only the Cpca_ scopes drops any other Send_data calls of the run, and the order
        // of the remaining three is asserted as it was sent.
        List<JsonElement> sent = cloud.Calls("Send_data").Select(c => c.GetProperty("args"))
            .Where(a => a.GetProperty("data_scope").GetString().StartsWith("Cpca_")).ToList();
        Assert.Equal(new[] { "Cpca_counters_v1", "Cpca_durability_v1", "Cpca_markers_v1" }, sent.Select(a => a.GetProperty("data_scope").GetString()));
        Assert.All(sent, a => Assert.Equal(("127.0.0.6", "XKM01234", "101"),
            (a.GetProperty("additional").GetProperty("ppIP_Address").GetString(), a.GetProperty("multi_data").GetProperty("ppSerial_number").GetString(), a.GetProperty("multi_data").GetProperty("ppDevice_ID").GetString())));
        // Data(i) returns the tag, value and ext1 fields of the i-th send, each a ;D;-joined list
        // whose entries pair by position.
        string[] Data(int i) => new[] { "ppData_tag", "ppData_value", "ppData_ext1" }.Select(k => sent[i].GetProperty("multi_data").GetProperty(k).GetString()).ToArray();
        // Counter ids pair with their values, and ext1 stays empty for counters. In the durability
        // send each ext1 entry reads counter|durability|percent|counter at replacement|unit, with
        // the percent truncated: 12000 of 150000 gives 8, and 83000 of 300000 gives 27.
        Assert.Equal(new[] { "101;D;102;D;108;D;112;D;113;D;301", "123456;D;2345;D;98765;D;7654;D;321;D;4567", "" }, Data(0));
        // part 3 has no counter and durability: its place in ext1 stays, empty
        Assert.Equal(new[] { "1|4097;D;2|8193;D;3|12289", "15/3/2024 01:00:00|100000;D;2/11/2023 01:00:00|40000;D;10/1/2022 01:00:00|5000", "12000|150000|8|100000|1;D;83000|300000|27|40000|1;D;||||" }, Data(1));
        // Markers go out as an index tag, a level value and the detect level in ext1; the third
        // marker's 10 and 1 match what CpcaTests reads from the same device config.
        Assert.Equal(new[] { "1;D;2;D;3;D;4", "80;D;45;D;10;D;0", "0;D;0;D;1;D;2" }, Data(2));
        Assert.Contains("cpca not available on host:127.0.0.7", output);
    }
}
