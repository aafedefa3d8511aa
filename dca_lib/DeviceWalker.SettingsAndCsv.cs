/*
 * Reads and writes settings in the license.lic INI file under MAIN_FOLDER_PATH, and exports
 * collected device data to a delimited text file. Every method opens its own IniFile on that path,
 * so the file is the only state they share and each write takes effect on its own, section by
 * section (DeviceTypes, DCAPulse, SMTPServer, WEBServer, OfflinePPSConfig, PATDCA). The SNMP and
 * server-identity setters follow one path: readPPSConfigOffline loads the stored
 * PPData_tags/PPData_values pair, the split lists are checked and turned into a DCAData, the
 * caller's input overrides fields, and writeDCAData merges everything back as two semicolon-joined
 * strings. writeToCsvFile chooses a column header and delimiter from the same section, then fills
 * each column per device from its PPTags/PPValues lists or from fixed device fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CsvHelper;
using System.Reflection.PortableExecutable;
using System.Net.NetworkInformation;
using SnmpSharpNet;
using FenviTo;
using System.CodeDom;
using RestSharp;
using Newtonsoft.Json;
using System.Net.Http.Json;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Win32.TaskScheduler;
using System.IO;

namespace dca_lib
{
    public partial class DeviceWalker
    {

        /// <summary>
        /// Seeds the DeviceTypes section with literal entries for two device type ids, each given
        /// three keys that share its number (device_type_id_N, N_tags, N_values) and hold items
        /// separated by ";D;". Keys of the same name are overwritten. Nothing here parses or checks
        /// the strings, and the method returns true whenever the writes do not throw.
        /// </summary>
        public static bool createInitDeviceTypeConfig()
        {
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");

            // The "type" key is set to the literal "2"; this method does nothing else with it.
            ini.Write("type", "2", "DeviceTypes");

            // These strings are stored exactly as written, so any edit changes what every later
            // reader of these keys gets, and a ";D;" typed inside an item would split it into two
            // items.
            ini.Write("device_type_id_108", "1.3.6.1.4.1.1602.1.1.1.1.0;D;1.3.6.1.4.1.1602.1.11.1.4.1.4.;D;1.3.6.1.4.1.1602.1.11.2.1.1.3.;D;1.3.6.1.4.1.1602.1.11.2.1.1.2.;D;1.3.6.1.4.1.1602.1.2.1.4.0;D;1.3.6.1.2.1.1.1;D;1.3.6.1.2.1.2.2.1.6.;D;1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.1.6.0;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.11.1.1.9.1.;D;1.3.6.1.2.1.43.11.1.1.8.1.;D;1.3.6.1.2.1.43.11.1.1.6.1.;D;1.3.6.1.2.1.43.12.1.1.4.1.;D;1.3.6.1.2.1.43.9.2.1.8.1.1", "DeviceTypes");
            ini.Write("108_tags", "PPTypeName;D;PP102;D;PPDescription;D;PPName;D;PPLocation;D;PPMac;D;PPDevice;D;PPBk;D;PPBkp;D;PPCy;D;PPCyp;D;PPMg;D;PPMgp;D;PPYl;D;PPYlp;D;PP101;D;PP109;D;PP124;D;PP113;D;PP112;D;PP123;D;PP122;D;PP501;D;PPSerialNumber", "DeviceTypes");
            ini.Write("108_values", "(PAT) Canon universal;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.102?1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.5.0?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d?1.3.6.1.4.1.1602.1.11.2.1.1.3;D;1.3.6.1.2.1.1.1;D;1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.1.6.0;D;h1.3.6.1.2.1.2.2.1.6.1;D;1.3.6.1.4.1.1602.1.1.1.1.0;D;1.3.6.1.2.1.43.11.1.1.6.1.1;D;c1.3.6.1.2.1.43.11.1.1.9.1.1/1.3.6.1.2.1.43.11.1.1.8.1.1*100;D;1.3.6.1.2.1.43.11.1.1.6.1.2;D;c1.3.6.1.2.1.43.11.1.1.9.1.2/1.3.6.1.2.1.43.11.1.1.8.1.2*100;D;1.3.6.1.2.1.43.11.1.1.6.1.3;D;c1.3.6.1.2.1.43.11.1.1.9.1.3/1.3.6.1.2.1.43.11.1.1.8.1.3*100;D;1.3.6.1.2.1.43.11.1.1.6.1.4;D;c1.3.6.1.2.1.43.11.1.1.9.1.4/1.3.6.1.2.1.43.11.1.1.8.1.4*100;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.109?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.124?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d+@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.113?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.112?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(Black\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.123?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Small\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.122?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fTotal\\(FullColor\\+SingleColor\\/Large\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;c1.3.6.1.4.1.1602.1.11.1.4.1.4.501?@1.3.6.1.4.1.1602.1.11.2.1.1.2.a70a|fScan\\(Total1\\)|1.3.6.1.4.1.1602.1.11.2.1.1.3.d;D;1.3.6.1.4.1.1602.1.2.1.4.0", "DeviceTypes");

            //type 50
            ini.Write("device_type_id_50", "1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.2.2.1.6.;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.2.2.1.6.;D;1.3.6.1.2.1.43.11.1.;D;1.3.6.1.2.1.43.12.1.;D;1.3.6.1.4.1.1347.43.18.2.1.2.1.;D;1.3.6.1.2.1.43.18.1.1.8.1.;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.2.2.1.6.;D;1.3.6.1.2.1.43.18.1.1.8.1.;D;1.3.6.1.4.1.1347.43.18.2.1.2.1.;D;1.3.6.1.2.1.43.9.2.1.8.1.1;D;1.3.6.1.4.1.11.2.4.3.5.16.0;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.25.3.2.1.3.1;D;1.3.6.1.2.1.43.15.1.1.5.1.;D;1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.1.6.0;D;1.3.6.1.2.1.1.1.0;D;1.3.6.1.4.1.2699.1.2.1.3.1.1.3.1.;D;1.3.6.1.4.1.2699.1.2.1.3.1.1.6.1.;D;1.3.6.1.4.1.11.2.4.3.5.13.0;D;1.3.6.1.4.1.11.2.4.3.5.22.0", "DeviceTypes");
            // The entries for id 50 use the same three-key layout as id 108 above.
            ini.Write("50_tags", "PP109;D;PPSerialNumber;D;PP101;D;PP102;D;PPDevice;D;PP109;D;PPTonerListd;D;PPTonerList;D;PP113;D;PPDomain;D;PPVendor;D;PPTonerListm;D;PPTypeName;D;PPTonerListp;D;PPErrors;D;PPPrinterLanguages;D;PPName;D;PPLocation;D;PPDescription;D;PPPrintServices;D;PPBkp;D;PPPorts;D;PPBk;D;PPDNS1;D;PPDNS2", "DeviceTypes");
            ini.Write("50_values", "1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.25.3.2.1.3.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.12.1.1.4.1.l50l;D;1.3.6.1.2.1.43.11.1.1.6.1.l50l;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.4.1.11.2.4.3.5.16.0;D;1.3.6.1.2.1.43.9.2.1.8.1.1;D;1.3.6.1.2.1.43.11.1.1.8.1.l50l;D;Generic Mono Printer;D;1.3.6.1.2.1.43.11.1.1.9.1.l50l;D;1.3.6.1.4.1.1347.43.18.2.1.2.1.l100l?1.3.6.1.2.1.43.18.1.1.8.1.l100l;D;1.3.6.1.2.1.43.15.1.1.5.1.l15l;D;1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.1.6.0;D;1.3.6.1.2.1.1.1.0;D;1.3.6.1.4.1.2699.1.2.1.3.1.1.3.1.l15l;D;c1.3.6.1.2.1.43.11.1.1.9.1.1/1.3.6.1.2.1.43.11.1.1.8.1.1*100;D;1.3.6.1.4.1.2699.1.2.1.3.1.1.6.1.l15l;D;1.3.6.1.2.1.43.11.1.1.6.1.1;D;1.3.6.1.4.1.11.2.4.3.5.13.0;D;1.3.6.1.4.1.11.2.4.3.5.22.0", "DeviceTypes");






            return true;
        }


        /// <summary>
        /// Stores one key in the DCAPulse section exactly as given, with no escaping or checking,
        /// and returns true unless IniFile throws; the SMTP and web setters below follow the same
        /// pattern with other section names.
        /// </summary>
        public static bool writeDCAPulseSetting(string tag, string value)
        {
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            ini.Write(tag, value, "DCAPulse");
            return true;
        }

        /// <summary>
        /// Same single-key write as writeDCAPulseSetting, aimed at the SMTPServer section.
        /// </summary>
        public static bool writeSMTPSetting(string tag, string value)
        {
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            ini.Write(tag, value, "SMTPServer");
            return true;
        }

        /// <summary>
        /// Writes both schedule strings under the fixed key names datafetch_cron and discovery_cron
        /// in WEBServer; getTrriggersSettings reads them back by those names. The strings are not
        /// validated here.
        /// </summary>
        public static bool writeTrriggersSettings(string datafetch, string discovery)
        {
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            ini.Write("datafetch_cron", datafetch, "WEBServer");
            ini.Write("discovery_cron", discovery, "WEBServer");
            return true;
        }

        /// <summary>
        /// Reads any key from WEBServer, not just the two schedule keys. Every exception is turned
        /// into "", so a caller cannot tell a failed read from a stored empty value.
        /// </summary>
        public static string getTrriggersSettings(string key)
        {
            try
            {
                IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
              
                return ini.Read(key, "WEBServer");
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Shares the WEBServer section with writeTrriggersSettings, so passing datafetch_cron or
        /// discovery_cron as the tag overwrites the stored schedule.
        /// </summary>
        public static bool writeDCAWebSettings(string tag, string value)
        {
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            ini.Write(tag, value, "WEBServer");
            return true;
        }


        /// <summary>
        /// Returns "" both when the key is absent and when opening or reading throws, so an empty
        /// result does not mean the key is missing.
        /// </summary>
        public static string readJobAccountingSettings(string key)
        {
            try
            {
                IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                // Checking KeyExists first makes a missing key come back as "" instead of whatever
                // Read yields for an absent key.
                if (ini.KeyExists(key, "OfflinePPSConfig"))
                {
                    return ini.Read(key, "OfflinePPSConfig");
                }
                else
                {
                    return "";
                }

            }
            catch (Exception ex)
            {
                return "";
            }

        }


        /// <summary>
        /// Stores the three job-accounting settings under OfflinePPSConfig. Each Write is separate,
        /// so if a later one throws, the keys written before it stay written; the exception is
        /// logged and false is returned.
        /// </summary>
        public static bool writeJobAccountingSettings(string source_filepath, string server_url, bool delete_after_update_bool)
        {
            try {
                // The flag is written as the lowercase text "true" or "false", not as a number.
                string delete_after_update = "false";
                if (delete_after_update_bool)
                    delete_after_update = "true";
                IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                ini.Write("upload_statistics_file", source_filepath, "OfflinePPSConfig");
                ini.Write("upload_statistics_server", server_url, "OfflinePPSConfig");
                ini.Write("delete_after_update", delete_after_update, "OfflinePPSConfig");
            }
            catch (Exception ex)
            {
                SystemHelper.log("writeJobAccountingSettings 2 ERROR ", ex.ToString());
                return false;
            }


            return true;
        }


        /// <summary>
        /// Changes the server, company and reseller names inside the stored PPData lists. It
        /// refuses to write when the stored tag and value lists cannot be paired, then overwrites
        /// the three names on the DCAData built from them, so the SNMP fields are written back with
        /// the values they already had.
        /// </summary>
        public static bool writeDCAInfoSetting(string server_name, string company_name, string reseller_name)
        {
            PPSConfig offpp_config = readPPSConfigOffline();

            List<string> all_tags = getList(offpp_config.ppPPData_tags, ';');
            List<string> all_values = getList(offpp_config.ppPPData_values, ';');


            // Rejects the stored config when tags and values differ in count or fewer than two
            // values exist. For example, 5 tags with 4 values, or 1 tag with 1 value, both log the
            // counts and return false with nothing written.
            if (all_tags.Count != all_values.Count || all_values.Count < 2)
            {
                Console.WriteLine("ERROR Wrong config " + all_tags.Count + " " + all_values.Count);
                SystemHelper.log("wrong config", all_tags.Count + " " + all_values.Count);
                Console.WriteLine(offpp_config.ppPPData_tags);
                Console.WriteLine(offpp_config.ppPPData_values);
                return false;
            }


            DCAData configuration = convert2configuration(all_tags, all_values);
            // Semicolons become spaces because the lists are later joined with ';'. A name like
            // "A;B" would otherwise become two items and shift every later value against its tag;
            // here it is stored as "A B".
            configuration.server_name = server_name.Replace(";", " ");
            configuration.company_name = company_name.Replace(";", " ");
            configuration.reseller_name = reseller_name.Replace(";", " ");


            // Passing true makes writeDCAData also upsert the three PPServer* tags and copy the
            // reseller into the PATDCA section.
            return writeDCAData(configuration, offpp_config, true);
        }

        /// <summary>
        /// Same check-convert-override path as writeDCAInfoSetting, for the SNMP range and
        /// credential fields. Each argument is turned from null to "" by checkisnull and has ';'
        /// replaced by a space, so every field handed to writeDCAData is a non-null string without
        /// the list separator.
        /// </summary>
        public static bool writeDCAConfigSetting(string range, string snmp_version, string community_name, string context_name,
            string context_engine_id, string security_level, string security_name, string auth_digest, string auth_secret,
            string privacy_protocol, string priv_secret)
        {
            PPSConfig offpp_config = readPPSConfigOffline();

            List<string> all_tags = getList(offpp_config.ppPPData_tags, ';');
            List<string> all_values = getList(offpp_config.ppPPData_values, ';');


            if (all_tags.Count != all_values.Count || all_values.Count < 2)
            {
                Console.WriteLine("ERROR Wrong config " + all_tags.Count + " " + all_values.Count);
                SystemHelper.log("wrong config", all_tags.Count + " " + all_values.Count);
                Console.WriteLine(offpp_config.ppPPData_tags);
                Console.WriteLine(offpp_config.ppPPData_values);
                return false;
            }


            // Fields not set below, including server, company and reseller, keep the values
            // convert2configuration read from the stored lists.
            DCAData configuration = convert2configuration(all_tags, all_values);
            if (context_name == null) context_name = "";
            if (context_engine_id == null) context_engine_id = "";

            configuration.community_name = checkisnull(community_name).Replace(";", " ");
            configuration.range = checkisnull(range).Replace(";", " ");
            configuration.snmp_version = checkisnull(snmp_version).Replace(";", " ");
            configuration.context_name = checkisnull(context_name).Replace(";", " ");
            configuration.context_engine_id = checkisnull(context_engine_id).Replace(";", " ");
            configuration.auth_digest = checkisnull(auth_digest).Replace(";", " ");
            configuration.auth_secret = checkisnull(auth_secret).Replace(";", " ");
            configuration.privacy_protocol = checkisnull(privacy_protocol).Replace(";", " ");
            configuration.priv_secret = checkisnull(priv_secret).Replace(";", " ");
            configuration.security_level = checkisnull(security_level).Replace(";", " ");
            configuration.security_name = checkisnull(security_name).Replace(";", " ");

            


            // Passing false leaves the PPServer* tags and the PATDCA reseller key untouched.
            return writeDCAData(configuration, offpp_config, false);
        }

        /// <summary>
        /// Maps null to "" so callers can chain Replace on optional arguments.
        /// </summary>
        public static string checkisnull(string value)
        {
            if (value == null) return "";
            else return value;
        }


        /// <summary>
        /// Rebuilds the two parallel lists from the stored strings and upserts one tag at a time.
        /// Every position already holding the tag gets the new value, and a missing tag is appended
        /// to both lists together, which keeps tags and values paired by position. It then logs the
        /// result with secrets masked and writes both joined strings back to OfflinePPSConfig.
        /// </summary>
        public static bool writeDCAData(DCAData configuration, PPSConfig dca_config, bool write_dca_information)
        {
            List<string> tags = new List<string>();
            List<string> values = new List<string>();

            // The same IniFile instance is used for the final PPData writes at the end of the
            // method.
            IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");

            // The null/empty guard matters because "".Split(';') yields one empty item, which
            // would put a phantom empty tag at the head of the list.
            if (dca_config.ppPPData_tags != null && dca_config.ppPPData_tags != "")
                tags = new List<string>(dca_config.ppPPData_tags.Split(';'));
            if (dca_config.ppPPData_values != null && dca_config.ppPPData_values != "")
                values = new List<string>(dca_config.ppPPData_values.Split(';'));


            // The server-identity tags are upserted only when the caller asks for them; the SNMP
            // tags below are upserted on every call.
            if (write_dca_information)
            {

                string td = "PPServerName";
                string vd = configuration.server_name;
                vd = vd.Replace(";", " ");
                bool found = false;
                // The loop does not stop at the first match, so duplicates are all updated. With
                // tags [A, PPServerName, B, PPServerName], both positions 1 and 3 receive the new
                // name.
                for (int i = 0; i < tags.Count; i++)
                {
                    if (tags[i].Equals(td))
                    {
                        values[i] = vd;
                        found = true;
                    }
                }
                // Appending to both lists in the same step keeps the new tag and its value at the
                // same index.
                if (!found)
                {
                    tags.Add(td);
                    values.Add(vd);
                }

                td = "PPServerCompany";
                vd = configuration.company_name;
                vd = vd.Replace(";", " ");
                found = false;
                for (int i = 0; i < tags.Count; i++)
                {
                    if (tags[i].Equals(td))
                    {
                        values[i] = vd;
                        found = true;
                    }
                }
                if (!found)
                {
                    tags.Add(td);
                    values.Add(vd);
                }

                td = "PPServerReseller";
                vd = configuration.reseller_name;
                vd = vd.Replace(";", " ");
                found = false;
                for (int i = 0; i < tags.Count; i++)
                {
                    if (tags[i].Equals(td))
                    {
                        values[i] = vd;
                        found = true;
                    }
                }
                if (!found)
                {
                    tags.Add(td);
                    values.Add(vd);
                }
                // At this point vd holds the reseller name from the third block, so the PATDCA
                // reseller key mirrors the PPServerReseller value just set. A second IniFile is
                // opened on the same file for this write.
                IniFile IniLicense = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                IniLicense.Write("reseller", vd, "PATDCA");

            }
            // The upserts below run in the order RANGE, COMMUNITY, snmp_version, context_name,
            // context_engine_id, auth_digest, auth_secret, privacy_protocol, priv_secret,
            // security_level, security_name, and that is the order in which any missing tags get
            // appended.
            string new_tag = "RANGE";
            string new_value = configuration.range;
            new_value = new_value.Replace(";", " ");
            var newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }

            // COMMUNITY is one of the three tags masked in the log output below.
            new_tag = "COMMUNITY";
            new_value = configuration.community_name;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }

            new_tag = "snmp_version";
            new_value = configuration.snmp_version;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
          
            new_tag = "context_name";
            new_value = configuration.context_name;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            new_tag = "context_engine_id";
            new_value = configuration.context_engine_id;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            new_tag = "auth_digest";
            new_value = configuration.auth_digest;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            // auth_secret is masked in the log but written to the file in clear text.
            new_tag = "auth_secret";
            new_value = configuration.auth_secret;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            new_tag = "privacy_protocol";
            new_value = configuration.privacy_protocol;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            // priv_secret is treated like auth_secret: masked in the log, stored in clear text.
            new_tag = "priv_secret";
            new_value = configuration.priv_secret;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            new_tag = "security_level";
            new_value = configuration.security_level;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }
            new_tag = "security_name";
            new_value = configuration.security_name;
            new_value = new_value.Replace(";", " ");
            newflag = false;
            for (int j = 0; j < tags.Count; j++)
            {
                if (tags[j].Equals(new_tag))
                {
                    values[j] = new_value;
                    newflag = true;
                }
            }
            if (!newflag)
            {
                tags.Add(new_tag);
                values.Add(new_value);
            }

            // The copy means masking changes only what is logged. With tags [RANGE, COMMUNITY] and
            // values [r, public], the log shows "r;***" while the file still gets "r;public".
            List<string> logged_values = new List<string>(values);
            // The loop stops at the shorter of the two counts, so a length mismatch cannot push
            // the index past logged_values.
            for (int k = 0; k < tags.Count && k < logged_values.Count; k++)
            {
                if (tags[k].Equals("auth_secret") || tags[k].Equals("priv_secret") || tags[k].Equals("COMMUNITY"))
                    logged_values[k] = "***";
            }

            // Aggregate throws on an empty sequence. By this point both lists hold at least the
            // eleven upserted tags and their values, because each upsert either found its tag or
            // appended one.
            SystemHelper.log("new config tags in license", tags.Aggregate((a, b) => a + ";" + b));
            SystemHelper.log("new config values in license", logged_values.Aggregate((a, b) => a + ";" + b));


            // Joined with plain ';', which is why every value above has its semicolons replaced.
            // The order of the lists is kept, so existing tags stay in their old positions.
            ini.Write("PPData_tags", tags.Aggregate((a, b) => a + ";" + b), "OfflinePPSConfig");
            ini.Write("PPData_values", values.Aggregate((a, b) => a + ";" + b), "OfflinePPSConfig");




            return true;
        }




        /// <summary>
        /// Builds the whole export in memory and writes it in one step, overwriting filepath.
        /// header_type picks the header key and delimiter: 0 and 1 use csv_header and
        /// csv_delimiter, 2 uses csv_header2 or a built-in list with ";D;", and 3 uses csv_header3
        /// and csv_delimiter3. Any other value leaves the header empty with ";" as the delimiter.
        /// </summary>
        private static void writeToCsvFile(int header_type, string filepath, DeviceCommonData[] devices)
        {
            try
            {

                IniFile ini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                List<string> csv_header = new List<string>();
                string csv_delimiter = ";";

                if (header_type == 0 || header_type == 1)
                {
                    // When the section is absent, the header stays an empty list, so the file gets
                    // one empty line for the header and one empty line for each device.
                    if (ini.SectionExists("OfflinePPSConfig"))
                    {
                        if (ini.KeyExists("csv_header", "OfflinePPSConfig"))
                        {
                            // The stored header may be separated by ";D;", "," or ";". All three
                            // are normalized to ';' before splitting, so "PPIp,PPName;D;PPMac"
                            // becomes [PPIp, PPName, PPMac].
                            csv_header = (ini.Read("csv_header", "OfflinePPSConfig").Replace(";D;", ";").Replace(",", ";").Split(";")).ToList<string>();
                        }
                        else
                        {
                            // With the section present but no header key, any earlier export is
                            // deleted and nothing is written, so an old file does not stay behind.
                            if (File.Exists(filepath))
                            {
                                File.Delete(filepath);
                            }
                            return;
                        }
                        // The delimiter is used exactly as read and may be more than one
                        // character; without this key it stays ";".
                        if (ini.KeyExists("csv_delimiter", "OfflinePPSConfig"))
                        {
                            csv_delimiter = ini.Read("csv_delimiter", "OfflinePPSConfig");
                        }
                    }

                }
                else if (header_type == 2)
                {
                    // Unlike types 0, 1 and 3, this branch does not check SectionExists and never
                    // deletes the file; a missing csv_header2 falls back to the built-in column
                    // list.
                    if (ini.KeyExists("csv_header2", "OfflinePPSConfig"))
                    {
                        csv_header = (ini.Read("csv_header2", "OfflinePPSConfig").Replace(";D;", ";").Replace(",", ";").Split(";")).ToList<string>();
                    }
                    else
                    {
                        // The literal is already ';'-separated, so the normalization leaves it
                        // unchanged.
                        csv_header = ("PPIp;PPTypeName;PPName;PPMac;PPDevice;PPLocation;PPVendor;PPOptions;PPPrinterLanguages;PPErrors;PPExt1;PPExt2;PPExt3;PPSerialNumber;PPBuiltIn;PPVersion;PPId;PPChange;PPFirmware;PPBlackList;PPWhiteList;PPMessage;PPCompatibiledevices;PPDescription;PPCPCACompatibile;PPLastGeneralAlertStateChanged;PPDNS1;PPDNS2;PPDomain;PPPrintServices;PPPorts;PPTonerEmptyCheck;PP101;PP102;PP109;PP112;PP113;PP122;PP123;PP124;PP222;PP231;PP501;PP114;PPBk;PPCy;PPMg;PPYl;PPWb;PPBkp;PPCyp;PPMgp;PPYlp;PPWbp;PPOReadingDateCounters;PPOReadingDateError;PPOReadingDateDiscovery;PPOReadingDateToner;PPOReadingDateOther;PPOReadingDateAll;PPOReadingDateOffline".Replace(";D;", ";").Replace(",", ";").Split(";")).ToList<string>();
                    }
                    // Type 2 always uses ";D;" and ignores any configured delimiter.
                    csv_delimiter = ";D;";
                }
                else if (header_type == 3)
                {
                    // Same rules as types 0 and 1, read from the keys with a 3 suffix.
                    if (ini.SectionExists("OfflinePPSConfig"))
                    {
                        if (ini.KeyExists("csv_header3", "OfflinePPSConfig"))
                        {
                            csv_header = (ini.Read("csv_header3", "OfflinePPSConfig").Replace(";D;", ";").Replace(",", ";").Split(";")).ToList<string>();
                        }
                        else
                        {
                            if (File.Exists(filepath))
                            {
                                File.Delete(filepath);
                            }
                            return;
                        }
                        if (ini.KeyExists("csv_delimiter3", "OfflinePPSConfig"))
                        {
                            csv_delimiter = ini.Read("csv_delimiter3", "OfflinePPSConfig");
                        }
                    }

                }

                //HEADER
                string newcontent = string.Join(csv_delimiter, csv_header.ToArray()) + Environment.NewLine;
                for (int i = 0; i < devices.Length; i++)
                {
                    List<string> newcontentrow = new List<string>();
                    List<string> tags = devices[i].getPPSList("PPTags");
                    List<string> values = devices[i].getPPSList("PPValues");

                    // Chooses a replacement for delimiter characters inside a value: ';' becomes
                    // ',', while ',' and tab become ';'. For example, with delimiter ";" the value
                    // "A;B" is written as "A,B". Any other delimiter, such as ";D;", maps to
                    // itself, so values are left as they are.
                    string cur_dev_csv_delimiter = csv_delimiter;
                    if (csv_delimiter.Equals(";"))
                    {
                        cur_dev_csv_delimiter = ",";
                    }
                    else if (csv_delimiter.Equals(","))
                    {
                        cur_dev_csv_delimiter = ";";
                    }
                    else if (csv_delimiter.Equals("\t"))
                    {
                        cur_dev_csv_delimiter = ";";
                    }

                    // Columns follow the header order, not the device's tag order, so each row
                    // lines up with the header even when a device has extra or missing tags.
                    for (int j = 0; j < csv_header.Count; j++)
                    {
                        bool flagfound = false;

                        // Only the first tag equal to the header name is used; the break skips any
                        // later duplicates.
                        for (int z = 0; z < tags.Count; z++)
                        {
                            //if header is this tag
                            if (csv_header[j].Equals(tags[z]))
                            {
                                string csvvalue = values[z].ToString();
                                // A tag that exists but is empty falls back to the device's fixed
                                // fields, so a blank stored PPIp can still be filled from host_ip.
                                if (csvvalue.Equals(""))
                                {
                                    csvvalue = checkifdeivcecommhasdata(devices[i], tags[z]);
                                }
                               
                                // RemoveUnwantedCharacters is applied only on this path, not to
                                // values that come from the fallback for columns with no tag.
                                csvvalue = RemoveUnwantedCharacters(csvvalue);
                                newcontentrow.Add(csvvalue.Replace(csv_delimiter, cur_dev_csv_delimiter));
                                flagfound = true;
                                break;
                            }


                        }
                        // A header column with no matching tag is filled from the fixed device
                        // fields, or with "" when the name is not one checkifdeivcecommhasdata
                        // knows.
                        if (!flagfound)
                        //if not exist
                        {
                            string csvvalue = checkifdeivcecommhasdata(devices[i], csv_header[j]);
                            newcontentrow.Add(csvvalue.Replace(csv_delimiter, cur_dev_csv_delimiter));

                        }

                    }
                    //ADD ROW TO CONTENT
                    newcontent = newcontent + string.Join(csv_delimiter, newcontentrow.ToArray()) + Environment.NewLine;


                }

                //FILE WRITTEN
                System.IO.File.WriteAllText(@filepath, newcontent);
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed. If it happens before the final write,
                // the old file stays as it was and the caller is not told.
                SystemHelper.log("writeToCsvFile", ex.ToString());
            }
        }


        /// <summary>
        /// Maps a column name to a fixed DeviceCommonData field and returns "" for any other name.
        /// Both "PPDecription" and "PPDescription" read host_description.
        /// </summary>
        private static string checkifdeivcecommhasdata(DeviceCommonData device, string tag)
        {
            string result = "";
            if (tag.Equals("PPIp"))
            {
                result = device.host_ip;
            }
            else if (tag.Equals("PPMac"))
            {
                result = device.host_mac;
            }
            else if (tag.Equals("PPLocation"))
            {
                result = device.host_location;
            }
            else if (tag.Equals("PPName"))
            {
                result = device.host_hostname;
            }
            else if (tag.Equals("PPDecription") || tag.Equals("PPDescription"))
            {
                result = device.host_description;
            }
            else if (tag.Equals("PP101"))
            {
                // host_total is converted with ToString(), so PP101 from this path is the number
                // formatted in the current culture.
                result = device.host_total.ToString();
            }
            else if (tag.Equals("PPDevice"))
            {
                result = device.device_name;
            }
            else if (tag.Equals("PPOReadingDateCounters"))
            {
                // In a custom format, "/" and ":" are replaced by the current culture's date and
                // time separators. All seven reading-date tags use this same pattern.
                result = device.last_send_counters.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateError"))
            {
                result = device.last_send_error.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateDiscovery"))
            {
                result = device.last_send_discovery.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateOther"))
            {
                result = device.last_send_other.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateToner"))
            {
                result = device.last_send_toner.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateAll"))
            {
                result = device.last_send_all.ToString("dd/MM/yyyy HH:mm:ss");
            }
            else if (tag.Equals("PPOReadingDateOffline"))
            {
                result = device.last_send_offline.ToString("dd/MM/yyyy HH:mm:ss");
            }

            return result;

        }


        /// <summary>
        /// Returns 0 for null, "", or any text int.Parse rejects, including values too large for an
        /// int. For example, "42" gives 42 while "12a" and "99999999999" give 0, so a 0 result does
        /// not show whether parsing failed.
        /// </summary>
        private static int convert2int(string p)
        {

            if (p == null) return 0;
            if (p.Equals(""))
            {
                return 0;
            }
            else
            {
                try
                {
                    // int.Parse uses the current culture and accepts surrounding whitespace and a
                    // leading sign, so " -5 " gives -5.
                    return int.Parse(p);
                }
                catch (Exception ex)
                {


                    return 0;
                }

            }
        }
    }
}
