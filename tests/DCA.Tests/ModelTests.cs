/*
 * Unit tests for model and helper classes, with no process, network or shared folder involved.
 * They cover IP range expansion, DeviceCommonData comparison, copying and tag lookup, IniFile
 * reads and writes, and OID decoding from a raw SNMP reply. Because none of them touches
 * DeviceWalker's main folder, the classes run outside any collection.
 */
using dca_lib;
using Xunit;

namespace DCA.Tests;

public class IpRangeTests
{
    [Fact]
    public void GetIPs_expands_ranges_in_any_part_without_duplicates()
    {
        // A range in the last octet gives three hosts, and the repeated second host is not added
        // again. A range in the second octet gives two hosts. The spaces around the parts are
        // ignored.
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.1.0.9", "127.2.0.9" }, SystemHelper.getIPs("127.0.0.1-3, 127.0.0.2,127.1-2.0.9 "));
    }

    [Fact]
    public void GetIPs_skips_bad_parts()
    {
        // Null and blank input return an empty list, not null.
        Assert.Empty(SystemHelper.getIPs(null));
        Assert.Empty(SystemHelper.getIPs(" "));
        // Each bad part is skipped on its own: three octets, a non-number, the reversed range 5-3
        // and a non-number bound. Only the last, valid host survives.
        Assert.Equal(new[] { "127.0.0.4" }, SystemHelper.getIPs("127.0.0,127.0.x.1,127.0.0.5-3,127.0.0.1-x,127.0.0.4"));
    }
}

public class DeviceCommonDataTests
{
    /// <summary>
    /// A fixed base date, so every send time below is set as an offset from it.
    /// </summary>
    static readonly DateTime T = new(2024, 1, 10);

    /// <summary>
    /// Builds the baseline device, then applies the optional change. Each test can therefore differ
    /// from the baseline in exactly the field it sets.
    /// </summary>
    static DeviceCommonData Device(Action<DeviceCommonData> change = null)
    {
        var d = new DeviceCommonData { id = 7, host_total = 100, host_toner1 = "50", host_location = "A", general_alerts = new List<string> { "jam", "low" },
            last_send_counters = T, last_send_toner = T, last_send_error = T, last_send_other = T };
        change?.Invoke(d);
        return d;
    }

    [Fact]
    public void Compare_is_false_when_the_kind_of_data_changed()
    {
        // Compare is true when nothing of the named kind changed. It is false for a null stored
        // device, a different id, or an unknown kind such as "all4".
        Assert.True(Device().Compare("counters", Device(), 60));
        Assert.False(Device().Compare("counters", null, 60));
        Assert.False(Device(d => d.id = 8).Compare("counters", Device(), 60));
        Assert.False(Device().Compare("all4", Device(), 60));
        Assert.False(Device(d => d.host_total = 101).Compare("counters", Device(), 60));
        Assert.False(Device(d => d.host_toner1 = "49").Compare("toner", Device(), 60));
        Assert.False(Device(d => d.host_location = "B").Compare("other", Device(), 60));
        // A changed location counts only for "other", so a "toner" compare still matches.
        Assert.True(Device(d => d.host_location = "B").Compare("toner", Device(), 60));
        // Alerts match regardless of order. A different item, or one fewer, breaks the match.
        Assert.True(Device(d => d.general_alerts = new List<string> { "low", "jam" }).Compare("error", Device(), 60));
        Assert.False(Device(d => d.general_alerts = new List<string> { "low", "door" }).Compare("error", Device(), 60));
        Assert.False(Device(d => d.general_alerts = new List<string> { "low" }).Compare("error", Device(), 60));
    }

