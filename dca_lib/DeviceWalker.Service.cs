/*
 * Holds the agent's shared static settings and how it reaches the cloud service: endpoint URLs,
 * config file names, walk limits, device lists and run flags. The endpoint getters call getURL
 * first, which rereads the PATDCA section of license.lic under MAIN_FOLDER_PATH, and they return
 * null for an empty or placeholder URL so callers can skip that endpoint. getSBinding builds the
 * HTTPS binding, with proxy and credential settings from the same section. OnStart registers,
 * fetches configuration and tests the link on a background thread, then arms a ten-minute timer.
 * OnStop disarms the timer and, if a walk is running, sets abort and waits. DCAData is a plain
 * holder of per-server SNMP settings, tick counts, address lists and data scopes.
 */
using System;
using System.Timers;
using FenviTo;
using System.Text.Json;
using System.ServiceModel;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;   // Semaphore

namespace dca_lib
{
    public partial class DeviceWalker
    {
        //credentials
        static String HTTP_URL = "http://conn.example/CloudService_v9/Application/Service2.svc";
        /// <summary>
        /// HTTPS_URL also gates getSBinding: null, "", "na" or "skip" there makes it return null
        /// instead of a binding.
        /// </summary>
        static String HTTPS_URL = "https://conn.example/CloudService_v9/Application/Service2.svc";

        /// <summary>
        /// The second endpoint pair is filled from the http_url2 and https_url2 keys and served by
        /// getRemoteAddress2 and getSRemoteAddress2.
        /// </summary>
        static String HTTP_URL2 = "http://conn2.example/CloudService_v9/Application/Service2.svc";
        static String HTTPS_URL2 = "https://conn2.example/CloudService_v9/Application/Service2.svc";

