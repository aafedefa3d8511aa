/*
 * Provides static helpers for this computer and the program folder: the MAC and IPv4 address,
 * expansion of scan-range text into single addresses, a default range derived from a local
 * address, and a log file in the base directory. Logging swallows its own errors, and the log is
 * emptied rather than rotated once it passes 12,400,000 bytes.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace dca_lib
{
    public class SystemHelper
    {

        /// <summary>
        /// delete_temp appends "temp" to this directly, so it relies on the path ending in a
        /// separator.
        /// </summary>
        public static string MAIN_FOLDER_PATH = AppDomain.CurrentDomain.BaseDirectory;

        public string getCPUId()
        {
            return "NA";
        }

        /// <summary>
        /// Gives the MAC of the first interface that is up, as hex digits without separators, or
        /// twelve zeros when none is up.
        /// </summary>
        public static string GetDefaultMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault("000000000000").ToString();

        }

        /// <summary>
        /// FirstOrDefault yields null when no interface is up; calling ToString on it throws, and
        /// the catch logs the error and returns twelve zeros.
        /// </summary>
        public static string GetCurrentMAC()
        {
            string macAddress;
            try
            {
                macAddress = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault().ToString();
                return macAddress;
            }
            catch (Exception e1)
            {
                log("error geting mac", e1.ToString());
            }
            return "000000000000";
        }





        /// <summary>
        /// Returns the first IPv4 address the local host name resolves to, or "" when there is only
        /// IPv6 or none.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "";

        }



        /// <summary>
        /// Uses default int.Parse rules: surrounding spaces and a sign are accepted, so " 12" and
        /// "-5" pass, while "1.5", "" and values beyond int range fail.
        /// </summary>
        private static Boolean isNumber(string value)
        {
            try
            {
                int c1 = int.Parse(value);
                return true;
            }
            catch (Exception e1)
            {
                return false;
            }

        }

        /// <summary>
        /// Inclusive range as strings, e.g. "1","3" gives "1","2","3". A start above the end, or
        /// either bound not a number, gives an empty list.
        /// </summary>
        private static List<string> getPositiveRange(string start, string end)
        {
            List<string> out_range = new List<String>();

            if (!isNumber(start) || !isNumber(end))
                return out_range;
            try
            {
                int start_int = int.Parse(start);
                int end_int = int.Parse(end);
                for (int i = start_int; i <= end_int; i++)
                {
                    out_range.Add(i.ToString());
                }
            }
            catch (Exception e1)
            {
                return out_range;
            }

            return out_range;
        }

        /// <summary>
        /// Expands comma-separated entries of four dot parts, where each part is a number or an a-b
        /// range, into the product of all choices. "w.x.y.1-3" gives three addresses, and
        /// "w.x.1-2.5-6" gives four. null or blank input gives an empty list.
        /// </summary>
        public static List<string> getIPs(String range)
        {
            if (range == null)
                return new List<String> { };
            if (range.Trim().Equals(""))
                return new List<String> { };

            List<String> iprange = range.Split(',').ToList();
            List<String> out_ips = new List<string>();
            for (int i = 0; i < iprange.Count; i++)
            {
                List<string> parts = iprange[i].Trim().Split('.').ToList();

                // Entries without exactly four dot parts are skipped silently.
                if (parts.Count == 4)
                {
                    List<string> p0 = parts[0].Split('-').ToList();
                    List<string> p1 = parts[1].Split('-').ToList();
                    List<string> p2 = parts[2].Split('-').ToList();
                    List<string> p3 = parts[3].Split('-').ToList();

                    // A malformed range becomes an empty list, so that entry adds nothing; pieces
                    // after a second hyphen are ignored.
                    if (p0.Count > 1)
                    {
                        p0 = getPositiveRange(p0[0], p0[1]);
                    }
                    else
                    {
                        // A single non-numeric part skips the whole entry. Single numbers are kept
                        // as typed, so "01" stays "01" and is not merged with "1".
                        if (!isNumber(p0[0]))
                            continue;
                    }

                    if (p1.Count > 1)
                    {
                        p1 = getPositiveRange(p1[0], p1[1]);
                    }
                    else
                    {
                        if (!isNumber(p1[0]))
                            continue;
                    }

                    if (p2.Count > 1)
                    {
                        p2 = getPositiveRange(p2[0], p2[1]);
                    }
                    else
                    {
                        if (!isNumber(p2[0]))
                            continue;
                    }

                    if (p3.Count > 1)
                    {
                        p3 = getPositiveRange(p3[0], p3[1]);
                    }
                    else
                    {
                        if (!isNumber(p3[0]))
                            continue;
                    }



                    for (int y0 = 0; y0 < p0.Count; y0++)
                    {
                        for (int y1 = 0; y1 < p1.Count; y1++)
                        {
                            for (int y2 = 0; y2 < p2.Count; y2++)
                            {
                                for (int y3 = 0; y3 < p3.Count; y3++)
                                {
                                    out_ips.Add(p0[y0] + "." + p1[y1] + "." + p2[y2] + "." + p3[y3]);
                                }
                            }
                        }
                    }


                }//quadriple check end
            }

            // Collapses the same address produced by overlapping entries.
            return removeDuplicates(out_ips);

        }

        public static List<string> removeDuplicates(List<string> list) => list.Distinct().ToList();


        /// <summary>
        /// Replaces the last part with 1-254, e.g. "w.x.y.z" gives "w.x.y.1-254". Three-part input
        /// works the same way; other shapes, or null through the caught exception, give "".
        /// </summary>
        public static string getDefaultIPRange(string localIp)
        {
            try
            {
                List<string> parts = localIp.Split('.').ToList();

                if (parts.Count == 4 || parts.Count == 3)
                {
                    return (parts[0] + "." + parts[1] + "." + parts[2] + ".1-254");
                }
            }
            catch (Exception e1)
            { }
            return "";
        }

        /// <summary>
        /// Appends the platform separator unless the path already ends with it or with a backslash;
        /// "" becomes just the separator.
        /// </summary>
        public static string adddirifnot(string path)
        {
            if (path.Length > 0)
            {
                if (path[path.Length - 1].Equals('\\') || path[path.Length - 1].Equals(Path.DirectorySeparatorChar))
                {
                    return path;
                }
            }

            return (path + Path.DirectorySeparatorChar);
        }


        /// <summary>
        /// Appends one timestamped line to dca.log in the base directory, with an empty info
        /// replaced by "ERROR". The size is checked after each write, and the file is emptied
        /// through delete_log above 12,400,000 bytes.
        /// </summary>
        public static void log(string info, string text)
        {
            string log_path = adddirifnot(MAIN_FOLDER_PATH) + "dca.log";
            if (info == "")
            {
                info = "ERROR";
            }
            try
            {

                // Day-first timestamp, a space, the info, two spaces, then the text.
                File.AppendAllText(log_path, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + info + "  " + text + Environment.NewLine);

            }
            catch (Exception e2)
            {
                info = info ?? "";
            }
            try
            {
                FileInfo fInfo = new FileInfo(log_path);

                if (fInfo.Length > 12400000)
                {
                    delete_log();
                }
            }
            catch (Exception e1)
            {

            }

        }


        /// <summary>
        /// Same line format, but writes to filepath and empties that file itself when it grows too
        /// large.
        /// </summary>
        public static void log(string filepath, string info, string text)
        {
            if (info == "")
            {
                info = "ERROR";
            }
            try
            {
                File.AppendAllText(filepath, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + info + "  " + text + Environment.NewLine);
            }
            catch (Exception e2)
            {
                info = info ?? "";
            }
            try
            {
                FileInfo fInfo = new FileInfo(filepath);

                if (fInfo.Length > 12400000)
                {
                    File.WriteAllText(filepath, string.Empty);
                }
            }
            catch (Exception e1)
            {

            }
        }


        /// <summary>
        /// Truncates dca.log to zero length instead of removing it, and ignores any failure.
        /// </summary>
        public static void delete_log()
        {

            try
            {
                File.WriteAllText(adddirifnot(MAIN_FOLDER_PATH) + "dca.log", string.Empty);
            }
            catch (Exception e1)
            {

            }
        }

        /// <summary>
        /// Empties the temp folder under the base directory, files first and then subfolders
        /// recursively, or creates it when absent. Errors are printed, not thrown.
        /// </summary>
        internal static void delete_temp()
        {
            try
            {
                if (Directory.Exists(MAIN_FOLDER_PATH + "temp"))
                {
                    string[] filePaths = Directory.GetFiles(MAIN_FOLDER_PATH + "temp");
                    foreach (string filePath in filePaths)
                    {
                        File.Delete(filePath);
                        Console.WriteLine($"File deleted: {filePath}");
                    }

                    string[] folderPaths = Directory.GetDirectories(MAIN_FOLDER_PATH + "temp");
                    foreach (string folderPath in folderPaths)
                    {
                        Directory.Delete(folderPath, true);
                        Console.WriteLine($"Folder and its contents deleted: {folderPath}");
                    }

                    Console.WriteLine($"All files and folders inside the specified folder have been removed.");
                }
                else
                {
                    Directory.CreateDirectory(MAIN_FOLDER_PATH + "temp");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }

        }

        /// <summary>
        /// Fixed file names; log and delete_log build the same dca.log name inline.
        /// </summary>
        internal static string getLogFileName()
        {
            return "dca.log";
        }
        internal static string getRTCLogFileName()
        {
            return "rtc_pat.log";
        }

    }
}