    [Fact]
    public void Compare_is_false_after_the_resend_time()
    {
        // hours since the last send beyond both the tick (divided by 6 but for "error") and 24 h (48 h for "other")
        Assert.True(Device(d => d.last_send_counters = T.AddHours(20)).Compare("counters", Device(), 60));
        // With tick 60, counters allow 10 h (60/6) and 24 h. A gap of 20 h passes only the first
        // limit, so the compare stays true; 30 h passes both, so it is false.
        Assert.False(Device(d => d.last_send_counters = T.AddHours(30)).Compare("counters", Device(), 60));
        // With tick 600 the limit is 100 h, so a gap of 30 h is still within it.
        Assert.True(Device(d => d.last_send_counters = T.AddHours(30)).Compare("counters", Device(), 600));
        Assert.False(Device(d => d.last_send_toner = T.AddHours(30)).Compare("toner", Device(), 60));
        Assert.True(Device(d => d.last_send_error = T.AddHours(30)).Compare("error", Device(), 60));
        // Error uses the tick undivided. With tick 12 the limits are 12 h and 24 h, and 30 h
        // exceeds both. With tick 60 in the line above, the 60 h limit is not reached.
        Assert.False(Device(d => d.last_send_error = T.AddHours(30)).Compare("error", Device(), 12));
        Assert.True(Device(d => d.last_send_other = T.AddHours(30)).Compare("other", Device(), 60));
        // Other allows 48 h, so 30 h stays true and 50 h turns it false.
        Assert.False(Device(d => d.last_send_other = T.AddHours(50)).Compare("other", Device(), 60));
    }

    [Fact]
    public void Compare_matches_alerts_in_any_order_and_keeps_both_lists()
    {
        var stored = Device(d => d.general_alerts = new List<string> { "a", "b", "c", "d" });
        var fresh = Device(d => d.general_alerts = new List<string> { "d", "c", "b", "a" });
        Assert.True(fresh.Compare("error", stored, 60));
        // Both lists still hold four alerts after the compare, so matching does not remove items
        // from either list.
        Assert.Equal((4, 4), (stored.general_alerts.Count, fresh.general_alerts.Count));
    }

    [Fact]
    public void Clone_and_getJson_carry_every_field()
    {
        // The extra fields and both send times are set so that the JSON, and hence the clone,
        // covers them as well.
        var d = Device(d => { d.device_name = "Printer"; d.ExtraField9 = "msg"; d.ExtraField11 = "x"; d.last_send_all = T; d.last_send_offline = T.AddHours(1); });
        Assert.Contains("\"device_name\":\"Printer\"", d.getJson());
        Assert.Contains("\"host_location\":\"A\"", d.getJson());
        // Identical JSON means clone copies every serialized field.
        Assert.Equal(d.getJson(), d.clone().getJson());
    }

    [Fact]
    public void Update2_carries_over_all_but_the_data_just_read()
    {
        var stored = Device(d => { d.host_state = "3"; d.ExtraField2 = "old"; d.last_send_all = T; });
        var fresh = new DeviceCommonData { host_toner1 = "90", host_state = "5", ExtraField2 = "new", last_send_toner = T.AddDays(1), last_send_all = T.AddDays(1) };
        // update2 fills the fresh device from the stored one, except for the data just read. Here
        // that is toner, so the fresh device keeps its toner level and toner send time.
        stored.update2(fresh, "toner");
        Assert.Equal(("90", T.AddDays(1)), (fresh.host_toner1, fresh.last_send_toner));
        // Everything else comes from the stored device, including its state, extra fields and the
        // other send times, last_send_all among them.
        Assert.Equal(("3", "old", T, T, T), (fresh.host_state, fresh.ExtraField2, fresh.last_send_counters, fresh.last_send_error, fresh.last_send_all));
        // The alerts list is shared by reference, not copied.
        Assert.Same(stored.general_alerts, fresh.general_alerts);

        var all = new DeviceCommonData { last_send_all = T.AddDays(1) };
        // For "all", the fresh last_send_all is kept while the counters time still comes from the
        // stored device. A null kind also leaves last_send_all alone.
        stored.update2(all, "all");
        Assert.Equal((T.AddDays(1), T), (all.last_send_all, all.last_send_counters));
        stored.update2(all, null);
        Assert.Equal(T.AddDays(1), all.last_send_all);
    }