        static String config_filepath3 = @"C:\Windows\System32\config.dat";
        /// <summary>
        /// readConfigFile joins this name to MAIN_FOLDER_PATH, or uses it as a bare relative name
        /// when the folder resolves to "".
        /// </summary>
        static String config_filename = "config.dat";
        static String config_filename2 = "config2.dat";
        /// <summary>
        /// Starts empty and is set by setMainFolderPath from the registry or from a caller's
        /// fallback, then copied into SystemHelper.MAIN_FOLDER_PATH; every license.lic path in this
        /// class is built from it.
        /// </summary>
        public static String MAIN_FOLDER_PATH = "";
        /// <summary>
        /// The initial and maximum counts are both 3, so at most three holders can be inside at
        /// once and all three slots are free at start.
        /// </summary>
        static Semaphore deviceLock = new Semaphore(3, 3);
        static int MAX_THREADS = 130; // the tick's default; with 0 the manual walks loop for ever
        public static List<DeviceCommonData> full_walk_devices = new List<DeviceCommonData>();
        public static List<DeviceCommonData> full_walk_devices_ls = new List<DeviceCommonData>();
        public static List<DeviceCommonData> fast_walk_devices = new List<DeviceCommonData>();
        static int tick = 0;
        /// <summary>
        /// OnStop reads running to decide whether to set abort and then wait 20 seconds.
        /// </summary>
        static Boolean abort = false;
        static Boolean running = false;
        public static Boolean OFFLINE_MODE = false;
        static int Global_deep = 35; //max depth of trees of oids
        static int MAX_OID_LINES = 40000;
        public static Boolean enable_nosend_if_no_change = true;
        public static List<String> ignored_mac = new List<String>();
        public static String DEEPEND_COUNT = "DEEPEND_COUNT";
        public static List<String> GLOBAL_oid_scopes = new List<string>();
        public static String dca_message = "";
        public static String dca_id = "";
        public static String action_trigger = "auto"; //auto scheduled manual, if not auto DCA only run what seen in data_scope and return error if dataoid not supported
        public static String[] action_data_scope = new String[0];
        static int printerDiscoveryStatus = 0; // 0 = not started, 1=running, 2=completed 
        static Boolean started_as_console = false;
        static List<DeviceCommonData> offline_new_devices_found = new List<DeviceCommonData>();
        static Boolean copy_offline_new_devices_2_devices = true;
        static Boolean use_default_when_devicetype_not_found = true;
        static Boolean addNFdevicetypedevices2offline_new_dvices_found = true;
        static String custom_data_scope = "";
        /// <summary>
        /// Semicolon-separated tokens in which each OID is followed by a "D" token; some OIDs end
        /// with a dot and others do not.
        /// </summary>
        static String DEFAULT_DATA_SCOPE_OIDS = "1.3.6.1.4.1.1602.1.2.1.4.0;D;1.3.6.1.4.1.1602.1.1.1.1.0;D;1.3.6.1.4.1.1602.1.11.2.1.1.3.;D;1.3.6.1.4.1.1602.1.11.2.1.1.2.;D;1.3.6.1.4.1.1602.1.2.1.4.0;D;1.3.6.1.2.1.1.1;D;1.3.6.1.2.1.2.2.1.6.;D;1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.1.6.0;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.11.1.1.9.1.;D;1.3.6.1.2.1.43.11.1.1.8.1.;D;1.3.6.1.2.1.43.11.1.1.6.1.;D;1.3.6.1.2.1.43.12.1.1.4.1.;D;1.3.6.1.2.1.43.9.2.1.8.1.1";
        static Boolean not_use_ping = false;
        static Boolean force_mac_hex = false;
        /// <summary>
        /// Name of the subkey under HKLM\Software whose "path" value holds the main folder.
        /// </summary>
        static String reg_key = "PAT DCA";
        /// <summary>
        /// Returns null when HTTPS is turned off by HTTPS_URL, so callers must handle null.
        /// </summary>
        private static BasicHttpsBinding getSBinding()
        {
            // Created before the try so that, if proxy setup throws partway, the catch falls
            // through and the binding is still returned with whatever was set before the failure.
            BasicHttpsBinding binding = new BasicHttpsBinding();
            try
            {
                if (HTTPS_URL == null)
                {
                    SystemHelper.log("BasicHttpsBinding", "skipping https");
                    return null;
                }
                if (HTTPS_URL.Equals("") || HTTPS_URL.Equals("na") || HTTPS_URL.Equals("skip"))
                {
                    SystemHelper.log("BasicHttpsBinding", "skipping https " + HTTPS_URL);
                    return null;
                }
                // Caps the size of a received reply at 500000 bytes.
                binding.MaxReceivedMessageSize = 500000;

                // These defaults stay when license.lic, the PATDCA section or a given key is
                // missing; a boolean key turns on only when its value lowercases to exactly
                // "true".
                Boolean bypassProxyOnLocal = false;
                Boolean useDefaultWebProxy = false;
                Boolean transportWithMessageCredential = false;
                String proxyAddress = "";
                string httpClientCredentialType = "";
                string httpProxyCredentialType = "";
                if (File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
                {
                    IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    if (ini.SectionExists("PATDCA"))
                    {
                        if (ini.KeyExists("BypassProxyOnLocal", "PATDCA"))
                        {
                            if (ini.Read("BypassProxyOnLocal", "PATDCA").ToLower().Equals("true"))
                            {
                                bypassProxyOnLocal = true;
                            }
                        }
                        if (ini.KeyExists("UseDefaultWebProxy", "PATDCA"))
                        {
                            if (ini.Read("UseDefaultWebProxy", "PATDCA").ToLower().Equals("true"))
                            {
                                useDefaultWebProxy = true;
                            }
                        }
                        if (ini.KeyExists("ProxyAddress", "PATDCA"))
                        {
                            proxyAddress = ini.Read("ProxyAddress", "PATDCA");
                        }
                        if (ini.KeyExists("TransportWithMessageCredential", "PATDCA"))
                        {
                            if (ini.Read("TransportWithMessageCredential", "PATDCA").ToLower().Equals("true"))
                            {
                                transportWithMessageCredential = true;
                            }
                        }
                        if (ini.KeyExists("HttpClientCredentialType", "PATDCA"))
                        {
                            httpClientCredentialType = ini.Read("HttpClientCredentialType", "PATDCA");
                        }
                        if (ini.KeyExists("HttpProxyCredentialType", "PATDCA"))
                        {
                            httpProxyCredentialType = ini.Read("HttpProxyCredentialType", "PATDCA");
                        }
                    }
                }

                // Proxy settings apply only when ProxyAddress is set. BypassProxyOnLocal is
                // assigned only when true, while UseDefaultWebProxy is copied either way.
                if (!proxyAddress.Equals(""))
                {
                    SystemHelper.log("s proxy settings", bypassProxyOnLocal + " " + useDefaultWebProxy + " " + proxyAddress + " " + transportWithMessageCredential + " " + httpProxyCredentialType + " " + httpClientCredentialType);
                    // new Uri throws on a malformed address; the catch logs it and the binding
                    // keeps only the message size limit.
                    binding.ProxyAddress = new Uri(proxyAddress);
                    if (bypassProxyOnLocal)
                    {
                        binding.BypassProxyOnLocal = bypassProxyOnLocal;
                    }
                    binding.UseDefaultWebProxy = useDefaultWebProxy;
                    // Credential types are read only in TransportWithMessageCredential mode. Names
                    // match case-sensitively, so "basic" matches nothing and leaves the default,
                    // and "" or "NA" skips the choice.
                    if (transportWithMessageCredential)
                    {
                        binding.Security.Mode = BasicHttpsSecurityMode.TransportWithMessageCredential;
                        SystemHelper.log("1", "BasicHttpSecurityMode.TransportWithMessageCredential");
                        if (!httpClientCredentialType.Equals("") && !httpClientCredentialType.Equals("NA"))
                        {
                            if (httpClientCredentialType.Equals("None"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                            }
                            else if (httpClientCredentialType.Equals("Basic"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                            }
                            else if (httpClientCredentialType.Equals("Certificate"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
                            }
                            else if (httpClientCredentialType.Equals("Digest"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Digest;
                            }
                            else if (httpClientCredentialType.Equals("InheritedFromHost"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.InheritedFromHost;
                            }
                            else if (httpClientCredentialType.Equals("Ntlm"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                            }
                            else if (httpClientCredentialType.Equals("Windows"))
                            {
                                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                            }
                        }
                        // These five names cover every member of HttpProxyCredentialType; as for
                        // the client type, any other text leaves the default in place.
                        if (!httpProxyCredentialType.Equals("") && !httpProxyCredentialType.Equals("NA"))
                        {
                            if (httpProxyCredentialType.Equals("None"))
                            {
                                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
                            }
                            else if (httpProxyCredentialType.Equals("Basic"))
                            {
                                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Basic;
                            }
                            else if (httpProxyCredentialType.Equals("Digest"))
                            {
                                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Digest;
                            }
                            else if (httpProxyCredentialType.Equals("Ntlm"))
                            {
                                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Ntlm;
                            }
                            else if (httpProxyCredentialType.Equals("Windows"))
                            {
                                binding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.Windows;
                            }
                        }
                    }
                }
                else if (useDefaultWebProxy)
                {
                    binding.UseDefaultWebProxy = useDefaultWebProxy;
                }

            }
            catch (Exception e) { SystemHelper.log("getSBinding PROXY", e.ToString()); }
            return binding;
            }
        /// <summary>
        /// Returns true when at least one of the four keys gives a nonempty value. A missing or
        /// empty key leaves the current URL as it was. Values are lowercased whole, so a path
        /// "Service2.svc" becomes "service2.svc".
        /// </summary>
        public static Boolean getURL() //should return false/exception if doesnt have a correct online URL if exception/false then set local
        {
            Boolean returnthis = false;
            if (File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
            {
                IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                if (ini.SectionExists("PATDCA"))
                {
                    if (ini.KeyExists("http_url", "PATDCA"))
                    {
                        String tmp = ini.Read("http_url", "PATDCA");
                        // Lowercasing before comparing with "" does not change the result; this is
                        // a plain emptiness check.
                        if (!tmp.ToLower().Equals(""))
                        {
                            HTTP_URL = tmp.ToLower();
                            returnthis = true;
                        }
                    }
                    if (ini.KeyExists("https_url", "PATDCA"))
                    {
                        String tmp = ini.Read("https_url", "PATDCA");
                        if (!tmp.ToLower().Equals(""))
                        {
                            HTTPS_URL = tmp.ToLower();
                            returnthis = true;
                        }
                    }
                    if (ini.KeyExists("http_url2", "PATDCA"))
                    {
                        String tmp = ini.Read("http_url2", "PATDCA");
                        if (!tmp.ToLower().Equals(""))
                        {
                            HTTP_URL2 = tmp.ToLower();
                            returnthis = true;
                        }
                    }
                    if (ini.KeyExists("https_url2", "PATDCA"))
                    {
                        String tmp = ini.Read("https_url2", "PATDCA");
                        if (!tmp.ToLower().Equals(""))
                        {
                            HTTPS_URL2 = tmp.ToLower();
                            returnthis = true;
                        }
                    }
                }
            }
            return returnthis;
        }
        /// <summary>
        /// Calls getURL on every use, so an edit to license.lic takes effect on the next call. Null
        /// means no HTTP endpoint. Because getURL lowercases file values, "EMPTY" read from the
        /// file arrives as "empty"; the case variants matter only for values not set through
        /// getURL.
        /// </summary>
        private static EndpointAddress getRemoteAddress()
        {
            getURL();
            if (HTTP_URL.Equals("") || HTTP_URL.Equals("na") || HTTP_URL.Equals("test") || HTTP_URL.Equals("empty") || HTTP_URL.Equals("Empty") || HTTP_URL.Equals("EMPTY") || HTTP_URL.Equals("skip"))
            {
                return null;
            }
            return new EndpointAddress(HTTP_URL);
        }
        /// <summary>
        /// Same rules as getRemoteAddress, applied to HTTPS_URL.
        /// </summary>
        private static EndpointAddress getSRemoteAddress()
        {
            getURL();
            if (HTTPS_URL.Equals("") || HTTPS_URL.Equals("na") || HTTPS_URL.Equals("test") || HTTPS_URL.Equals("empty") || HTTPS_URL.Equals("Empty") || HTTPS_URL.Equals("EMPTY") || HTTPS_URL.Equals("skip"))
            {
                return null;
            }
            return new EndpointAddress(HTTPS_URL);
        }
        /// <summary>
        /// Same rules, applied to the second HTTP endpoint.
        /// </summary>
        private static EndpointAddress getRemoteAddress2()
        {
            getURL();
            if (HTTP_URL2.Equals("") || HTTP_URL2.Equals("na") || HTTP_URL2.Equals("test") || HTTP_URL2.Equals("empty") || HTTP_URL2.Equals("Empty") || HTTP_URL2.Equals("EMPTY") || HTTP_URL2.Equals("skip"))
            {
                return null;
            }
            return new EndpointAddress(HTTP_URL2);
        }
        /// <summary>
        /// Same rules, applied to the second HTTPS endpoint.
        /// </summary>
        private static EndpointAddress getSRemoteAddress2()
        {
            getURL();
            if (HTTPS_URL2.Equals("") || HTTPS_URL2.Equals("na") || HTTPS_URL2.Equals("test") || HTTPS_URL2.Equals("empty") || HTTPS_URL2.Equals("Empty") || HTTPS_URL2.Equals("EMPTY") || HTTPS_URL2.Equals("skip"))
            {
                return null;
            }
            return new EndpointAddress(HTTPS_URL2);
        }


        /// <summary>
        /// Returns at once after starting the worker thread; all registration and timer setup
        /// happen on that thread.
        /// </summary>
        public void OnStart(string[] args)
        {
            SystemHelper.log("onstart", "start version:" + DCA_VERSION);
            try
            {
                new Thread(delegate ()
                {
                    // As a background thread it does not keep the process alive on shutdown.
                    Thread.CurrentThread.IsBackground = true;
                    SystemHelper.log("timer thread", "start");
                    try
                    {
                        // If registerService throws, control jumps to the outer catch and the
                        // timer is never armed. Configuration errors are caught on their own, so
                        // the echo test and timer setup still run.
                        registerService();

                        try
                        {
                            getConfigurationData();
                        }
                        catch (Exception e) { SystemHelper.log("register config", e.ToString()); }
                        int interval_minutes = 10;
                        try
                        {
                            // A failed echo is only logged; the timer is armed regardless, so
                            // later ticks can still try the service.
                            String result = getStub().echo_echo();
                            SystemHelper.log("Communication with to PAT Cloud", result);
                        }
                        catch (Exception e) { SystemHelper.log("Connecting to PAT Cloud", e.ToString()); }



                        aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                        // 60000 ms times 10 minutes gives an interval of 600000 ms.
                        aTimer.Interval = 60000 * interval_minutes;  // 60 sec=1 minute
                        aTimer.Enabled = true;
                    }
                    catch (Exception e) { SystemHelper.log("timer thread", e.ToString()); }
                    SystemHelper.log("timer thread", "end");
                }
    ).Start();
            }
            catch (Exception e)
            {
                SystemHelper.log("timer", e.ToString());
            }
            SystemHelper.log("onstart", "end");
        }

        /// <summary>
        /// Disables the timer first so no new tick starts, then stops rtc_client. If a walk is
        /// running it sets abort and sleeps a fixed 20 seconds without checking running again.
        /// </summary>
        public void OnStop()
        {
            SystemHelper.log("onstop", "1");
            aTimer.Enabled = false;
            rtc_client.client.stop();
            if (running)
            {
                abort = true;
                Thread.Sleep(20000);
            }
            SystemHelper.log("onstop", "2");
        }

        /// <summary>
        /// Prefers HKLM\Software\&lt;reg_key&gt;\path. A missing key makes key null, so GetValue
        /// throws and the catch uses p. It then tries to store p in the registry so later runs and
        /// the static overload find it. That write needs access to HKLM, and a failure is only
        /// logged.
        /// </summary>
        public void setMainFolderPath(String p)
        {
            try
            {
                using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + reg_key, false);
                MAIN_FOLDER_PATH = SystemHelper.adddirifnot(key.GetValue("path").ToString());
                SystemHelper.MAIN_FOLDER_PATH = SystemHelper.adddirifnot(MAIN_FOLDER_PATH);
                SystemHelper.log("setMainFolderPath MAIN_FOLDER_PATH", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));

            }
            catch (Exception e)
            {
                SystemHelper.log("setMainFolderPath set new path", e.ToString());
                MAIN_FOLDER_PATH = SystemHelper.adddirifnot(p);
                SystemHelper.MAIN_FOLDER_PATH = SystemHelper.adddirifnot(MAIN_FOLDER_PATH);
                try
                {
                    using RegistryKey swkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true);
                    // CreateSubKey's handle is disposed at once, and the key is reopened writable
                    // before the value is set.
                    swkey.CreateSubKey(reg_key).Dispose();
                    using RegistryKey newswkey = swkey.OpenSubKey(reg_key, true);
                    newswkey.SetValue("path", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
                }
                catch (Exception exx) { SystemHelper.log("setMainFolderPath set", exx.ToString()); }
            }
            SystemHelper.log("NEW MAIN FOLDER PATH", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
        }
        /// <summary>
        /// Registry-only form with no fallback: on any failure MAIN_FOLDER_PATH keeps its previous
        /// value.
        /// </summary>
        public static void setMainFolderPath()
        {
            try
            {
                using RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\" + reg_key, false);
                MAIN_FOLDER_PATH = SystemHelper.adddirifnot(key.GetValue("path").ToString());
                SystemHelper.MAIN_FOLDER_PATH = SystemHelper.adddirifnot(MAIN_FOLDER_PATH);
                SystemHelper.log("setMainFolderPath MAIN_FOLDER_PATH external", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
            }
            catch (Exception e) { SystemHelper.log("setMainFolderPath get", e.ToString()); }
        }
        public void setActionTrigger(String p)
        {
            action_trigger = p;
        }
        /// <summary>
        /// Null becomes an empty array, so action_data_scope is never null after this call.
        /// </summary>
        public void setActionDataScope(String[] args)
        {
            if (args == null)
            {
                args = new String[0];
            }
            action_data_scope = args;
        }

        /// <summary>
        /// Refreshes the folder from the registry first. If the folder resolves to "", config.dat
        /// is read relative to the current directory.
        /// </summary>
        public static PrinterRecord readConfigFile()
        {
            setMainFolderPath();
            if (SystemHelper.adddirifnot(MAIN_FOLDER_PATH).Equals(""))
            {
                return PrinterRecord.ReadFromBinaryFile(config_filename);
            }
            return PrinterRecord.ReadFromBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + config_filename);
        }
        /// <summary>
        /// record.data1, record.data3 and values are sent with a fixed list of eight
        /// semicolon-separated field names. The reply's ppMessage is logged and returned. Errors
        /// from getStub or the call propagate to the caller.
        /// </summary>
        public static string register2FenviTo(PrinterRecord record, string values)
        {
            PPSReply ppr = getStub().registerData(record.data1, record.data3, "PPServerName;PPServerCompany;PPServerReseller;community;range;address;additional_type;pat_unique_id", values, "");
            SystemHelper.log("register2FenviTo", ppr.ppMessage);
            return ppr.ppMessage;
        }

        public string getMainFolderPath()
        {
            return SystemHelper.adddirifnot(MAIN_FOLDER_PATH);
        }
        /// <summary>
        /// Returns the PATDCA "type" value, or "" when the section or key is missing or reading
        /// fails; failures are logged.
        /// </summary>
        public static String getAddType()
        {

            try
            {
                IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                if (iniFile.SectionExists("PATDCA"))
                {
                    if (iniFile.KeyExists("type", "PATDCA"))
                    {
                        return iniFile.Read("type", "PATDCA");
                    }
                }
            }
            catch (Exception e)
            {
                SystemHelper.log("getAddType", e.ToString());
            }
            return "";
        }
        /// <summary>
        /// Returns the PATDCA "key" value. A missing section or key and a read error all give "",
        /// so callers cannot tell them apart.
        /// </summary>
        public static String getPatUniqueid()
        {

            try
            {
                IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                if (iniFile.SectionExists("PATDCA"))
                {
                    if (iniFile.KeyExists("key", "PATDCA"))
                    {
                        return iniFile.Read("key", "PATDCA");
                    }
                }
            }
            catch (Exception e)
            {
                SystemHelper.log("getPatUniqueid", e.ToString());
            }
            return "";
        }
        /// <summary>
        /// Has no try, so IniFile errors propagate; a missing section or key gives "".
        /// </summary>
        public static String getIniFileValue(String key, String section)
        {
            IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (iniFile.SectionExists(section))
            {
                if (iniFile.KeyExists(key, section))
                {
                    return iniFile.Read(key, section);
                }
            }
            return "";
        }
        /// <summary>
        /// Same lookup as getIniFileValue, with the same propagation of errors.
        /// </summary>
        public static String getIniFileValue_debug(String key, String section)
        {
            IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (iniFile.SectionExists(section))
            {
                if (iniFile.KeyExists(key, section))
                {
                    return iniFile.Read(key, section);
                }
            }
            return "";
        }
        /// <summary>
        /// Null mode counts as "offline" and returns true, and "offline" in any case returns true.
        /// Any other value gives false; for example "Offline" gives true and "online" gives false.
        /// An exception also gives false.
        /// </summary>
        public static Boolean getDCAPulseOfflineMode()
        {
            try
            {
                IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                string mode = iniFile.Read("mode", "DCAPulse");
                if (mode == null)
                {
                    mode = "offline";
                }
                if (mode.ToLower().Equals("offline"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// Plain data holder with public fields and defaults set by initializers.
    /// </summary>
    public class DCAData
    {
        public static String ISPRINTER_DEF = "1.3.6.1.2.1.43.10.2.1.4.1.1"; //prnMarkerLifeCount, reported by printers and mfps
        public FenviTo.Service2Client stub;//stub for communication
        public PPSConfig dca_config;
        public PPSPrinterServerData dca_data;
        public int server_id;
        /// <summary>
        /// Default root of the walk, written with a leading dot.
        /// </summary>
        public String starting_oid = ".1.3.6";
        /// <summary>
        /// Starts as ISPRINTER_DEF.
        /// </summary>
        public String isprinter = ISPRINTER_DEF;
        public String range = "";
        public List<String> is_printer_oids = new List<string>();
        public List<String> ip_addresses = new List<string>();
        public List<String> ip_addresses_id = new List<string>();
        public List<String> ip_addresses_mac = new List<string>();
        public List<String> ip_addresses_dt_id = new List<string>();
        public List<String> discovery_ip_addresses = new List<string>();
        /// <summary>
        /// SNMP defaults: version "1", community "public", port 161 and retry 3. The v3 fields
        /// (security, auth, privacy) start empty.
        /// </summary>
        public String snmp_version = "1";
        public String context_name = "";
        public String context_engine_id = "";
        public String community_name = "public";
        public String security_name = "";
        public String security_level = "";
        public String auth_digest = "";
        public String auth_secret = "";
        public String privacy_protocol = "";
        public String priv_secret = "";
        public int port = 161;
        public int timeout = 20000;
        public int retry = 3;
        /// <summary>
        /// Tick counts for each kind of data are kept as strings, not integers.
        /// </summary>
        public String discovery_tick = "12";
        public String counters_tick = "4";
        public String toner_tick = "4";
        public String other_tick = "8";
        public String error_tick = "1";
        public String wrapper_tick = "4";
        public String fullwalk_tick = "8";
        //~~~~~~~~~~~~~rtc_client data~~~~~~~~~~~~~~~~~~~~~
        public String rtc_server_url = "conn.example";
        public String rtc_server_port = "8011";
        //~~~~~~~~~~~~~keep until is switched~~~~~~~~~~~~~~~
        public String rtc_server_url2 = "";
        public String rtc_server_port2 = "80"; //this is needed because it can't be null setting on send port still i set this to dont connect
        //~~~~~~~~~~~~~~~POSSIBLE USB CONNECTION~~~~~~~~~~~~~~~~~~
        public String rtc_server_url3 = "";
        public String rtc_server_port3 = "80";//this is needed because it can't be null setting on send port still i set this to dont connect
        //~~~~~~~~~~~~~~~NEW MANAGED data for ALL devices~~~~~~~~~~~~~~~~~~
        public List<String> counters_data = new List<string>();
        public List<String> toner_data = new List<string>();
        public List<String> error_data = new List<string>();
        public List<String> other_data = new List<string>();
        public List<String> wrapper_model_ids = new List<string>();
        public List<String> dca_device_ids = new List<string>();
        public String third_party_file_upload_server = "";
        public List<String> manual_action_data_scope = new List<string>();
        public List<String> cpca_support = new List<string>(); //this is a list of supported cpca. devtypeframe=gen2 will be added in resend if pagecounter and tonerheld is only found
        public List<String> ip_addresses_dt_xml_id = new List<string>(); //this is so can match the device from device type list to the re
        
        //~~~~~~~~~~~~~cpca detection~~~~~~~~~~~~~~~~
        public String cpca_tick = "8";
        //~~~~~~~~~~~~~SERVER details~~~~~~~~~~~~~~~~~~~~~
        public String server_name = "";
        public String company_name = "";
        public String reseller_name = "";
        /// <summary>
        /// Left unset by default, so it is null and the delete flag is false until assigned.
        /// </summary>
        public String third_party_file_upload;
        public Boolean third_party_file_upload_delete;
        /// <summary>
        /// Does nothing itself; every default comes from the field initializers above.
        /// </summary>
        public DCAData()
        {
        }
    }
}
