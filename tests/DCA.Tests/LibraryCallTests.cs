/*
 * Tests the DeviceWalker library surface directly, in this process. SettingsCallTests gives each
 * test a new folder holding a license.lic and points DeviceWalker at it before any call. The
 * setting writers, readers and device-type calls then act on that one file, and Dispose removes
 * the folder afterwards. WalkCallTests runs fast, full and locally stored walks over a small host
 * range on a local SNMP port, then an offline counters run, and reads back the device data and
 * daily report that run left behind. The two collections keep these classes in series with the
 * other tests that share the same static folder or the same printers.
 */
using dca_lib;
using Xunit;

namespace DCA.Tests;

// the settings and device-type calls a back office makes on license.lic
[Collection("static")]
public class SettingsCallTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for each test, so every test gets its own folder. The text given
    /// here becomes that folder's license.lic. It supplies type 3 and key K-1, which getAddType and
    /// getPatUniqueid read back, plus an offline section with a range, port and community.
    /// </summary>
    readonly string folder = Dca.Folder("[PATDCA]\ntype=3\nkey=K-1\n[OfflinePPSConfig]\nPPData_tags=range;port;community\nPPData_values=127.0.0.1-3;16100;public\n");

    /// <summary>
    /// setMainFolderPath is called on a throwaway instance, yet every later call is static and acts
    /// on this folder. It must therefore run before any of them, which is why it sits in the
    /// constructor.
    /// </summary>
    public SettingsCallTests() { new DeviceWalker().setMainFolderPath(folder); }

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Rebuilds a DCAData from the offline section as it now stands in the file. It splits the
    /// stored tags and values on ';' and hands the two lists to convert2configuration, which pairs
    /// them by position.
    /// </summary>
    static DCAData Config()
    {
        var c = DeviceWalker.readPPSConfigOffline();
        return DeviceWalker.convert2configuration(c.ppPPData_tags.Split(';').ToList(), c.ppPPData_values.Split(';').ToList());
    }

    [Fact]
    public void Settings_writers_are_read_back()
    {
        // The arguments come in this order: range, SNMP version, community, context, engine id,
        // security level, security name, auth digest, auth secret, privacy protocol and privacy
        // secret. The tuple checked further down reads them back in the same order.
        Assert.True(DeviceWalker.writeDCAConfigSetting("127.0.0.2-3", "3", "private", "ctx", "engine;1", "authPriv", "user1", "SHA1", "auth-1", "AES128", "priv-1"));
        Assert.True(DeviceWalker.writeDCAInfoSetting("server;1", "Company", "Reseller"));
        DCAData c = Config();
        // The stored range covering hosts 2 to 3 comes back expanded into discovery_ip_addresses,
        // one entry per host.
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, c.discovery_ip_addresses);
        // "engine;1" reads back as "engine 1", and "server;1" likewise becomes "server 1", because
        // ';' separates the stored values. Port 16100 is not among the writer's arguments, so it
        // is still the value from the original license.
        Assert.Equal(("3", "private", "ctx", "engine 1", "authPriv", "user1", "SHA1", "auth-1", "AES128", "priv-1", 16100),
            (c.snmp_version, c.community_name, c.context_name, c.context_engine_id, c.security_level, c.security_name, c.auth_digest, c.auth_secret, c.privacy_protocol, c.priv_secret, c.port));
        Assert.Equal(("server 1", "Company", "Reseller"), (c.server_name, c.company_name, c.reseller_name));
        // The reseller name is also readable as a plain key of the PATDCA section.
        Assert.Equal("Reseller", DeviceWalker.getIniFileValue("reseller", "PATDCA"));

        DeviceWalker.writeSMTPSetting("smtp_server", "127.0.0.1");
        Assert.Equal("127.0.0.1", DeviceWalker.getIniFileValue("smtp_server", "SMTPServer"));
        // A key that was never written reads back as an empty string, not null.
        Assert.Equal("", DeviceWalker.getIniFileValue("smtp_port", "SMTPServer"));
        DeviceWalker.writeDCAPulseSetting("mode", "offline");
        // The offline-mode flag follows the pulse "mode" key: "offline" gives true and "online"
        // gives false.
        Assert.True(DeviceWalker.getDCAPulseOfflineMode());
        DeviceWalker.writeDCAPulseSetting("mode", "online");
        Assert.False(DeviceWalker.getDCAPulseOfflineMode());
        DeviceWalker.writeTrriggersSettings("0 * * * *", "0 3 * * *");
        // writeTrriggersSettings takes the data-fetch cron first and the discovery cron second.
        Assert.Equal(("0 * * * *", "0 3 * * *"), (DeviceWalker.getTrriggersSettings("datafetch_cron"), DeviceWalker.getTrriggersSettings("discovery_cron")));
        DeviceWalker.writeDCAWebSettings("device_display_name", "Serial Number");
        Assert.Equal("Serial Number", DeviceWalker.getDeviceDisplayNameTag());
        Assert.True(DeviceWalker.writeJobAccountingSettings("/tmp/jobs.csv", "http://127.0.0.1:18300/upload", true));
        // The boolean is stored as the text "true". The unknown key "none" reads as "".
        Assert.Equal(("/tmp/jobs.csv", "true", ""), (DeviceWalker.readJobAccountingSettings("upload_statistics_file"), DeviceWalker.readJobAccountingSettings("delete_after_update"), DeviceWalker.readJobAccountingSettings("none")));

        Assert.Equal(("3", "K-1"), (DeviceWalker.getAddType(), DeviceWalker.getPatUniqueid()));
        // This is true while the offline section holds tags. In
        // Settings_writers_refuse_a_config_without_tags the license keeps only an empty PATDCA
        // section, and the same call returns false.
        Assert.True(new DeviceWalker().isOfflineMode());
        // config.dat does not exist yet, so readConfigFile returns null instead of failing.
        Assert.Null(DeviceWalker.readConfigFile());
        // The record is written to config.dat in the main folder, which is the file readConfigFile
        // then reads. Only data1 and data3 are checked.
        PrinterRecord.WriteToBinaryFile(Path.Combine(folder, "config.dat"), new PrinterRecord { data1 = "user", data3 = "server" });
        Assert.Equal(("user", "server"), (DeviceWalker.readConfigFile().data1, DeviceWalker.readConfigFile().data3));
    }

    [Fact]
    public void Values_with_the_e1_prefix_are_decrypted()
    {
        // patencryption is looked up by name through reflection. Invoke is later called with a
        // null target, so EncryptString is static.
        var encrypt = typeof(DeviceWalker).Assembly.GetType("dca_lib.patencryption").GetMethod("EncryptString");
        string range = "e1_" + encrypt.Invoke(null, new object[] { "127.0.0.4-5" }), community = "e1_" + encrypt.Invoke(null, new object[] { "hidden" });
        // Both the range and the community are passed already encrypted with the e1_ prefix.
        DeviceWalker.writeDCAConfigSetting(range, "2", community, "", "", "", "", "", "", "", "");
        // The community never appears in clear text in license.lic.
        Assert.DoesNotContain("hidden", File.ReadAllText(Path.Combine(folder, "license.lic")));
        DCAData c = Config();
        // Config decrypts the e1_ values. c.range holds the range as written, not expanded, and
        // the community comes back in clear.
        Assert.Equal(("127.0.0.4-5", "hidden"), (c.range, c.community_name));
    }

    [Fact]
    public void Cloud_config_keeps_the_toner_scope_and_starting_oid_and_drops_repeated_lookups()
    {
        // convert2configuration is called here with no file at all. The two lists are matched by
        // index. The four lookup entries name the first host three times and the second host once.
        DCAData c = DeviceWalker.convert2configuration(
            "range;lookup_ip;lookup_mac;lookup_dt_id;lookup_id;wrapper_model_id;dca_device_ids;counters_data;toner_data;starting_oid".Split(';').ToList(),
            "127.0.0.1-2;127.0.0.1,127.0.0.1,127.0.0.1,127.0.0.2;m1,m1b,m1c,m2;1,1,1,2;11,12,13,14;0,0,0,0;101,102,103,104;1.3.6.1.2.1.43.10.2.1.4.1.1;1.3.6.1.2.1.43.11.1.1.9.1.;.1.3.6.1.2.1.43".Split(';').ToList());
        // counters_data and toner_data each become a one-element list. The trailing dot of the
        // toner oid is kept.
        Assert.Equal(new[] { "1.3.6.1.2.1.43.10.2.1.4.1.1" }, c.counters_data);
        Assert.Equal(new[] { "1.3.6.1.2.1.43.11.1.1.9.1." }, c.toner_data);
        Assert.Equal(".1.3.6.1.2.1.43", c.starting_oid);
        // Repeated hosts are dropped and each host keeps the MAC from its first occurrence. The
        // four entries therefore yield two hosts with m1 and m2; m1b and m1c are discarded along
        // with the repeats.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, c.ip_addresses);
        Assert.Equal(new[] { "m1", "m2" }, c.ip_addresses_mac);
    }

    [Fact]
    public void Settings_writers_refuse_a_config_without_tags()
    {
        // The license is overwritten with an empty PATDCA section only, so the offline section and
        // its tags are gone.
        File.WriteAllText(Path.Combine(folder, "license.lic"), "[PATDCA]\n");
        // With no tags present, both writers report false.
        Assert.False(DeviceWalker.writeDCAConfigSetting("127.0.0.1", "2", "public", "", "", "", "", "", "", "", ""));
        Assert.False(DeviceWalker.writeDCAInfoSetting("server", "Company", "Reseller"));
        Assert.False(new DeviceWalker().isOfflineMode());
    }

    [Fact]
    public void Device_types_are_created_and_looked_up()
    {
        // Type 108 does not exist until createInitDeviceTypeConfig has run.
        Assert.False(DeviceWalker.checkifdevicetypeexist("108"));
        Assert.True(DeviceWalker.createInitDeviceTypeConfig());
        // Initialising creates exactly two types, 50 and 108, and getDeviceTypeIDs returns them in
        // this order.
        Assert.Equal(new[] { 50, 108 }, DeviceWalker.getDeviceTypeIDs());
        // An unknown id does not give an empty name. Id 7 yields the generated
        // "Undefined_name_id_7".
        Assert.Equal(("(PAT) Canon universal", "Generic Mono Printer", "Undefined_name_id_7"),
            (DeviceWalker.getDeviceTypeName(108), DeviceWalker.getDeviceTypeName(50), DeviceWalker.getDeviceTypeName(7)));
        Assert.True(DeviceWalker.checkifdevicetypeexist("108"));
        // A blank id counts as existing. The unknown id 7 and the non-number x do not.
        Assert.True(DeviceWalker.checkifdevicetypeexist(" "));
        Assert.False(DeviceWalker.checkifdevicetypeexist("7"));
        Assert.False(DeviceWalker.checkifdevicetypeexist("x"));

        // type 1: the data scope's own oids, else the default ones
        var ini = new IniFile(Path.Combine(folder, "license.lic"));
        ini.Write("data_scope_toner", "1.3.6.1.2.1.43.11.1.1.9.1.1", "DeviceTypes");
        ini.Write("default_data_scope_oids", "1.3.6.1.2.1.1.5.0", "DeviceTypes");
        // getDeviceTypeV1 is private and static, so it is reached through reflection with the
        // NonPublic and Static flags.
        var v1 = typeof(DeviceWalker).GetMethod("getDeviceTypeV1", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        Assert.Equal("1.3.6.1.2.1.43.11.1.1.9.1.1", v1.Invoke(null, new object[] { "1", "toner" }));
        // No data_scope_counters key was written, so "counters" falls back to
        // default_data_scope_oids.
        Assert.Equal("1.3.6.1.2.1.1.5.0", v1.Invoke(null, new object[] { "1", "counters" }));
    }
}

