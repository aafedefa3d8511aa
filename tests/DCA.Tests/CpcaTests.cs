using System.Net.Sockets;
using CPCALib;
using cpca_device;
using Xunit;

namespace DCA.Tests;

// Starts the CPCA device stand-in with its sample config (stubs/cpca_device/cpca_device.json) on 127.0.0.5:47545.
public sealed class CpcaDevice5 : IDisposable
{
    readonly UdpClient device = CpcaDevice.Start("127.0.0.5", 47545, Path.Combine(AppContext.BaseDirectory, "cpca_device.json"));

    /// <summary>
    /// Disposing the UdpClient frees the device's address and port once all tests of the class have
    /// run.
    /// </summary>
    public void Dispose() => device.Dispose();
}

public class CpcaTests : IClassFixture<CpcaDevice5>
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts from a fresh Cpca
    /// with empty lists.
    /// </summary>
    readonly Cpca cpca = new("127.0.0.5", 47545, 3000);

    [Fact]
    public void Echo_answers_the_v2_support_text()
    {
        Assert.Equal("Support CPCA v2 Operations", cpca.getEcho(1, "Support CPCA v2 Operations?").outparam.reply);
    }

    [Theory]
    [InlineData(nameof(Cpca.getSerialNumber), "XKM01234")]
    [InlineData(nameof(Cpca.getModel), "iR-ADV C5535")]
    [InlineData(nameof(Cpca.getLocation), "Floor 2, room 14")]
    [InlineData(nameof(Cpca.getName), "canon-c5535")]
    [InlineData(nameof(Cpca.getSeriesName), "imageRUNNER ADVANCE")]
    [InlineData(nameof(Cpca.getSystemManager), "Jane Doe")]
    [InlineData(nameof(Cpca.getSystemManagerContactInfo), "+1 555 0100")]
    [InlineData(nameof(Cpca.getSystemManagerMailAddress), "jane.doe@example.com")]
    [InlineData(nameof(Cpca.getSpecification), "0103000F")]
    public void Getter_reads_the_device_attribute(string getter, string expected)
    {
        // GetMethod finds the parameterless getter by its name, and Invoke returns the result
        // boxed as object, which Assert.Equal compares by value with the expected string.
        Assert.Equal(expected, typeof(Cpca).GetMethod(getter).Invoke(cpca, null));
    }

    [Fact]
    public void FetchData_reads_all_counters_across_a_continuation()
    {
        // Six counters come back, which the test name credits to a continuation across replies;
        // they land in serviceModeCounterList in device order, with 101 first and 301 last.
        Assert.Equal(6, cpca.fetchData());
        var last = (PPIdUlong)cpca.serviceModeCounterList[5];
        Assert.Equal((101L, 123456L), (((PPIdUlong)cpca.serviceModeCounterList[0]).id, ((PPIdUlong)cpca.serviceModeCounterList[0]).value));
        Assert.Equal((301L, 4567L), (last.id, last.value));
    }

    [Fact]
    public void Fetching_again_gives_the_device_data_once_more()
    {
        // A second fetch leaves the counts at 6 and 3, so each fetch replaces its list instead of
        // appending to it.
        Assert.Equal((6, 6), (cpca.fetchData(), cpca.fetchData()));
        Assert.Equal(6, cpca.serviceModeCounterList.Count);
        Assert.Equal((3, 3), (cpca.fetchCPData(), cpca.fetchCPData()));
        Assert.Equal(3, cpca.serviceModeListComPart.Count);
    }

    [Fact]
    public void FetchCPData_reads_parts_with_replacement_date_and_durability()
    {
        Assert.Equal(3, cpca.fetchCPData());
        // Index 1 is the second part; its date reads day 2, month 11, year 2023, the same date the
        // action test sends as 2/11/2023.
        var part = (ComponentPart)cpca.serviceModeListComPart[1];
        Assert.Equal((2, 8193L, 40000L), (part.key, part.partId, part.totalCounterValueOnReplacement));
        Assert.Equal((2, 11, 2023), (part.replacementDate.getDate(), part.replacementDate.getMonth(), part.replacementDate.getYear()));
        Assert.Equal(2, part.counterAndDurabilityList.Length);
        var d = part.counterAndDurabilityList[0];
        Assert.Equal((83000L, 40000L, 300000L, (short)1), (d.counterValue, d.counterValueOnReplacement, d.durability, d.unit));
    }

    [Fact]
    public void Markers_read_colour_level_and_detect_level()
    {
        // SingleMarkerCInfo gives linger 80, the same as the first of the four markers.
        var markers = cpca.MultipleMarkerCInfo();
        Assert.Equal(4, markers.Length);
        Assert.Equal(((short)3, (short)10, (short)1), (markers[2].color, markers[2].linger, markers[2].detectLevel));
        Assert.Equal(80, cpca.SingleMarkerCInfo().linger);
    }

    // the option (user id: 4 bytes, code set: 2 bytes) is written big-endian in its declared size and counted in the parameter length
    [Theory]
    [InlineData("InParamGet2", "setUserId", 0x01020304L, "CDCA100400660000000C000000000000000000000200020401020304" + "00000000")]
    [InlineData("InParamGet2", "setCodeSet", 0x6A, "CDCA100400660000000A0000000000000000000002000402006A" + "00000000")]
    [InlineData("InParamGetListElement", "setUserId", 0x01020304L, "CDCA1004006700000013000000000000000000000000020000020401020304" + "0000000000000000")]
    [InlineData("InParamGetListElement", "setCodeSet", 0x6A, "CDCA10040067000000110000000000000000000000000200000402006A" + "0000000000000000")]
    public void Request_carries_its_option_in_the_declared_size(string type, string option, object value, string expected)
    {
        // The request type is looked up by name in CPCALib. Compared with the 2-byte code set, the
        // 4-byte user id raises the length field from 0x0A to 0x0C, and the value follows as
        // 01020304 or 006A.
        object request = Activator.CreateInstance(typeof(Cpca).Assembly.GetType("CPCALib." + type));
        request.GetType().GetMethod(option).Invoke(request, new[] { value });
        Assert.Equal(expected, Convert.ToHexString((byte[])request.GetType().GetMethod("serialize").Invoke(request, null)));
    }

    [Fact]
    public void IntArr2Bytes_gives_four_bytes_an_int()
    {
        object request = Activator.CreateInstance(typeof(Cpca).Assembly.GetType("CPCALib.InParamGet2"));
        // Unlike the option values, IntArr2Bytes writes each int in little-endian order: 1 gives
        // 01000000 and -2 gives FEFFFFFF.
        Assert.Equal("01000000FEFFFFFF", Convert.ToHexString((byte[])request.GetType().GetMethod("IntArr2Bytes").Invoke(request, new object[] { new[] { 1, -2 } })));
    }

    // a list reply: header, status 1, continuation, flag, object 0x65, attribute, total, start, count, elements (byte-valued: 1 byte, ulong-valued: 4 bytes, big-endian)
    [Theory]
    [InlineData(89, "01FF", new long[] { 1, 255 })]
    [InlineData(76, "0000000100012345", new long[] { 1, 0x12345 })]
    public void List_reply_decodes_byte_and_ulong_values(int attribute, string elements, long[] expected)
    {
        var reply = new OutParamGetListElement();
        // attribute.ToString("X4") writes the attribute as two bytes, 89 as 0059 and 76 as 004C;
        // the total and count fields of 2 match the two elements that follow.
        reply.DeSerialize(Convert.FromHexString("CDCA1004006700000000" + "0000000000000000" + "0001" + "0000" + "00" + "00000065" + attribute.ToString("X4") + "0002" + "0000" + "0002" + elements));
        // Attribute 89 is read as one unsigned byte per element, so FF gives 255 and not -1;
        // attribute 76 is read as four bytes per element, so 00012345 gives 0x12345.
        Assert.Equal(expected, ((Array)reply.list).Cast<object>().Select(Convert.ToInt64));
    }

    [Fact]
    public void CloneAny_copies_the_inner_arrays_of_a_jagged_array()
    {
        var jagged = new[] { new long[] { 1, 2 }, null };
        // cloneAny returns object. It copies each inner array and keeps a null inner array as
        // null.
        var copy = (long[][])Tools.cloneAny(jagged);
        Assert.NotSame(jagged[0], copy[0]);
        Assert.Equal(new long[] { 1, 2 }, copy[0]);
        Assert.Null(copy[1]);
    }

    [Fact]
    public void Silent_device_gives_empty_text_1_and_null()
    {
        var silent = new Cpca("127.0.0.55", 47545, 1000);
        // Of these calls only getEcho lets the SocketException out. The getters fall back to an
        // empty string, the fetch methods return 1 instead of a count, and the marker methods
        // return null.
        Assert.ThrowsAny<SocketException>(() => silent.getEcho(1, "Support CPCA v2 Operations?"));
        Assert.Equal("", silent.getSerialNumber());
        Assert.Equal("", silent.getModel());
        Assert.Equal(1, silent.fetchData());
        Assert.Equal(1, silent.fetchCPData());
        Assert.Null(silent.MultipleMarkerCInfo());
        Assert.Null(silent.SingleMarkerCInfo());
    }
}
