// Stand-in for the PAT Cloud: Service2.svc (SOAP 1.1), update downloads, file upload and the RTC command server, answering from its own config file.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using FenviTo;

namespace pat_cloud
{
    class Program
    {
        const string TEMPURI = "http://tempuri.org/";
        static readonly Dictionary<string, string> ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<StreamWriter, string> rtc_clients = new Dictionary<StreamWriter, string>();
        static readonly JsonSerializerOptions json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static string folder;

        // pat_cloud <config.ini> <http port> [rtc port]
        static void Main(string[] args)
        {
            folder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            string section = "";
            foreach (string raw in File.ReadAllLines(args[0]))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (line.Contains('=') && !line.StartsWith(";") && !line.StartsWith("#"))
                    ini[section + "." + line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
            }
            if (args.Length > 2)
            {
                TcpListener rtc = new TcpListener(IPAddress.Loopback, int.Parse(args[2]));
                rtc.Start();
                new Thread(() => { while (true) { TcpClient c = rtc.AcceptTcpClient(); new Thread(() => rtc_client(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
                new Thread(rtc_commands) { IsBackground = true }.Start();
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("PAT Cloud stand-in on 127.0.0.1:" + args[1] + (args.Length > 2 ? ", RTC on 127.0.0.1:" + args[2] : ""));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => handle(context));
            }
        }

        public static string get(string section, string key)
        {
            return ini.TryGetValue(section + "." + key, out string value) ? value : "";
        }

        // the IP address [Config] lookup_ip gives the device id of dca_device_ids ("" if none)
        public static string device_ip(int device_id)
        {
            List<string> tags = get("Config", "PPData_tags").Split(';').ToList();
            string[] values = get("Config", "PPData_values").Split(';');
            int ids = tags.IndexOf("dca_device_ids"), ips = tags.IndexOf("lookup_ip");
            if (ids < 0 || ips < 0 || values.Length <= Math.Max(ids, ips))
                return "";
            int i = Array.IndexOf(values[ids].Split(','), device_id.ToString());
            string[] addresses = values[ips].Split(',');
            return i >= 0 && i < addresses.Length ? addresses[i] : "";
        }

        static string path(string key)
        {
            return Path.Combine(folder, get("Server", key));
        }

        static void log(string op, Dictionary<string, object> args)
        {
            string line = JsonSerializer.Serialize(new Dictionary<string, object> { ["time"] = DateTime.Now.ToString("s"), ["op"] = op, ["args"] = args }, json);
            lock (ini)
            {
                File.AppendAllText(path("log"), line + "\n");
            }
            Console.WriteLine(line);
        }

        static void handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string url = request.Url.AbsolutePath.ToLower();
            string[] segments = request.Url.AbsolutePath.Split('/');
            int status = 200;
            string type = "text/plain";
            byte[] body = Encoding.UTF8.GetBytes("OK");
            try
            {
                if (request.HttpMethod == "GET" && segments.Length > 2 && segments[^2].ToLower() == "update")
                {
                    string file = Path.Combine(path("update_folder"), Path.GetFileName(WebUtility.UrlDecode(segments[^1])));
                    status = File.Exists(file) ? 200 : 404;
                    body = status == 200 ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Not found");
                    type = "application/octet-stream";
                    log("update", new Dictionary<string, object> { ["file"] = Path.GetFileName(file), ["status"] = status });
                }
                else if (request.HttpMethod == "POST" && url.EndsWith("/upload"))
                {
                    body = upload(request);
                }
                else if (request.HttpMethod == "POST" && url.EndsWith("/service2.svc") && request.Headers["SOAPAction"] != null)
                {
                    body = soap(request.Headers["SOAPAction"].Trim('"').Split('/')[^1], request.InputStream);
                    type = "text/xml; charset=utf-8";
                }
                else
                {
                    status = 404;
                    body = Encoding.UTF8.GetBytes("Not found");
                    log("unknown", new Dictionary<string, object> { ["method"] = request.HttpMethod, ["path"] = request.Url.AbsolutePath });
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = Encoding.UTF8.GetBytes(e.ToString());
                log("error", new Dictionary<string, object> { ["path"] = request.Url.AbsolutePath, ["error"] = e.Message });
            }
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        static byte[] soap(string op, Stream input)
        {
            MethodInfo method = typeof(IService2).GetMethod(op);
            XmlDocument document = new XmlDocument();
            document.Load(input);
            XmlElement call = (XmlElement)document.GetElementsByTagName(op, TEMPURI)[0];
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            Dictionary<string, object> args = new Dictionary<string, object>();
            for (int i = 0; i < parameters.Length; i++)
            {
                XmlElement element = call[parameters[i].Name, TEMPURI];
                values[i] = new DataContractSerializer(parameters[i].ParameterType, parameters[i].Name, TEMPURI).ReadObject(new XmlNodeReader(element));
                args[parameters[i].Name] = values[i];
            }
            log(op, args);
            object result = method.Invoke(new Cloud(), values);
            MemoryStream output = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement("s", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                writer.WriteStartElement(op + "Response", TEMPURI);
                new DataContractSerializer(method.ReturnType, op + "Result", TEMPURI).WriteObject(writer, result);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return output.ToArray();
        }

        static byte[] upload(HttpListenerRequest request)
        {
            MemoryStream input = new MemoryStream();
            request.InputStream.CopyTo(input);
            string boundary = "--" + request.ContentType.Split("boundary=")[1].Trim('"');
            List<string> files = new List<string>();
            Directory.CreateDirectory(path("upload_folder"));
            foreach (string part in Encoding.Latin1.GetString(input.ToArray()).Split(boundary))
            {
                int start = part.IndexOf("\r\n\r\n");
                Match name = Regex.Match(start < 0 ? "" : part[..start], "filename=\"([^\"]*)\"");
                if (name.Success)
                {
                    files.Add(Path.GetFileName(name.Groups[1].Value));
                    File.WriteAllBytes(Path.Combine(path("upload_folder"), files[^1]), Encoding.Latin1.GetBytes(part[(start + 4)..^2]));
                }
            }
            log("upload", new Dictionary<string, object> { ["path"] = request.Url.AbsolutePath, ["files"] = files });
            return Encoding.UTF8.GetBytes("OK");
        }

        static void rtc_client(TcpClient tcp)
        {
            StreamReader reader = new StreamReader(tcp.GetStream());
            StreamWriter writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
            string serial = (reader.ReadLine() ?? "").Replace("HELLO ", "");
            log("rtc_connect", new Dictionary<string, object> { ["serial"] = serial });
            lock (rtc_clients)
            {
                rtc_clients[writer] = serial;
            }
            try
            {
                while (reader.ReadLine() != null)
                {
                }
            }
            catch (Exception)
            {
            }
            lock (rtc_clients)
            {
                rtc_clients.Remove(writer);
            }
            log("rtc_disconnect", new Dictionary<string, object> { ["serial"] = serial });
        }

        // Sends each new line of the commands file to every connected RTC client, once one is connected.
        static void rtc_commands()
        {
            int sent = 0;
            while (true)
            {
                Thread.Sleep(300);
                lock (rtc_clients)
                {
                    string file = path("rtc_commands");
                    string text = File.Exists(file) ? File.ReadAllText(file) : "";
                    int end = text.LastIndexOf('\n') + 1;
                    if (text.Length < sent)
                        sent = 0;
                    if (rtc_clients.Count == 0 || end <= sent)
                        continue;
                    foreach (string line in text[sent..end].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        foreach (KeyValuePair<StreamWriter, string> client in rtc_clients)
                        {
                            client.Key.WriteLine(line);
                            log("rtc_send", new Dictionary<string, object> { ["serial"] = client.Value, ["line"] = line });
                        }
                    }
                    sent = end;
                }
            }
        }
    }

    class Cloud : IService2
    {
        public string echo_echo()
        {
            return "true";
        }

        public PPSReply echo(PPSPrinterServerData data)
        {
            return new PPSReply { Id = data.Id, ppSerial_number = data.ppSerial_number, ppMessage = Program.get("Server", "message") };
        }

        public PPSConfig getConfig(PPSPrinterServerData data, int id)
        {
            return new PPSConfig { Id = data.Id, ppDevice_ID = data.ppDevice_ID, ppPPData_tags = Program.get("Config", "PPData_tags"), ppPPData_values = Program.get("Config", "PPData_values"), ppPPData_ext1 = Program.get("Config", "PPData_ext1"), ppPPData_ext2 = Program.get("Config", "PPData_ext2") };
        }

        public PPSReply getConfig3(PPSPrinterServerData data, string data_scope, string device_types, int id)
        {
            return new PPSReply { Id = data.Id, ppAction = "DATA", ppArgs = data_scope, ppPPData_ext2 = Program.get("Scopes", data_scope) };
        }

        public PPSReply check_data2(PPSPrinterServerData data)
        {
            return new PPSReply { Id = data.Id, ppPPData_values = Program.get("Server", "ignored_macs") };
        }

        public PPSReply registerData(string data1, string data2, string tags, string values, string ext)
        {
            return new PPSReply { ppArgs = "OK", ppMessage = "Registered " + data1 + " " + data2 + ": " + values };
        }

        public PPSReply Send_data(PPSPrinterServerData data, PPSMultiData multi_data, PPSAdditional additional, string data_scope, byte[] walk_data, string unique_id)
        {
            return new PPSReply { Id = data?.Id, ppAction = multi_data?.ppAction, ppArgs = "OK", ppMessage = "Received " + data_scope + " " + unique_id };
        }

        public PPSReply getWrapperModel(PPSPrinterServerData data, int device_id, int model_id)
        {
            string commands = Program.get("Wrapper", "wrapper_" + model_id);
            return new PPSReply { Id = data.Id, ppArgs = commands == "" ? "ERROR" : "OK", ppMessage = "Wrapper model " + model_id, ppPPData_ext1 = commands };
        }

        public PPSReply getWrapperCommand(PPSPrinterServerData data, int device_id, int command_id)
        {
            string web = Program.get("Wrapper", "wrapper_ext1_" + command_id);
            return new PPSReply { Id = data.Id, ppArgs = web == "" ? "ERROR" : "OK", ppMessage = "Wrapper command " + command_id, ppPPData_ext1 = web, ppPPData_ext2 = Program.get("Wrapper", "wrapper_ext2_" + command_id).Replace("#ip_address#", Program.device_ip(device_id)) };
        }

        public PPSReply sendWrapperData(PPSPrinterServerData data, int device_id, int model_id, int command_id, int next_command_id, string result)
        {
            return next_command_id == 0 ? new PPSReply { Id = data.Id, ppArgs = "OK", ppPPData_ext1 = "", ppPPData_ext2 = "" } : getWrapperCommand(data, device_id, next_command_id);
        }
    }
}
