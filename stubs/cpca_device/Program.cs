// Stand-in for a Canon CPCA device (UDP 47545): answers CPCALib's echo, Get (0x66) and GetListElement (0x67) with values from cpca_device.json.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace cpca_device;

public static class CpcaDevice
{
    record Part(int Key, long PartId, DateOnly Replaced, long Total, long[][] Counters);
    record Config(Dictionary<long, Dictionary<int, string>> Objects, int Page, long[][] Counters, Part[] Parts, long[][] Markers);

    const int SerialNumber = 1071; // answered in the short form (1-byte code), every other attribute in the long form (2-byte code, count)

    public static void Main(string[] a)
    {
        using var d = Start(a.Length > 0 ? a[0] : "127.0.0.1", a.Length > 1 ? int.Parse(a[1]) : 47545, a.Length > 2 ? a[2] : Path.Combine(AppContext.BaseDirectory, "cpca_device.json"));
        Console.WriteLine("CPCA device on " + d.Client.LocalEndPoint);
        Thread.Sleep(Timeout.Infinite);
    }

    // Listens on ip:port until the returned client is disposed.
    public static UdpClient Start(string ip, int port, string configPath)
    {
        var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port));
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await udp.ReceiveAsync();
                    await udp.SendAsync(Answer(c, r.Buffer), r.RemoteEndPoint);
                }
            }
            catch (Exception) { }
        });
        return udp;
    }

    // Request and answer share a 20-byte header: CDCA, version, req/rep, operation, block, parameter length, user, password, status.
    static byte[] Answer(Config c, byte[] q)
    {
        var b = new List<byte>();
        int status = 0;
        switch (R(q, 4, 2))
        {
            case 1: // echo: the parameter block back, as long as the request says it is
                b.AddRange(q.Skip(20).Take(R(q, 8, 2)));
                break;
            case 0x66: // separator, option type, option size, option (that many bytes), object count, objects, attribute count, attributes
                int os = q[23], n = R(q, 24 + os, 2), at = 26 + os + 4 * n;
                var ids = Enumerable.Range(0, R(q, at, 2)).Select(j => R(q, at + 2 + 2 * j, 2));
                W(b, n, 2);
                for (int i = 0; i < n; i++)
                {
                    long o = R(q, 26 + os + 4 * i, 4);
                    var found = ids.Where(id => c.Objects.GetValueOrDefault(o)?.ContainsKey(id) == true).ToList();
                    W(b, o, 4);
                    W(b, found.Count, 2);
                    foreach (int id in found)
                    {
                        string s = c.Objects[o][id];
                        byte[] v = s.StartsWith("0x") ? Convert.FromHexString(s[2..]) : Encoding.UTF8.GetBytes(s);
                        W(b, id, 2);
                        W(b, v.Length, 2);
                        W(b, id == SerialNumber ? 0 : 1, id == SerialNumber ? 1 : 3);
                        b.AddRange(v);
                    }
                }
                break;
            case 0x67: // continuation, separator, mode (1 first, 3 next), option type, option size, option (that many bytes), object, attribute, start
                int ls = q[26];
                long obj = R(q, 27 + ls, 4);
                int attr = R(q, 31 + ls, 2);
                byte[][] e = (obj, attr) switch
                {
                    (0x65, 0x440) => c.Counters.Select(x => Be((x[0], 4), (x[1], 4))).ToArray(),
                    (0x65, 0xF2) => c.Parts.Select(p => Be((p.Key, 2), (p.PartId, 4), (Date(p.Replaced), 4), (p.Total, 4), (p.Counters.Length, 1))
                        .Concat(p.Counters.SelectMany(x => Be((x[0], 4), (x[1], 4), (x[2], 4), (x[3], 1)))).ToArray()).ToArray(),
                    (0x259, 0x86D) => c.Markers.Select(x => Be((x[0], 1), (x[1], 1), (x[2], 1))).ToArray(),
                    _ => []
                };
                int from = q[24] == 3 ? R(q, 20, 2) : R(q, 33 + ls, 2), k = Math.Min(c.Page, e.Length - from);
                bool more = from + k < e.Length;
                status = e.Length == 0 ? 2 : more ? 0x1d : 1;
                W(b, more ? from + k : 0, 2);
                b.Add(0);
                W(b, obj, 4);
                W(b, attr, 2);
                W(b, e.Length, 2);
                W(b, from, 2);
                W(b, k, 2);
                foreach (var x in e.Skip(from).Take(k))
                    b.AddRange(x);
                break;
            default:
                status = 2;
                break;
        }
        var h = new List<byte>(q[..8]);
        W(h, b.Count, 2);
        h.AddRange(q[10..18]);
        W(h, status, 2);
        return h.Concat(b).ToArray();
    }

    // Date word: year << 20 | month << 16 | day << 11 | weekday (Monday 1 .. Sunday 7) << 8
    static int Date(DateOnly d) => d.Year << 20 | d.Month << 16 | d.Day << 11 | ((int)d.DayOfWeek + 6) % 7 + 1 << 8;

    static int R(byte[] q, int i, int n) => q.Skip(i).Take(n).Aggregate(0, (v, x) => v << 8 | x);

    static void W(List<byte> b, long v, int n)
    {
        for (int i = n - 1; i >= 0; i--)
            b.Add((byte)(v >> 8 * i));
    }

    static byte[] Be(params (long v, int n)[] f)
    {
        var b = new List<byte>();
        foreach (var (v, n) in f)
            W(b, v, n);
        return b.ToArray();
    }
}
