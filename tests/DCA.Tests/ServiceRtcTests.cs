using Xunit;

namespace DCA.Tests;

// RTC commands in a tick of dca_console FOLDER run (startservice), from the PAT Cloud stand-in's RTC port
public class ServiceRtcTests
{
    // with discovery_tick=8 the first tick is 42, which runs the error scope: 127.0.0.9 does not answer,
    // so the tick (and the process) lasts long enough for the commands to arrive and run
    static Cloud Start(int port, int rtc_port, string discovery_tick, string file)
    {
        Cloud cloud = new Cloud(port, "[Config]\nPPData_tags=id;range;port;lookup_ip;lookup_mac;lookup_dt_id;lookup_id;dca_device_ids;rtc_server_url;rtc_server_port;"
            + "discovery_tick;error_tick;cpca_tick;third_party_file_upload;third_party_file_upload_server\n"
            + "PPData_values=1;127.0.0.9;16100;127.0.0.9;00:00:5e:00:53:09;1;101;101;127.0.0.1;" + rtc_port + ";"
            + discovery_tick + ";1;disable;" + file + ";http://127.0.0.1:" + port + "/upload\n", rtc_port);
        // one upload_file command on each of the four RTC events
        File.WriteAllText(cloud.Folder + "/rtc_commands.txt", "1 upload_file\n2 upload_file\n3 upload_file\n4 upload_file\n");
        return cloud;
    }

    [Fact]
    public void Commands_on_the_four_rtc_events_run_their_action_and_leave_the_schedule_as_it_was()
    {
        string file = Directory.CreateTempSubdirectory("jobs").FullName + "/jobs.csv";
        File.WriteAllText(file, "job;pages\nj1;3\n");
        using Cloud cloud = Start(18410, 18460, "8", file);
        string folder = Dca.Folder(cloud.License);

        Dca.Run(folder, "run");

        // the RTC connection must carry the serial that the echo sent, and it is opened only once
        string serial = cloud.Calls("echo")[0].GetProperty("args").GetProperty("data").GetProperty("ppSerial_number").GetString();
        Assert.Equal(serial, Assert.Single(cloud.Calls("rtc_connect")).GetProperty("args").GetProperty("serial").GetString());
        Assert.Equal(4, cloud.Calls("upload").Count);
        Assert.Equal("job;pages\nj1;3\n", File.ReadAllText(cloud.Folder + "/upload/jobs.csv"));
        string[] ends = File.ReadAllLines(folder + "/dca.log").Where(l => l.Contains("OnTimedEvent  end")).ToArray();
        // the last field of each end line is the tick: the four command runs end on 43, and the
        // final end is back on 42, the tick the schedule was on
        Assert.Equal(new[] { "43", "43", "43", "43", "42" }, ends.Select(l => l.Split(' ')[^1]));
    }

    [Fact]
    public void Rtc_client_config_disabled_keeps_rtc_off()
    {
        using Cloud cloud = Start(18411, 18461, "disable", "/nonexistent/jobs.csv");
        string folder = Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n");

        Dca.Run(folder, "run");

        Assert.Empty(cloud.Calls("rtc_connect"));
        Assert.Contains("RTC  rtc_client_config_disabled true", File.ReadAllText(folder + "/dca.log"));
    }
}