    [Fact]
    public void GetValue_finds_a_tag_only_in_matching_lists()
    {
        // The tags and values are matched by position, so PP109 gives the value at its own index.
        var d = new DeviceCommonData { PpTagList = "PP102;D;PP109", PpValueList = "5;D;3" };
        Assert.Equal("3", d.getValue("PP109"));
        Assert.Equal("", d.getValue("PP1"));
        // When the value list no longer has the same number of entries as the tag list, even a
        // known tag gives "".
        d.PpValueList = "5";
        Assert.Equal("", d.getValue("PP102"));
    }
}

public class IniFileTests : IDisposable
{
    /// <summary>
    /// Ends in a slash so the tests can append file names directly.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("dca").FullName + "/";

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Reads_keys_by_section_ignoring_case()
    {
        // The file has a key before any section, a line starting with ';' and spaces around '='.
        // The value itself contains '=', and only the first '=' splits it.
        File.WriteAllText(dir + "a.lic", "top=0\n[PATDCA]\n; note=9\nhttp_url = http://127.0.0.1:1/a=b\n\n[Other]\nx=2\n");
        var ini = new IniFile(dir + "a.lic");
        // Key and section names match regardless of case.
        Assert.Equal("http://127.0.0.1:1/a=b", ini.Read("HTTP_URL", "patdca"));
        // A null section reads the keys that sit before the first section.
        Assert.Equal("0", ini.Read("top", null));
        // The line starting with ';' is not read as a key.
        Assert.Equal("", ini.Read("note", "PATDCA"));
        Assert.Equal("", ini.Read("x", "PATDCA"));
        Assert.Equal("", ini.Read("x", "None"));
        // A missing file reads as "" rather than failing.
        Assert.Equal("", new IniFile(dir + "none.lic").Read("x", "Other"));
        Assert.True(ini.KeyExists("X", "other"));
        // Without a section name, the x that lives in [Other] is not found.
        Assert.False(ini.KeyExists("x"));
        Assert.True(ini.SectionExists("OTHER"));
        Assert.False(ini.SectionExists("None"));
    }

    [Fact]
    public void Write_replaces_or_adds_keys_and_sections_keeping_the_rest()
    {
        // Writing to a missing file creates it with the section header and the key.
        new IniFile(dir + "new.lic").Write("k", "v", "S");
        Assert.Equal(new[] { "[S]", "k=v" }, File.ReadAllLines(dir + "new.lic"));

        File.WriteAllText(dir + "a.lic", "top=0\n[PATDCA]\n; note=9\nhttp_url = x\n\n[Other]\nx=2\n");
        var ini = new IniFile(dir + "a.lic");
        // PATDCA matches its section regardless of case. The new key goes after the section's last
        // key and before its blank line.
        ini.Write("range", "127.0.0.1", "patdca");
        // X replaces x in place, whatever the case, and the name is then written as given.
        ini.Write("X", "3", "Other");
        // An unknown section is appended at the end of the file.
        ini.Write("new", "1", "New");
        // A null section puts the key after the top-level keys, before the first section. The ';'
        // line, the spacing and the blank line all stay.
        ini.Write("top2", "1", null);
        Assert.Equal(new[] { "top=0", "top2=1", "[PATDCA]", "; note=9", "http_url = x", "range=127.0.0.1", "", "[Other]", "X=3", "[New]", "new=1" },
            File.ReadAllLines(dir + "a.lic"));
    }
}

public class SnmpReplyTests
{
    [Fact]
    public void GetnextMIB_decodes_sub_identifiers_above_127()
    {
        // GetResponse, community "public", request id 1, varbind 1.3.6.1.4.1.1602.1 (1602 = 0x8C 0x42)
        byte[] reply = Convert.FromHexString("302602010004067075626C6963A21902010102010002010030" + "0E300C06082B060104018C42010500");
        // The SNMP type is found by name and created with its parameterless constructor, since
        // getnextMIB is an instance method.
        object snmp = Activator.CreateInstance(typeof(DeviceWalker).Assembly.GetType("dca_lib.SNMP"));
        Assert.Equal("1.3.6.1.4.1.1602.1", snmp.GetType().GetMethod("getnextMIB").Invoke(snmp, new object[] { reply }));
    }
}