// the walks a back office starts in-process against the printer stand-ins; manualFullWalk sends to the PAT Cloud stand-in
[Collection("printers")]
public class WalkCallTests
{
    /// <summary>
    /// One long test, because every step builds on the folder and configuration set up at its
    /// start. The walks go out over SNMP to port 16100, and manualFullWalk reports to the Cloud
    /// object on port 18300.
    /// </summary>
    [Fact]
    public void Walks_find_the_printers_and_send_or_store_their_walks()
    {
        using Cloud cloud = new Cloud(18300, "[Config]\nPPData_tags=id;range;port;community;timeout;retry\nPPData_values=1;127.0.0.1-3;16100;public;2000;1\n");
        // The folder's license is the cloud's license text with extra keys appended. Its offline
        // section already knows the first printer, with its MAC, device type 108 and lookup id 1.
        string folder = Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n[OfflinePPSConfig]\nPPData_tags=range;port;community;timeout;retry;lookup_ip;lookup_mac;lookup_dt_id;lookup_id;dca_device_ids\n"
            + "PPData_values=127.0.0.1;16100;public;2000;1;127.0.0.1;00005e005301;108;1;1\n");
        new DeviceWalker().setMainFolderPath(folder);
        // This config is passed to every walk below. fetch_custom_data also takes its
        // is_printer_oids from it.
        DCAData config = DeviceWalker.getConfigurationData();

