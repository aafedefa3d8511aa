/*
 * Keeps a shared in-memory table of discovered devices, keyed by MAC address and guarded by
 * deviceLock. Lookups return clones, and writes either replace an entry or append one. Device-type
 * metadata and the offline flag are read from the license.lic INI file. registerService loads or
 * builds the local identity record through a chain of file fallbacks. Hosts are probed by ping and
 * SNMP GET, and getCommonValues parses the text reply of each query ("OID field value" per line)
 * into a DeviceCommonData.
 */
using RestSharp;
using RestSharp.Serializers;
using SnmpSharpNet;
using Oid = SnmpSharpNet.Oid;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32.TaskScheduler;
using CsvHelper;
using System.Net.Mail;
using System.Security.Authentication;
using System.Diagnostics;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        /// <summary>
        /// Shared device table that every static method here reads and writes. Access goes through
        /// deviceLock, and entries are matched by host_mac.
        /// </summary>
        private static DeviceCommonData[] devices;
        public const string DCA_VERSION = "149";

        /// <summary>
        /// Returns a clone of the first entry whose host_mac equals mac exactly (case-sensitive),
        /// so callers can modify the result without touching the shared table. It returns null for
        /// a null or empty mac, or when nothing matches. If the table itself is null, the loop's
        /// exception is swallowed and null is returned.
        /// </summary>
        public static DeviceCommonData searchDeviceCommonData(string mac)
        {
            if (mac == null)
            {
                return null;
            }
            if (mac == "")
            {
                return null;
            }
            // Lock is taken only after the argument checks, so the early returns above never need
            // to release it.
            deviceLock.WaitOne();
            DeviceCommonData retdevice = null;
            try
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    if (devices[i].host_mac.Equals(mac))
                    {
                        // The loop stops at the first match, so later entries with the same MAC
                        // are never returned.
                        retdevice = devices[i].clone();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Released exactly once on both the normal and the exception path, because the empty
            // catch falls through to this line.
            deviceLock.Release();
            return retdevice;
        }

        /// <summary>
        /// Same as searchDeviceCommonData, but the entry must match both mac and ip. ip is not
        /// checked for null; a null ip simply matches nothing.
        /// </summary>
        public static DeviceCommonData searchDeviceCommonData2(string mac, string ip)
        {
            if (mac == null)
            {
                return null;
            }
            if (mac == "")
            {
                return null;
            }
            deviceLock.WaitOne();
            DeviceCommonData retdevice = null;
            try
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    if (devices[i].host_mac.Equals(mac) && devices[i].host_ip.Equals(ip))
                    {
                        retdevice = devices[i].clone();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            deviceLock.Release();
            return retdevice;
        }

        /// <summary>
        /// Inserts or replaces a device in the shared table, keyed by host_mac. A null device, or a
        /// null or empty MAC, is ignored, so the table never holds entries without a MAC. Unlike
        /// the search methods, the stored object is the caller's own reference, not a clone.
        /// </summary>
        public static void setDeviceCommonData(DeviceCommonData device)
        {
            if (device == null)
            {
                return;
            }
            if (device.host_mac == null)
            {
                return;
            }
            if (device.host_mac == "")
            {
                return;
            }
            // Every path below releases the lock once: the early return after a replace releases
            // it inside the loop, and every other path reaches the release at the end.
            deviceLock.WaitOne();
            try
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    if (devices[i].host_mac.Equals(device.host_mac))
                    {
                        // Replaces only the first entry with this MAC. The array keeps its length
                        // and its order.
                        devices[i] = device;
                        deviceLock.Release();
                        return;
                    }
                }
                // No match was found, so the table is rebuilt one element longer with the new
                // device last. For example, 3 entries become 4, and the new device sits at index
                // 3.
                List<DeviceCommonData> myList = new List<DeviceCommonData>();
                for (int i = 0; i < devices.Length; i++)
                {
                    myList.Add(devices[i]);
                }
                myList.Add(device);
                devices = myList.ToArray();
            }
            catch (Exception)
            {
            }
            deviceLock.Release();
            return;
        }



        /// <summary>
        /// Values of zero or less are ignored, so MAX_THREADS keeps its previous setting. For
        /// example, setMaxThreads(0) changes nothing and setMaxThreads(8) sets it to 8.
        /// </summary>
        public static void setMaxThreads(int maxthreads)
        {
            if (maxthreads > 0)
            {
                MAX_THREADS = maxthreads;
            }
        }



        private static List<string> getValuesFromRet(string ret)
        {
            List<string> resultSrc = new List<string>() { };
            if (ret == null)
            {
                return resultSrc;
            }
            // Splits on all three line-ending styles so that replies using CRLF, CR or LF give the
            // same lines.
            string[] lines = ret.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            for(int i = 0; i < lines.Length; i++) {
                try
                {
                    // The limit of 3 keeps any spaces inside the value, because everything after
                    // the second space stays in parts[2].
                    string[] parts = lines[i].Split(new[] { ' ' }, 3);
                    if (parts.Length == 3)
                    {
                        resultSrc.Add(parts[2]);
                    }
                }
                catch (Exception)
                {
                }
            }
            return resultSrc;
        }

        /// <summary>
        /// Serializes the whole array with BinaryFormatter. With append false the file is truncated
        /// first. With append true a second serialized array is added after the existing bytes.
        /// </summary>
        private static void WriteToBinaryFile(string filePath, DeviceCommonData[] objectToWrite, bool append = false)
        {
            using (Stream stream = File.Open(filePath, append ? FileMode.Append : FileMode.Create))
            {
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(stream, objectToWrite);
            }
        }

        /// <summary>
        /// Builds a folder path under MAIN_FOLDER_PATH named by the current local time to the
        /// second. The folder is not created here, and two calls within the same second return the
        /// same path.
        /// </summary>
        public static string newLocalStoreDirectory()
        {
            return MAIN_FOLDER_PATH+"localstore/"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
        }
        /// <summary>
        /// Returns null when the file does not exist. Otherwise it deserializes one object from the
        /// start of the file and casts it to a device array; a file holding anything else throws an
        /// InvalidCastException to the caller.
        /// </summary>
        private static DeviceCommonData[] ReadFromBinaryFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            using (Stream stream = File.Open(filePath, FileMode.Open))
            {
                var binaryFormatter = new BinaryFormatter();
                return (DeviceCommonData[])binaryFormatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Reads the device array from temp.dat in the main folder.
        /// </summary>
        public static DeviceCommonData[] ReadFromBinaryFile()
        {
            return ReadFromBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp.dat");
        }

        /// <summary>
        /// Produces the local identity record. It first finds a serial: from bdata.dat, then from
        /// the log, then by generating one. It then loads a stored PrinterRecord from up to three
        /// config locations and either validates it or creates and saves a new one. It returns null
        /// when a stored record fails validation or when an unexpected exception occurs. The
        /// product name, local MAC and local IP gathered first are only logged.
        /// </summary>
        public static PrinterRecord registerService()
        {
            Random random = new Random();
            int sn_length = 8;
            SystemHelper.log("registerService", "start");
            try
            {
                SystemHelper.log("registerService lookup path", MAIN_FOLDER_PATH);
                var ProductName = "";
                var local_mac = "";
                var local_ip = "";
                var sn = "";
                var motherboard = "";
                try
                {
                    ProductName = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "").ToString();
                    SystemHelper.log("get version", ProductName);
                }
                catch (Exception ex)
                {
                    SystemHelper.log("get version", ex.ToString());
                }
                try
                {
                    local_mac = SystemHelper.GetCurrentMAC();
                    SystemHelper.log("get local mac", local_mac);
                }
                catch (Exception ex)
                {
                    SystemHelper.log("get local mac", ex.ToString());
                }
                try
                {
                    local_ip = SystemHelper.GetLocalIPAddress();
                    SystemHelper.log("get local ip", local_ip);
                }
                catch (Exception ex)
                {
                    SystemHelper.log("get local ip", ex.ToString());
                }

                // First source for the serial is key data1 in section DCA of bdata.dat. Any read
                // error resets sn to empty so that the next fallback runs.
                try
                {
                    if (System.IO.File.Exists(MAIN_FOLDER_PATH+"bdata.dat"))
                    {
                        IniFile MyIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "bdata.dat");
                        sn = MyIni.Read("data1", "DCA");
                    }
                }
                catch (Exception ex)
                {
                    SystemHelper.log("finding sn read bdata", ex.ToString());
                    sn = "";
                }
                // Second source is the log file. It finds the first line containing the "Config
                // already created id:" phrase, which this method itself logs when it accepts an
                // existing config further down.
                if (sn.Equals("")) {
                    SystemHelper.log("bdata file not found","");
                    SystemHelper.log("looking for serial number in log file", "");
                    StreamReader reader = null;
                    try
                    {
                        int linenr = 0;
                        // The pattern is a plain substring with no regex metacharacters, so
                        // IsMatch behaves like Contains here.
                        Regex regex = new Regex("readConfig  Config already created id:", RegexOptions.Multiline);
                        string text;
                        reader = new System.IO.StreamReader(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "dca.log");
                        while ((text = reader.ReadLine()) != null)
                        {
                            if (regex.IsMatch(text))
                            {
                                    // Takes the trimmed text after the last colon. For example,
                                    // "... id: W1HABC" gives "W1HABC".
                                    sn = text.Substring(text.LastIndexOf(':') + 1, text.Length - text.LastIndexOf(':') - 1).Trim();
                                    SystemHelper.log("sn found in log", sn);
                                    break;
                            }
                            if (linenr >= 5000)
                            {
                                break;
                            }
                            linenr = linenr + 1;
                        }
                        reader.Close();
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("finding sn read log", ex.ToString());
                        sn = "";
                        try
                        {
                            reader.Close();
                        }
                        catch (Exception ex2)
                        {

                        }
                    }
                }
                // Third source: a fresh serial made of 8 random characters from A–Z and 0–9 plus a
                // yyMMdd date. That is 14 characters, which becomes 17 after the W1H prefix.
                if (sn.Equals(""))
                {
                    sn = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", sn_length).Select(s => s[random.Next(s.Length)]).ToArray()) + DateTime.Now.ToString("yyMMdd");
                    SystemHelper.log("generate new serial", sn);
                    if (sn == "")
                    {
                        SystemHelper.log("Disk is missing", "");
                        return null;
                    }
                    sn = "W1H" + sn;
                }
                SystemHelper.log("HD SERIAL", sn);
                motherboard = "NA";
                try
                {
                    // Config sources are tried in order: config_filename, then config_filename2,
                    // both under MAIN_FOLDER_PATH, and then config_filepath3, which is used as
                    // given. Each later source is tried only while result is still null.
                    PrinterRecord result = null;
                    try
                    {
                        Console.WriteLine("read config file " + SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                        SystemHelper.log("read config file", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                        result = PrinterRecord.ReadFromBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("getconfig_err " + SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                        Console.WriteLine("getconfig_err " + e.ToString());
                        SystemHelper.log("getconfig_err", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                        SystemHelper.log("getconfig_err", e.ToString());
                        result = null;
                    }
                    if (result != null)
                    {
                        // A loaded record whose data1 is empty, or whose data1 cannot be read, is
                        // treated as missing so that the fallbacks still run.
                        try
                        {
                            if (result.data1.ToString().Equals(""))
                            {
                                SystemHelper.log("getconfig_empty", "data1 is empty");
                                result = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            SystemHelper.log("getconfig_empty_err", ex.ToString());
                            result = null;
                        }
                    }
                    if (result == null)
                    {
                        if (config_filename2 != "" && config_filename2 != null)
                        {
                            try
                            {
                                Console.WriteLine("read config file " + SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename2);
                                SystemHelper.log("read config file2", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename2);
                                SystemHelper.log("", "read config_filepath2");
                                result = PrinterRecord.ReadFromBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename2);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("getconfig2_err " + SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename2);
                                Console.WriteLine("getconfig2_err " + e.ToString());
                                SystemHelper.log("getconfig2_err", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename2);
                                SystemHelper.log("getconfig2_err", e.ToString());
                                result = null;
                            }
                        }
                    }
                    if (result == null)
                    {
                        // Unlike the first two names, this path is not prefixed with
                        // MAIN_FOLDER_PATH.
                        if (config_filepath3 != "" && config_filepath3 != null)
                        {
                            try
                            {
                                Console.WriteLine("read config file " + config_filepath3);
                                SystemHelper.log("read config file3", config_filepath3);
                                SystemHelper.log("", "read config_filepath3");
                                result = PrinterRecord.ReadFromBinaryFile(config_filepath3); 
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("getconfig3_err " + config_filepath3);
                                Console.WriteLine("getconfig3_err " + e.ToString());
                                SystemHelper.log("getconfig3_err", config_filepath3);
                                SystemHelper.log("getconfig3_err", e.ToString());
                                result = null;
                            }
                        }
                    }

                    // lice is filled only when a new record must be built. It comes from key "key"
                    // in section PATDCA of license.lic.
                    string lice = "";
                    if (result == null)
                    {
                        string keyy = "";
                        try
                        {
                            if (System.IO.File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
                            {
                                IniFile MyIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                                lice = MyIni.Read("key", "PATDCA");
                            }
                            else
                            {
                                SystemHelper.log("license file not found", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                            }
                        }
                        catch (Exception ex)
                        {
                            SystemHelper.log("reading license error", ex.ToString());
                        }
                        // With no license key available, an 8-character random key takes its
                        // place.
                        if (lice == "")
                        {
                            SystemHelper.log("readConfig", "Created new temp lic");
                            lice = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", sn_length).Select(s => s[random.Next(s.Length)]).ToArray());

                        }
                        keyy = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", sn_length).Select(s => s[random.Next(s.Length)]).ToArray());
                        result = new PrinterRecord();

                        if (motherboard.Equals(""))
                        {
                            motherboard = "WIN" + new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", sn_length).Select(s => s[random.Next(s.Length)]).ToArray()) + DateTime.Now.ToString("yyMMdd");
                            SystemHelper.log("new motherbaoard_sn", motherboard);
                        }

                        SystemHelper.log("gen key", keyy);
                        // Only the last four characters of the license key are logged. Keys of
                        // four characters or fewer are logged fully masked.
                        SystemHelper.log("license id", lice.Length > 4 ? "****" + lice.Substring(lice.Length - 4) : "****");

                        // The fields chain together. With sn "W1HX", motherboard "NA" and key
                        // "K1": data1 = "W1HX", data2 = "W1HX-NA", data3 = "W1HX-NA-0001-K1", and
                        // data4 = "W1HX".
                        result.data1 = sn;
                        result.data2 = result.data1 + "-" + motherboard;
                        result.data3 = result.data2 + "-0001-" + lice;
                        result.data4 = result.data1;

                        // Saves the new record to the primary config file, overwriting it, so the
                        // next call loads it instead of building another.
                        PrinterRecord.WriteToBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename, result, false);
                        SystemHelper.log("readConfig", "Created new serial number");
                    }
                    else
                    {
                        // A stored record counts as valid when data1 equals data4, which is how
                        // new records are written above.
                        if (result.data1 == result.data4)
                        {
                            SystemHelper.log("readConfig", "Config already created id: " + result.data1);
                            try
                            {
                                // Copies the four values into bdata.dat in section DCA. Note that
                                // this file is written under the application base directory, while
                                // the serial lookup above reads bdata.dat under MAIN_FOLDER_PATH.
                                IniFile MyIni2 = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "bdata.dat");
                                MyIni2.Write("data1", result.data1, "DCA");
                                MyIni2.Write("data2", result.data2, "DCA");
                                MyIni2.Write("data3", result.data3, "DCA");
                                MyIni2.Write("data4", result.data4, "DCA");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                            }
                        }
                        else
                        {
                            // A record whose data1 and data4 differ is rejected: the primary
                            // config file is deleted and null is returned. The next call will then
                            // either fall back to the other config files or build a new record.
                            SystemHelper.log("readConfig", "Wrong config file");
                            try
                            {
                                System.IO.File.Delete(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
                            }
                            catch (Exception ex)
                            {

                            }
                            return null;
                        }
                    }
                    SystemHelper.log("registerService", "end");
                    return result;
                }
                catch (Exception ex)
                {
                    SystemHelper.log("error 2registerService", ex.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log("error 1 registerService", ex.ToString());
            }
            return null;
        }



        /// <summary>
        /// Offline mode is on only when license.lic has section OfflinePPSConfig holding both
        /// PPData_tags and PPData_values. A missing section or either missing key returns false.
        /// </summary>
        public bool isOfflineMode()
        {
            IniFile MyIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
            if (!MyIni.SectionExists("OfflinePPSConfig"))
            {
                return false;
            }
            if (!MyIni.KeyExists("PPData_tags", "OfflinePPSConfig"))
            {
                return false;
            }
            if (!MyIni.KeyExists("PPData_values", "OfflinePPSConfig"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null or blank ids count as existing. Text that is not an integer counts as missing.
        /// Otherwise the key device_type_id_N in section DeviceTypes must exist and be non-empty.
        /// For example, " 7 " parses to 7 (TryParse allows surrounding whitespace) and looks up
        /// device_type_id_7.
        /// </summary>
        public static bool checkifdevicetypeexist(string device_type_id)
        {
            if (device_type_id == null) {
                return true;
            }
            if (device_type_id.Trim().Equals(""))
            {
                return true;
            }
            int now_type_id;
            if (!int.TryParse(device_type_id, out now_type_id)) {
                return false;
            }
            IniFile MyIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
            if (MyIni.KeyExists("device_type_id_" + now_type_id.ToString(), "DeviceTypes") && !MyIni.Read("device_type_id_" + now_type_id.ToString(), "DeviceTypes").Equals(""))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the parallel lists N_tags and N_values from section DeviceTypes, both split on
        /// ";D;". It returns the value paired with the first tag equal to "pptypename", ignoring
        /// case. For example, tags "PPTypeName;D;X" with values "Laser;D;Y" give "Laser".
        /// </summary>
        public static string getDeviceTypeName(int device_type_id)
        {

            IniFile MyIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
            if (MyIni.KeyExists(device_type_id.ToString() + "_tags", "DeviceTypes") && MyIni.KeyExists(device_type_id.ToString() + "_values", "DeviceTypes"))
            {
                List<string> mytags = new List<string>((MyIni.Read(device_type_id.ToString() + "_tags", "DeviceTypes")).Split(new[] { ";D;" }, StringSplitOptions.None));
                List<string> mydata = new List<string>((MyIni.Read(device_type_id.ToString() + "_values", "DeviceTypes")).Split(new[] { ";D;" }, StringSplitOptions.None));
                // Pairs are compared only up to the shorter list, so a tag without a matching
                // value is never read.
                for (int i = 0; i < mytags.Count() && i < mydata.Count(); i++)
                {
                    if (mytags[i].ToLower().Equals("pptypename"))
                    {
                        // An empty value gives "Noname_id_N", and the literal "Empty" gives an
                        // empty string.
                        if (mydata[i].Equals(""))
                        {
                            return "Noname_id_" + device_type_id.ToString();
                        }
                        else
                        {
                            if (mydata[i].Equals("Empty"))
                            {
                                return "";
                            }
                            return mydata[i];
                        }
                    }
                }
            }

            // Reached when either list key is missing or no tag matches.
            return "Undefined_name_id_" + device_type_id.ToString();
        }

        /// <summary>
        /// Returns every id N from 0 to 999 for which the key device_type_id_N exists in section
        /// DeviceTypes, in ascending order. Ids of 1000 or more are not found, and a key that
        /// exists with an empty value is still included.
        /// </summary>
        public static List<int> getDeviceTypeIDs()
        {
            List<int> devicetype_ids = new List<int>();

            IniFile MyIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
            for (int i = 0; i < 1000; i++)
            {
                if (MyIni.KeyExists("device_type_id_" + i.ToString(), "DeviceTypes"))
                {
                    devicetype_ids.Add(i);
                }
            }

            return devicetype_ids;
        }

        /// <summary>
        /// Looks up the device through searchDeviceCommonData, so it works on a clone. It returns
        /// "" when the device is not found or the field is not one of the four listed names.
        /// </summary>
        public static string getDeviceCommonDataValue(string mac, string fieldname)
        {
            DeviceCommonData device_data = DeviceWalker.searchDeviceCommonData(mac);
            if (device_data == null)
            {
                return "";
            }
            switch (fieldname)
            {
                case "PPSerialNumber":
                    return (device_data.getValue("PPSerialNumber"));
                case "PPLocation":
                    return (device_data.getValue("PPLocation"));
                case "PPName":
                    return (device_data.getValue("PPName"));
                case "PPDevice":
                    return (device_data.getValue("PPDevice"));
            }
            return "";
        }

        /// <summary>
        /// Returns device_display_name from section WEBServer of license.lic. "Mac" is returned
        /// only when reading throws.
        /// </summary>
        public static string getDeviceDisplayNameTag()
        {
            try
            {
                IniFile MyIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                return MyIni.Read("device_display_name", "WEBServer");
            }
            catch (Exception ex)
            {
                return "Mac";
            }
        }

        /// <summary>
        /// Runs the ping on a separate thread and waits for it at most timeout milliseconds. If the
        /// ping has not finished by then, null is returned and the thread is left running. For
        /// example, with a timeout of 9000 and a ping that takes 12 s, the caller gets null after
        /// about 9 s.
        /// </summary>
        private static PingReply ForcePingTimeoutWithThreads(string hostname,int timeout)
        {
            PingReply reply = null;
            /* Make the operation async */
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                reply = normalPing(hostname, timeout);
            });
            t.Start();

            /* Wait the operation to finish sync. */
            t.Join(timeout);

            // reply is the variable captured by the lambda. It stays null unless the thread
            // finished within the wait.
            return reply;
        }

        /// <summary>
        /// Sends one ICMP echo. Any exception, such as an unresolvable host name, becomes null, and
        /// callers treat null as unreachable.
        /// </summary>
        private static PingReply normalPing(string hostname,int timeout)
        {
            try
            {
                using Ping pingSender = new Ping();

                PingReply reply = pingSender.Send(hostname, timeout);
                return reply;
            }
            catch
            {
                return null;
            }
        }



        /// <summary>
        /// Decides whether host answers SNMP for any of is_printer_oids. Version "3" needs a ping
        /// and then a v3 check. Version "2" is rejected with a log line. Any other string, "1"
        /// included, needs a ping and then a v1 check.
        /// </summary>
        private static bool checkip(string host, int port, string snmp_version, SecureAgentParameters sa_param, string community_name, List<string> is_printer_oids)
        {
            if (snmp_version.Equals("3"))
            {
                if (checkping(host))
                {
                    checkip_v3_no_checkping(host, port, snmp_version, sa_param, community_name, is_printer_oids);
                    // The result comes from checkip_v3, which accepts only a successful,
                    // non-report response.
                    return checkip_v3(host, port, snmp_version, sa_param, community_name, is_printer_oids);
                }
                else {
                    return false;
                }
            }
            else if (snmp_version.Equals("2"))
            {
                SystemHelper.log("snmpv2support", "SNMP v2 is not supported! "+host);
                return false;
            }
            else
            {
                // The ping gate applies here as well, so a host that blocks ICMP is skipped unless
                // not_use_ping is set.
                if (checkping(host))
                {
                    return checkip_v1(host, port, snmp_version, sa_param, community_name, is_printer_oids);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// With not_use_ping set, every host passes without network traffic. Otherwise the host
        /// passes only if the ping thread finishes within 9000 ms with status Success.
        /// </summary>
        private static bool checkping(string host)
        {
            try
            {
                if (!not_use_ping)
                {
                    PingReply reply = ForcePingTimeoutWithThreads(host, 9000);
                    if (reply == null)
                    {
                        return false;
                    }
                    if (reply.Status != IPStatus.Success)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // If the ping check throws while pinging is enabled, the host is treated as
                // reachable. With pinging disabled, the same exception path gives false.
                if (!not_use_ping)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// SNMPv3 GET probe with no ping. It sends one OID per request, in list order, and returns
        /// true on the first response whose scoped PDU is not empty, even an error or report PDU.
        /// The target is closed on every return path.
        /// </summary>
        private static bool checkip_v3_no_checkping(string host, int port, string snmp_version, SecureAgentParameters sa_param, string community_name, List<string> is_printer_oids)
        {
            UdpTarget target = null;
            try
            {
                // Timeout of 5000 ms with 2 retries per request, which is independent of the
                // timeout used by getCommonValues.
                target = new UdpTarget((IPAddress)new IpAddress(host), port, 5000, 2);
                for (int e2 = 0; e2 < is_printer_oids.Count; e2++)
                {
                    Pdu pdu = new Pdu(PduType.Get);
                    // A non-zero request id is bumped by one before the request is sent.
                    if (pdu.RequestId != 0)
                    {
                        pdu.RequestId += 1;
                    }
                    pdu.VbList.Clear();
                    pdu.VbList.Add(is_printer_oids[e2]);
                    SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, sa_param);
                    // The null check comes first, so a missing response never reaches ScopedPdu.
                    if (result != null && result.ScopedPdu.Count() != 0)
                    {
                        target.Close();
                        return true;
                    }
                }
                target.Close();
                return false;
            }
            catch (Exception e)
            {
                if (target != null)
                {
                    target.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Like checkip_v3_no_checkping, but it pings first unless not_use_ping is set, and it
        /// judges the first non-empty response instead of just accepting it. That response decides
        /// the result, and the remaining OIDs are not tried.
        /// </summary>
        private static bool checkip_v3(string host, int port, string snmp_version, SecureAgentParameters sa_param, string community_name, List<string> is_printer_oids)
        {
            UdpTarget target = null;
            try
            {
                if (!not_use_ping)
                {
                    PingReply reply = ForcePingTimeoutWithThreads(host, 9000);
                    if (reply == null)
                    {
                        return false;
                    }
                    if (reply.Status != IPStatus.Success)
                    {
                        return false;
                    }

                }

                // Created only after the ping gate, so an unreachable host never opens a UDP
                // socket here.
                target = new UdpTarget((IPAddress)new IpAddress(host), port, 5000, 2);
                for (int e2 = 0; e2 < is_printer_oids.Count; e2++)
                {
                    Pdu pdu = new Pdu(PduType.Get);
                    if (pdu.RequestId != 0)
                    {
                        pdu.RequestId += 1;
                    }
                    pdu.VbList.Clear();
                    pdu.VbList.Add(is_printer_oids[e2]);
                    SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, sa_param);
                    if (result != null && result.ScopedPdu.Count() != 0)
                    {
                        string verdict = "";
                        // A Report PDU means the agent rejected the v3 security parameters. It is
                        // logged for each bound variable and the result is false.
                        if (result.ScopedPdu.Type == PduType.Report)
                        {
                            foreach (Vb data in result.ScopedPdu.VbList)
                            {
                                SystemHelper.log("checkip_v3", "Authenitication problem for SNMP v3 on host: " + host + " "+result.MsgFlags);
                                verdict = "r";
                            }
                        }
                        else if (result.ScopedPdu.ErrorStatus == 0)
                        {
                            // A verdict of "v" requires ErrorStatus 0 and at least one bound
                            // variable. Any other response leaves the verdict empty and returns
                            // false.
                            foreach (Vb data in result.ScopedPdu.VbList)
                            {
                                    verdict = "v";
                            }
                        }
                        target.Close();
                        if (verdict.Equals("v"))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                target.Close();
                return false;
            }
            catch (Exception e)
            {
                if (target != null)
                {
                    target.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Maps null, "NA" and "NF" to an empty string and returns any other value unchanged.
        /// </summary>
        public static string clearifna(string v)
        {
            if (v == null)
            {
                return "";
            }
            if (v.Equals("NA"))
            {
                return "";
            }
            if (v.Equals("NF"))
            {
                return "";
            }
            return v;
        }

        /// <summary>
        /// SNMPv1 probe. It pings first unless not_use_ping is set, then issues one GET per OID and
        /// returns true on the first non-empty result. Any exception gives false.
        /// </summary>
        private static bool checkip_v1(string host, int port, string snmp_version, SecureAgentParameters sa_param, string community_name, List<string> is_printer_oids)
        {
            try
            {
                if (!not_use_ping)
                {
                    PingReply reply = ForcePingTimeoutWithThreads(host, 9000);
                    if (reply == null)
                    {
                        return false;
                    }
                    if (reply.Status != IPStatus.Success)
                    {
                        return false;
                    }

                }

                // Uses the community string with a 5000 ms timeout and 2 retries. A SimpleSnmp
                // that reports itself not Valid ends the probe at once.
                SimpleSnmp snmp1 = new SimpleSnmp(host, port, community_name, 5000, 2);

                if (!snmp1.Valid) return false;

                for (int e2 = 0; e2 < is_printer_oids.Count; e2++)
                {

                    string[] oids = { is_printer_oids[e2] };

                    Dictionary<Oid, AsnType> raw_result = snmp1.Get(SnmpVersion.Ver1, oids);
                    if (raw_result != null && raw_result.Count != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Queries a fixed list of OIDs one GET at a time and fills a DeviceCommonData from the
        /// text replies. Each reply line is split into OID, middle field and value, and the value
        /// is routed by its OID. It returns null if abort is set between queries. Failed queries
        /// leave their fields at default values, and the device is returned with at least host_ip
        /// set.
        /// </summary>
        public static DeviceCommonData getCommonValues(string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout, int retry)
        {
            DeviceCommonData device = new DeviceCommonData();
            device.host_ip = host;

            // Timeouts below 30 are raised to 30. For example, 10 becomes 30 and 45 stays 45.
            if (timeout < 30)
            {
                timeout = 30;
            }
            try
            {
                // Index of the interface entry whose physical address is being tried for the MAC.
                // It advances when a reply at that index is unusable, so a later interface can
                // supply the MAC.
                int mac_try = 1;
                List<string> ifphysaddress_oids = new List<string>();

                // The description OID appears both first and last in the list, so the later reply
                // overwrites host_description from the first.
                ifphysaddress_oids.Add("1.3.6.1.2.1.1.1.0");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.1.1");//snmpget old style

                ifphysaddress_oids.Add("1.3.6.1.2.1.1.5.0");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.1.6.0");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.2.2.1.6.1");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.2.2.1.6.2");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.2.2.1.6.3");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.2.2.1.6.4");//snmpget
                ifphysaddress_oids.Add("1.3.6.1.2.1.25.3.2.1.5.1");//snmpget STATE
                ifphysaddress_oids.Add("1.3.6.1.2.1.25.3.5.1.2.1");//snmpget ERROR STATE
                ifphysaddress_oids.Add("1.3.6.1.2.1.43.10.2.1.4.1.1");//snmpget 1 - TOTAL
                ifphysaddress_oids.Add("1.3.6.1.2.1.43.11.1.1.9.1.1");//snmpget 1 - TONER1
                ifphysaddress_oids.Add("1.3.6.1.2.1.43.11.1.1.9.1.2");//snmpget 1 - TONER2
                ifphysaddress_oids.Add("1.3.6.1.2.1.43.11.1.1.9.1.3");//snmpget 1 - TONER3
                ifphysaddress_oids.Add("1.3.6.1.2.1.43.11.1.1.9.1.4");//snmpget 1 - TONER4
                ifphysaddress_oids.Add("1.3.6.1.2.1.25.3.2.1.3.1");//snmpget DEVICE NAME
                ifphysaddress_oids.Add("1.3.6.1.2.1.1.1.0");//snmpget

                for (int i = 0; i < ifphysaddress_oids.Count; i++)
                {
                    // Checked before every query, so setting abort stops the walk after the
                    // current OID, with a null result rather than a partial device.
                    if (abort)
                    {
                        return null;
                    }
                    try
                    {
                        Pdu pdu = new Pdu(PduType.Get);
                        pdu.VbList.Add(ifphysaddress_oids[i]);
                        // getValues returns the reply as text. Any exception while querying or
                        // parsing one OID is swallowed, so that OID contributes nothing and the
                        // loop moves on.
                        string[] words = getValues(host, snmp_version, sa_param, community_name, port, timeout, retry, pdu).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                        for (int j = 0; j < words.Length; j++)
                        {
                            string[] parts = words[j].Split(new[] { ' ' }, 3);
                            if (parts.Length >= 2)
                            {
                                // The MAC is taken only from the interface index currently being
                                // tried, and only while host_mac is still the empty string, so the
                                // first usable interface wins.
                                if (parts[0].Equals("1.3.6.1.2.1.2.2.1.6." + mac_try.ToString()) && device.host_mac == "")
                                {                          
                                    // Short values, or every value when force_mac_hex is set, are
                                    // fetched again through getHexValues.
                                    if (parts[2].Trim().Length < 12 || force_mac_hex)
                                    {
                                        parts[2] = getHexValues(host, snmp_version, sa_param, community_name, port, timeout, retry, pdu);
                                    }
                                    // After removing spaces, colons and semicolons, a valid MAC
                                    // must be exactly 12 characters and not all zeros. For
                                    // example, "00 1A 2B 3C 4D 5E" becomes "001A2B3C4D5E" and is
                                    // accepted, while "ERROR" (5 characters) or "000000000000"
                                    // moves mac_try on to the next interface.
                                    if (parts[2].Trim().Replace(" ", "").Replace(":", "").Replace(";", "") == "000000000000" || parts[2].Trim().Replace(" ", "").Replace(":", "").Replace(";", "") == "" || parts[2].Trim().Replace(" ", "").Replace(":", "").Replace(";", "").Length != 12)
                                    {
                                        mac_try++;
                                    }
                                    else { 
                                        // Stored in lower case, for example "001a2b3c4d5e".
                                        // Lookups through searchDeviceCommonData compare exactly,
                                        // so callers need this same form.
                                        device.host_mac = RemoveUnwantedCharacters(parts[2].Trim().Replace(" ", "").Replace(":", "").Replace(";", "").ToLower());
                                    }
                                }
                                if (parts[0] == "1.3.6.1.2.1.1.5.0")
                                {
                                    // Semicolons in the host name, description, state and error
                                    // state are replaced with commas before storing.
                                    device.host_hostname = RemoveUnwantedCharacters((parts[2]).Replace(";","," ));
                                }
                                if (parts[0] == "1.3.6.1.2.1.1.1.0" || parts[0] == "1.3.6.1.2.1.1.1")
                                {
                                    device.host_description = RemoveUnwantedCharacters((parts[2].Replace(";", ",")));
                                }
                                if (parts[0] == "1.3.6.1.2.1.25.3.2.1.5.1")
                                {
                                    // State and error-state values also lose every "(" and
                                    // backslash and are trimmed.
                                    device.host_state = RemoveUnwantedCharacters((parts[2].Replace("(", "").Replace("\\", "").Trim().Replace(";", ",")));
                                }
                                if (parts[0] == "1.3.6.1.2.1.25.3.5.1.2.1")
                                {
                                    device.host_error_state = RemoveUnwantedCharacters((parts[2].Replace("(", "").Replace("\\", "").Trim().Replace(";", ",")));
                                }
                                if (parts[0] == "1.3.6.1.2.1.1.6.0")
                                {
                                    device.host_location = RemoveUnwantedCharacters(parts[2]);
                                }
                                if (parts[0] == "1.3.6.1.2.1.43.11.1.1.9.1.1")
                                {
                                    device.host_toner1 = RemoveUnwantedCharacters(parts[2]);
                                }
                                if (parts[0] == "1.3.6.1.2.1.43.11.1.1.9.1.2")
                                {
                                    device.host_toner2 = RemoveUnwantedCharacters(parts[2]);
                                }
                                if (parts[0] == "1.3.6.1.2.1.43.11.1.1.9.1.3")
                                {
                                    device.host_toner3 = RemoveUnwantedCharacters(parts[2]);
                                }
                                if (parts[0] == "1.3.6.1.2.1.43.11.1.1.9.1.4")
                                {
                                    device.host_toner4 = RemoveUnwantedCharacters(parts[2]);
                                }
                                if (parts[0] == "1.3.6.1.2.1.43.10.2.1.4.1.1")
                                {
                                    try
                                    {
                                        // A page count that does not parse as an int, such as a
                                        // value with trailing text, is stored as 0.
                                        device.host_total = System.Int32.Parse(parts[2]);
                                    }
                                    catch (Exception e)
                                    {
                                        device.host_total = 0;
                                    }
                                }
                                if (parts[0] == "1.3.6.1.2.1.25.3.2.1.3.1")
                                {
                                    device.device_name = RemoveUnwantedCharacters(parts[2]);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                SystemHelper.log("getCommonValues", host + " " + e.ToString());
            }
            return device;
        }


        /// <summary>
        /// Chooses the SNMP reader by version string: "3" uses the v3 security parameters, "2" uses
        /// the v2 reader with the community string, and anything else uses v1.
        /// </summary>
        public static string getValues(string host, string snmp_version, SecureAgentParameters param, string community_name, int port, int timeout, int retry, Pdu pdu)
        {
            if (snmp_version.Equals("3"))
            {
                return getValues_snmp_v3(host, param, port, timeout, retry, pdu);
            }
            else if (snmp_version.Equals("2"))
            {
                return getValues_snmp_v2(host, community_name, port, timeout, retry, pdu);
            }
            else
            {
                return getValues_snmp_v1(host, community_name, port, timeout, retry, pdu);
            }

        }

        /// <summary>
        /// Same version choice as getValues for the hex form of a value, except that version "2"
        /// has no reader here.
        /// </summary>
        public static string getHexValues(string host, string snmp_version, SecureAgentParameters param, string community_name, int port, int timeout, int retry, Pdu pdu)
        {
            if (snmp_version.Equals("3"))
            {
                return getHexValues_snmp_v3(host, param, port, timeout, retry, pdu);
            }
            else if (snmp_version.Equals("2"))
            {
                // The literal "ERROR" is returned for v2. In getCommonValues it fails the
                // 12-character MAC test, so that interface index is skipped.
                return "ERROR";
            }
            else
            {
                return getHexValues_snmp_v1(host, community_name, port, timeout, retry, pdu);
            }

        }
    }
}
