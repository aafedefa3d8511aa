// Replacement for the rtc_client library: a real-time command client that reads "<event 1-4> <command>" lines over TCP.
using System.Net.Sockets;

namespace rtc_client
{
    public delegate void Notify(string command);

    public static class client
    {
        public static bool started;
        public static string MAIN_FOLDER_PATH = "";
        public static string log_name = "";
        public static string patlog = "";
        public static event Notify command_event;
        public static event Notify command_event2;
        public static event Notify command_event3;
        public static event Notify command_event4;
        static TcpClient tcp;

        public static void start(string url, string port, string serial_number)
        {
            started = true;
            new Thread(() => run(url, port, serial_number)) { IsBackground = true }.Start();
        }

        public static void stop()
        {
            started = false;
            tcp?.Close();
            log("stopped");
        }

        static void run(string url, string port, string serial_number)
        {
            while (started)
            {
                try
                {
                    using (tcp = new TcpClient(url, int.Parse(port)))
                    {
                        StreamReader reader = new StreamReader(tcp.GetStream());
                        StreamWriter writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
                        writer.WriteLine("HELLO " + serial_number);
                        log("connected to " + url + ":" + port + " as " + serial_number);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split(' ', 2);
                            Notify handler = parts[0] switch { "1" => command_event, "2" => command_event2, "3" => command_event3, "4" => command_event4, _ => null };
                            log("command " + line + (handler == null ? " (no handler)" : ""));
                            try
                            {
                                handler?.Invoke(parts.Length > 1 ? parts[1] : "");
                            }
                            catch (Exception e)
                            {
                                log("command error " + e.Message);
                            }
                        }
                    }
                    log("connection closed");
                }
                catch (Exception e)
                {
                    log("connection error " + e.Message);
                }
                if (started)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        static void log(string text)
        {
            try
            {
                lock (typeof(client))
                {
                    File.AppendAllText(log_name, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