        // The walk returns one record per answering host in no fixed order, so the records are
        // turned into "ip mac hostname" strings and sorted before comparing.
        var fast = DeviceWalker.manualFastWalk(config, "127.0.0.1-3", "public", "t1");
        Assert.Equal(new[] { "127.0.0.1 00005e005301 canon-c5535", "127.0.0.2 00005e005302 NPI530002", "127.0.0.3 00005e005303 KM5526-sales" }, fast.Select(d => d.host_ip + " " + d.host_mac + " " + d.host_hostname).OrderBy(s => s));

        // A full walk of one host returns a single record and also makes one Send_data call to the
        // cloud.
        Assert.Equal("00005e005301", Assert.Single(DeviceWalker.manualFullWalk(config, "127.0.0.1", "public", "t2")).host_mac);
        var sent = Assert.Single(cloud.Calls("Send_data")).GetProperty("args");
        // The walk is sent with data scope "all0". Its ppData_value is one semicolon-joined
        // string, and the counter 116947 in it also appears in the raw walk data.
        Assert.Equal(("all0", "00005e005301;127.0.0.1;Canon iR-ADV C5535 /P;canon-c5535;Floor 2, room 14;116947;Canon iR-ADV C5535"),
            (sent.GetProperty("data_scope").GetString(), sent.GetProperty("multi_data").GetProperty("ppData_value").GetString()));
        // walk_data arrives base64-encoded. Once decoded, it holds lines of the form "oid number
        // value".
        Assert.Contains("1.3.6.1.2.1.43.10.2.1.4.1.1 65 116947", System.Text.Encoding.UTF8.GetString(sent.GetProperty("walk_data").GetBytesFromBase64()));

        // The stored walk returns a record for each of the two hosts and writes one file per host
        // into the given folder.
        Assert.Equal(2, DeviceWalker.manualFullWalkWLocalStore(config, "127.0.0.2-3", "public", "t3", folder + "/walks").Count);
        // Each file is named after its host address, with the dots turned into underscores.
        Assert.Equal(new[] { "127_0_0_2", "127_0_0_3" }, Directory.GetFiles(folder + "/walks").Select(Path.GetFileName).OrderBy(f => f));
        Assert.Contains("1.3.6.1.2.1.43.5.1.1.17.1 4 PHBLM12345", File.ReadAllText(folder + "/walks/127_0_0_2"));

        // The arguments are host, version "1", null, community, port, timeout, retry, the
        // printer-oid setting and the oid list. The oid ending in a dot expands into each indexed
        // entry below it, four here. The other oid yields just one line.
        string custom = DeviceWalker.fetch_custom_data("127.0.0.1", "1", null, "public", 16100, 2000, 1, config.is_printer_oids, new List<string> { "1.3.6.1.2.1.1.5.0", "1.3.6.1.2.1.43.11.1.1.9.1." });
        // The expected text is built as one "oid Type value" line per entry. Index i counts from
        // 0, so the suffixes run from .1 to .4.
        Assert.Equal("1.3.6.1.2.1.1.5.0 OctetString canon-c5535\n" + string.Concat(new[] { 62, 45, 80, 33 }.Select((v, i) => "1.3.6.1.2.1.43.11.1.1.9.1." + (i + 1) + " Integer32 " + v + "\n")), custom);

        // an offline run with the Canon device type, then the device data it kept and its daily file
        DeviceWalker.createInitDeviceTypeConfig();
        // The device types must exist before the offline counters run, because the known printer
        // is listed with type 108.
        Dca.Run(folder, "offline", "counters1");
        // This loads the device data the run kept. Without it, the lookups by MAC below would find
        // nothing.
        DeviceWalker.setDeviceCommonData();
        // A tag that is missing for the device gives "", as PPIp shows here.
        Assert.Equal(("XKM01234", "Floor 2, room 14", ""), (DeviceWalker.getDeviceCommonDataValue("00005e005301", "PPSerialNumber"), DeviceWalker.getDeviceCommonDataValue("00005e005301", "PPLocation"), DeviceWalker.getDeviceCommonDataValue("00005e005301", "PPIp")));
        Assert.Equal("127.0.0.1", DeviceWalker.searchDeviceCommonData("00005e005301").host_ip);
        // A MAC the run never saw gives null.
        Assert.Null(DeviceWalker.searchDeviceCommonData("00005e005399"));
        // The date is formatted with the invariant culture, so the "MM/dd/yyyy" key does not
        // depend on the machine's locale. The folder needs its trailing slash.
        var today = new daily_report(folder + "/").generateCountersData(DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), "00005e005301");
        // Today's report holds one row for that MAC. PP102 carries a different counter from the
        // 116947 that the walk sent.
        Assert.Equal(("XKM01234", "132092"), (Assert.Single(today).PPSerialNumber, today[0].PP102));
    }
}
