/*
 * Collects SNMP data from network devices and either sends it to a remote service or stores a full
 * walk on disk. fetch_data and fetch_custom_data first probe the host with checkip. They then run
 * single-OID Gets for scope entries and subtree walks (getValues with Global_deep) for entries
 * ending in '.', joining all returned text. fetch_data also merges the fresh DeviceCommonData with
 * the stored record found by MAC, can skip sending when nothing changed, and saves the record once
 * the service replies OK. The full-walk path dispatches by SNMP version and shares static state
 * such as abort, Global_deep and the device lists.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using CsvHelper;
using System.IO;
using System.Text;

using Microsoft.Win32.TaskScheduler;
using CsvHelper.Configuration;


using System.Collections.Generic;
using System.Linq;

using System.Threading;
using SnmpSharpNet;
using System.Runtime.InteropServices;
using System.Security.Principal;
using rtc_client;
using System.Collections.Concurrent;
using System.Data;
using System.Windows;

using System.ServiceModel;
using System.ServiceModel.Channels;



namespace dca_lib
{
    public partial class DeviceWalker
    {

        /// <summary>
        /// Looks up a list of tag names or values for a device type in the DeviceTypes section of
        /// the license.lic INI file under MAIN_FOLDER_PATH. "tags"/"PPTags" read the key
        /// "&lt;device_type_id&gt;_tags" and "values"/"PPValues" read
        /// "&lt;device_type_id&gt;_values". If that key is absent, the matching nf_default_scope_*
        /// key is used instead. A missing section, an unknown type or no matching key yields an
        /// empty list, never null.
        /// </summary>
        static List<string> readDeviceTypeTags(string data_scope, string device_type_id,string type,int tags_size)
        {
            IniFile iniFile = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH)+ "license.lic");
            if (iniFile.SectionExists("DeviceTypes")) 
            {
                if (type.Equals("tags") || type.Equals("PPTags"))
                {
                    if (iniFile.KeyExists(device_type_id + "_tags", "DeviceTypes"))
                    {
                        // Entries are separated by the three-character token ";D;", so a stored
                        // "a;D;b" becomes ["a", "b"]. A lone ";" inside an entry is kept as part
                        // of that entry.
                        return iniFile.Read(device_type_id + "_tags", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                    }
                    else if (iniFile.KeyExists("nf_default_scope_tags", "DeviceTypes"))
                    {
                        SystemHelper.log("readDeviceTypeTags tags", "data_scope");
                        return iniFile.Read("nf_default_scope_tags", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                    }

                }
                else if (type.Equals("values")|| type.Equals("PPValues"))
                {

                    if (iniFile.KeyExists(device_type_id + "_values", "DeviceTypes"))
                    {
                        return iniFile.Read(device_type_id + "_values", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                    }
                    else if (iniFile.KeyExists("nf_default_scope_values", "DeviceTypes"))
                    {
                        SystemHelper.log("readDeviceTypeTags values", "nf_default_scope_values");
                        return iniFile.Read("nf_default_scope_values", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                    }
                }
            }
            SystemHelper.log("readDeviceTypeTags " + type, "no xml dt found for: "+ device_type_id);
            return new List<string>();
        }
        /// <summary>
        /// Treats tags and values as parallel lists, where values[i] belongs to tags[i], and
        /// decides whether the PPSerialNumber entry holds a usable value. Lists of different
        /// lengths fail at once. When no tag is PPSerialNumber, the loop finds nothing to reject
        /// and the method returns true.
        /// </summary>
        static bool checkifPPShasdata(List<string> tags, List<string> values,string data_scope)
        {
            if (tags.Count != values.Count)
            {
                return false;
            }
            for (int i = 0; i < tags.Count; i++)
            {
                if (tags[i].Equals("PPSerialNumber"))
                {
                    // A serial number that is empty, a single space, "NA" or any casing of "false"
                    // counts as no data. For example, tags ["PPSerialNumber"] with values
                    // ["False"] returns false.
                    if (values[i].Equals("") || values[i].Equals(" ") || values[i].Equals("NA"))
                    {
                        return false;

                    }
                    if (values[i].ToLower().Equals("false"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }





        /// <summary>
        /// Reads arbitrary OIDs from one host and returns their text concatenated, without touching
        /// stored device records or sending anything. If the probe fails it returns "No response
        /// from host". If a later step throws, the exception is logged and whatever text was
        /// gathered so far is returned.
        /// </summary>
        public static string fetch_custom_data(string host_ip, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, List<string> is_printer_oids,List<string> oid_scopes)
        {
            List<string> oid_scopes2 = new List<string>();
            string ret = "";
            try
            {
                if (!checkip(host_ip, port, snmp_version, sa_param, community_name, is_printer_oids))
                {
                    return "No response from host";
                }

                // First pass: empty entries are skipped, entries ending in '.' are deferred as
                // subtree roots, and every other entry is fetched at once with a single-OID Get.
                // All Gets therefore appear in the result before any subtree walk.
                for (int i_scope = 0; i_scope < oid_scopes.Count; i_scope++)
                {
                    Console.WriteLine("test1 " + host_ip + " " + oid_scopes[i_scope] + " ");
                    if (oid_scopes[i_scope] != "")
                    {
                        if (oid_scopes[i_scope][oid_scopes[i_scope].Length - 1] == '.')
                        {
                            oid_scopes2.Add(oid_scopes[i_scope].Trim());
                        }
                        else
                        {
                            Pdu scope_pdu = new Pdu(PduType.Get);
                            scope_pdu.VbList.Add(oid_scopes[i_scope].Trim());
                            ret += getValues(host_ip, snmp_version, sa_param, community_name, port, timeout_ms, retry, scope_pdu);
                        }
                    }
                }
                // Second pass: each deferred root is walked to Global_deep, and its text is
                // appended after the Get results.
                for (int i_scope = 0; i_scope < oid_scopes2.Count; i_scope++)
                {
                    ret += getValues(host_ip, snmp_version, sa_param, community_name, port, timeout_ms, retry, oid_scopes2[i_scope], "", Global_deep);
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log("fetch_custom_data", ex.ToString());
            }
            return ret;
        }




        /// <summary>
        /// Fetches one kind of data (data is "counters", "error", "other", "toner", "discovery",
        /// "custom" or another scope name) for a host and sends it to the service through stub. It
        /// returns "" if the probe fails, "New device" when a walk was started instead, "NO
        /// CHANGE", "NO CHANGE 2" or "NO CHANGE 3" when sending was skipped, "ABORT" when the abort
        /// flag is raised, "OK" on an accepted send, and "ERROR" otherwise.
        /// </summary>
        public static string fetch_data(string thread_name, string unique_tick_id, string host, string cloud_host_mac,string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry,DCAData configuration, FenviTo.PPSPrinterServerData dca_data, FenviTo.Service2Client stub, List<string> is_printer_oids,List<string> oid_scopes,string host_hostname, string host_description, string host_ip, string host_mac, string host_total, string data,string counter_id)
        {
            bool custom_fetch_data = false;
            if (!checkip(host, port, snmp_version, sa_param, community_name, is_printer_oids))
            {
                SystemHelper.log(host_ip+" No response on host", host_ip);
                return "";
            }



            // Reads the common device fields (MAC, IP, description, hostname and so on) fresh from
            // the host. Everything after this depends on that record.
            DeviceCommonData dcd = getCommonValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry);

            // Stamps the send time for the matching data kind only. "custom" gets no timestamp; it
            // is switched to "all0" and flagged, which bypasses the new-device and counter-id
            // checks below.
            if (data == "counters")
            {
                dcd.last_send_counters = DateTime.Now;
            }
            if (data == "error")
            {
                dcd.last_send_error = DateTime.Now;
            }
            if (data == "other")
            {
                dcd.last_send_other = DateTime.Now;
            }
            if (data == "toner")
            {
                dcd.last_send_toner = DateTime.Now;
            }
            if (data == "discovery")
            {
                dcd.last_send_discovery = DateTime.Now;
            }
            if (data.Equals("custom"))
            {
                custom_fetch_data = true;
                data = "all0";
            }

            // A record already held for this MAC is updated with the fresh values for this data
            // kind. From here on, dcd refers to what update returns, and searchdcd keeps the
            // stored record for the later comparisons.
            DeviceCommonData searchdcd = searchDeviceCommonData(dcd.host_mac);
            if (searchdcd != null)
            {
                dcd = searchdcd.update(dcd, data);
            }

            if (dcd != null && dcd.host_mac != null && !custom_fetch_data)
            {
                // A MAC not listed among the configured addresses for this IP triggers a full
                // "all0" walk in place of the scoped fetch. Nothing is sent by this method in that
                // case.
                bool newdevice = checkifnewdevice(host_ip, thread_name, dcd.host_mac, configuration.ip_addresses_mac);
                if (newdevice)
                {
                    //all0
                    SystemHelper.log("checkifnewdevice", "New mac address found on this ip address:" + host_ip);
                    fetch_full_walk(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids, configuration.starting_oid, "", 0, Global_deep, "", "", "", "", "", "", "", "", "", 1, DateTime.Now,"all0");
                    return "New device";
                }
                //check if valid counter id
                try
                {
                    // The cloud-side counter id is adopted only when the cloud MAC equals the MAC
                    // just read and the id parses to a positive int. A non-numeric counter_id
                    // throws, the exception is swallowed, and dcd.id is left unchanged.
                    if (cloud_host_mac != null && cloud_host_mac.Equals(dcd.host_mac))
                    {
                        //counter id is available
                        int uid = int.Parse(counter_id);
                        if (uid > 0) dcd.id = uid;
                    }
                }
                catch (Exception ex)
                {

                }

            }



            SystemHelper.log(host_ip+ " Started thread",thread_name+" host: "+host+" mac: "+dcd.host_mac+ " hostname: " + dcd.host_hostname + " did: " + dcd.id+" data: "+data);
            // With no-send-if-unchanged enabled, the stored record is looked up again by MAC and
            // compared for this data kind and the current tick before any scope is queried. A true
            // result ends the call without any SNMP scope traffic.
            if (dcd != null && enable_nosend_if_no_change)
            {
                if (dcd.Compare(data, searchDeviceCommonData(dcd.host_mac), tick))
                {
                    return "NO CHANGE";
                }
            }

            List<string> oid_scopes2 = new List<string>();
            int cnt = 0;
            string ret2 = "";
            try
            {
                // Same two-pass scope handling as fetch_custom_data: Gets run first, deferred
                // subtree walks run afterwards. Here the abort flag is also checked after each
                // non-empty scope and before each walk.
                for (int i_scope = 0; i_scope < oid_scopes.Count; i_scope++)
                {
                    Console.WriteLine("test1 " + host_ip + " " + oid_scopes[i_scope] + " ");
                    if (oid_scopes[i_scope] != "")
                    {
                        if (oid_scopes[i_scope][oid_scopes[i_scope].Length - 1] == '.')
                        {
                            oid_scopes2.Add(oid_scopes[i_scope].Trim());
                        }
                        else
                        {
                            Pdu scope_pdu = new Pdu(PduType.Get);
                            scope_pdu.VbList.Add(oid_scopes[i_scope].Trim());
                            ret2 += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, scope_pdu);
                        }
                        if (abort)
                        {
                            return "ABORT";
                        }
                    }
                }
                for (int i_scope = 0; i_scope < oid_scopes2.Count; i_scope++)
                {
                    if (abort)
                    {
                        return "ABORT";
                    }
                    ret2 += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, oid_scopes2[i_scope], "", Global_deep);
                }
                // Nothing is sent unless the scopes returned text and a data kind is set. An empty
                // result only logs the OIDs that were tried, and the method falls through to
                // "ERROR".
                if (ret2 != "" && data != "")
                {
                    // The values extracted from the scope text are joined with commas and kept on
                    // the record. error goes to ExtraField1 and also to general_alerts, other goes
                    // to ExtraField2, and toner goes to ExtraField3.
                    if (data == "error")
                    {
                        dcd.ExtraField1 = String.Join(",", getValuesFromRet(ret2));
                        dcd.general_alerts = getValuesFromRet(ret2);
                    }
                    if (data == "other")
                    {
                        dcd.ExtraField2 = String.Join(",", getValuesFromRet(ret2));
                    }
                    if (data == "toner")
                    {
                        dcd.ExtraField3 = String.Join(",", getValuesFromRet(ret2));
                    }
                    // A second no-change check. It applies only when a stored record exists and
                    // its joined value string equals the fresh one, and Compare must also return
                    // true. For error, Compare is passed the kind string "error2"; for other, the
                    // data kind itself.
                    if (enable_nosend_if_no_change)
                    {
                        if (data == "error" && searchdcd != null)
                        {
                            if(searchdcd.ExtraField1 == String.Join(",", getValuesFromRet(ret2)))
                            {
                                if (dcd.Compare("error2", searchdcd, tick))
                                {
                                    SystemHelper.log("fetch_data", thread_name + " host " + host_ip + " mac " + host_mac + " " + data + " not changed 2");
                                    return "NO CHANGE 2";
                                }
                            }
                        }

                        if (data == "other" && searchdcd != null)
                        {
                            if (searchdcd.ExtraField2 == String.Join(",", getValuesFromRet(ret2)))
                            {
                                if (dcd.Compare(data, searchdcd, tick))
                                {
                                    SystemHelper.log("fetch_data", thread_name + " host " + host_ip + " mac " + host_mac + " " + data + " not changed 3");
                                    return "NO CHANGE 3";
                                }
                            }
                        }
                    }

                    FenviTo.PPSMultiData req1 = new FenviTo.PPSMultiData();
                    FenviTo.PPSAdditional add1 = new FenviTo.PPSAdditional();
                    req1.Id = "";
                    req1.ppSerial_number = dca_data.ppSerial_number;
                    req1.ppDevice_ID = dca_data.ppDevice_ID;
                    req1.ppAction = "Send_data";
                    req1.ppArgs = "";
                    req1.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;data";
                    // The seven fields are joined with ';' to match the seven names in ppData_tag.
                    // Any ';' inside a value is turned into ',' first, so the service always sees
                    // exactly seven fields. For example, a location "Floor 2;Room 5" is sent as
                    // "Floor 2,Room 5".
                    req1.ppData_value = dcd.host_mac.Replace(";", ",") + ";" + dcd.host_ip.Replace(";", ",") + ";" + dcd.host_description.Replace(";", ",") + ";" + dcd.host_hostname.Replace(";", ",") + ";" + dcd.host_location.Replace(";", ",") + ";" + dcd.host_total.ToString().Replace(";", ",") + ";" + data.Replace(";",",");
                    // The scope text travels separately as a byte payload encoded with the system
                    // default code page. A fresh request id from getUUID goes with each send.
                    byte[] bytes3 = Encoding.Default.GetBytes(ret2);
                    if (abort)
                    {
                        return "ABORT";
                    }
                    string hlogmac = dcd.host_mac.Replace(";", ",");

                    FenviTo.PPSReply rep1 = stub.Send_data(dca_data, req1, add1, data, bytes3, getUUID(dca_data.Id));
                    Console.WriteLine("send data (" + data + ") for host: " + host + "(" + hlogmac + ") in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID + " action:" + rep1.ppAction + " args:" + rep1.ppArgs + " message:" + rep1.ppMessage);
                    SystemHelper.log(unique_tick_id + host_ip + "(" + hlogmac + ") Send (" + data+ ") Data", "host: " + host + " mac: "+dcd.host_mac+" in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID + " action:" + rep1.ppAction + " args:" + rep1.ppArgs + " message:" + rep1.ppMessage+" cnt: "+cnt.ToString() );

                    if (rep1 != null)
                    {
                        // Only a reply whose ppArgs is exactly "OK" commits the record with
                        // update2 and setDeviceCommonData. The stored record is used when one
                        // exists, otherwise a new DeviceCommonData. Any other reply leaves stored
                        // state untouched and returns "ERROR".
                        if (rep1.ppArgs == "OK")
                        {
                            if (searchdcd != null)
                            {
                                setDeviceCommonData(searchdcd.update2(dcd, data));
                            }
                            else
                            {
                                setDeviceCommonData(new DeviceCommonData().update2(dcd, data));
                            }
                            return "OK";
                        }
                    }
                }
                else
                {
                    SystemHelper.log("fetch_data", unique_tick_id+ " no retrived data from host " + host+ " for data: "+ data+" oids: "+ string.Join(", ", oid_scopes.ToArray()));
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log(unique_tick_id+" fetch_data " + data, host_ip + " " + ex.ToString());
            }
            return "ERROR";
        }
        /// <summary>
        /// Builds a per-send id by appending a new GUID in "N" format, which is 32 hex digits
        /// without hyphens. Id "7" becomes "7-" followed by 32 hex characters.
        /// </summary>
        static string getUUID(string id)
        {
            return id + "-" + Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Reports whether mac is absent from mac_list, which is the set of MACs already known for
        /// this IP. A null or blank mac and a null list both return false. An empty list returns
        /// true for any non-blank mac.
        /// </summary>
        static bool checkifnewdevice(string ip, string thread_name, string mac, List<string> mac_list)
        {
            if (mac == null)
            {
                return false;
            }
            if (mac.Trim().Equals(""))
            {
                return false;
            }


            if (mac_list == null)
            {
                return false;
            }
            for (int i = 0; i < mac_list.Count; i++)
            {
                // List entries are trimmed and lower-cased but mac is only lower-cased. So "AA:BB"
                // matches a stored " aa:bb ", while a mac with surrounding spaces matches nothing.
                if (mac_list[i].ToString().Trim().ToLower().Equals(mac.ToLower()))
                {
                    return false;
                }
            }
            SystemHelper.log("new device on exisiting ip address", thread_name + " " + ip + " " + mac.ToString() + " " + mac_list.Count.ToString());
            return true;
        }

        /// <summary>
        /// Logs the start of a walk with its depth, count, scope and starting OID, then passes
        /// every argument unchanged to fetch_full_walk and returns its result.
        /// </summary>
        public static string start_fetch_full_walk(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, FenviTo.PPSPrinterServerData dca_data, FenviTo.Service2Client stub, List<string> is_printer_oids,
                    string starting_oid, string ret, int cnt, int deep,
                    string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope)
        {
            SystemHelper.log(unique_tick_id + " "+host_ip +" Started thread",thread_name + " host: " + host + " deep: " + deep.ToString() + " cnt: " + cnt.ToString() + "data_scope: " + data_scope + " starting oid: " + starting_oid);
            return fetch_full_walk(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids,
                    starting_oid, ret, cnt, deep,
                    host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate,data_scope);


        }
        /// <summary>
        /// A quick discovery pass: only the probe and the common-values read are done, and the
        /// record is added to fast_walk_devices. The walk-related parameters are accepted but not
        /// used. It returns "FOUND" or "NOT FOUND".
        /// </summary>
        public static string fetch_fast_walk(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, FenviTo.PPSPrinterServerData dca_data, FenviTo.Service2Client stub, List<string> is_printer_oids,
                    string starting_oid, string ret, int cnt, int deep,
                    string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope)
        {
            if (checkip(host, port, snmp_version, sa_param, community_name, is_printer_oids))
            {
                 DeviceCommonData dcd = getCommonValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry);
                fast_walk_devices.Add(dcd);
                return "FOUND";
            }

            return "NOT FOUND";
        }


        /// <summary>
        /// Chooses the local-store walker by SNMP version. "3" uses the v3 walker, "2" returns an
        /// empty string without contacting the host, and any other value goes to the v1 walker.
        /// </summary>
        public static string fetch_full_walk_local_store(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, FenviTo.PPSPrinterServerData dca_data, FenviTo.Service2Client stub, List<string> is_printer_oids,
            string starting_oid, string ret, int cnt, int deep,
            string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope,string local_store_path)
        {
            if (snmp_version.Equals("3"))
            {
                return fetch_full_walk_local_store_v3(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids,
                    starting_oid, ret, cnt, deep,
                    host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope, local_store_path);
            }
            else if (snmp_version.Equals("2"))
            {
                return "";
            }
            else
            {
                return fetch_full_walk_local_store_v1(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids,
                    starting_oid, ret, cnt, deep,
                    host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope, local_store_path);
            }
        }

        /// <summary>
        /// Walks a host's OID tree with GetNext over SNMP v3, one binding per request, and collects
        /// the lines as "&lt;oid&gt; &lt;type&gt; &lt;value&gt;". The top-level call must pass deep
        /// equal to Global_deep. On a failed request the method calls itself through
        /// fetch_full_walk_local_store and keeps the text it returns. Only the top-level call
        /// writes the collected text to local_store_path and reports "OK".
        /// </summary>
        public static string fetch_full_walk_local_store_v3(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, FenviTo.PPSPrinterServerData dca_data, FenviTo.Service2Client stub, List<string> is_printer_oids,
            string starting_oid, string ret, int cnt, int deep,
            string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope, string local_store_path)
        {
            // Remembers the count this call started with, so the "no response" log fires only when
            // this call added nothing or it is the top-level call.
            int startCount = cnt;
            try
            {
                Console.WriteLine("fetch_full_walk_local_store_v3  host: " + host + " thread name: " + thread_name);


                // startingdate is passed unchanged through every retry, so the whole walk, retries
                // included, shares one five-minute budget. Past it, a timeout line is put in front
                // of the text gathered so far and that text is returned.
                if ((DateTime.Now - startingdate).TotalMinutes > 5)
                {
                    SystemHelper.log(host_ip + " deep: " + deep.ToString() + " cnt: " + cnt.ToString() + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep.ToString() + " cnt: " + cnt.ToString() + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }

                // Only the top-level call clears the host fields, uses host as host_ip and probes
                // the host. Recursive retries arrive with deep already below Global_deep and keep
                // the fields they were given.
                if (deep == Global_deep)
                {
                    try
                    {

                        host_hostname = "";
                        host_mac = "";
                        host_description = "";
                        host_ip = host;
                        host_location = "";
                        host_total = "";
                        host_state = "";
                        host_error_state = "";
                        host_device_name = "";
                        if (!checkip(host, port, snmp_version, sa_param, community_name, is_printer_oids))
                        {
                            SystemHelper.log(host + " No response from host", host);
                            Console.WriteLine("No response from host " + host);
                            return "NO RESPONSE";
                        }
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log(host_ip + " No response from host e", host_ip);
                        Console.WriteLine("No response from host e " + host_ip);
                        return "NO RESPONSE E";
                    }


                }
                // Each call spends one level of depth. With Global_deep 3, the top call runs at 2,
                // a first retry runs at 1, and a second retry reaches 0. That call returns the
                // text plus the DEEPEND_COUNT marker, which the top-level call checks for later.
                deep--;
                if (deep <= 0)
                {
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                }

                try
                {
                    // The target uses a fixed count of 3 retries rather than the retry parameter.
                    // The address is host_ip, which the top-level call has just set to host.
                    UdpTarget target = new UdpTarget((IPAddress)new IpAddress(host_ip), port, timeout_ms, 3);
                    Oid rootOid = new Oid(starting_oid);
                    // Any binding outside the 1.3.6 subtree ends the walk.
                    Oid rootfilter = new Oid(".1.3.6");
                    // This Oid represents last Oid returned by
                    // the SNMP agent
                    Oid lastOid = (Oid)rootOid.Clone();
                    // lastOid2 and lastOid3 trail lastOid by one and two steps. A restart after a
                    // failure resumes from lastOid3, so the bindings after it are requested again.
                    Oid lastOid2 = (Oid)rootOid.Clone();
                    Oid lastOid3 = (Oid)rootOid.Clone();
                    // Pdu class used for all requests
                    Pdu pdu = new Pdu(PduType.GetNext);
                    // Loop through results
                    int count = 0;
                    int snmpmsgflags_error_count = 0;
                    while (lastOid != null)
                    {

                        count++;
                        // Once the PDU carries a nonzero request id, each loop raises it by one
                        // before the PDU is reused.
                        if (pdu.RequestId != 0)
                        {
                            pdu.RequestId += 1;
                        }
                        // Clear Oids from the Pdu class.
                        pdu.VbList.Clear();
                        // Initialize request PDU with the last retrieved Oid
                        pdu.VbList.Add(lastOid);
                        // Make SNMP request
                        SnmpV3Packet result = null;
                        try
                        {
                            result = (SnmpV3Packet)target.Request(pdu, sa_param);
                        }
                        catch (Exception exx)
                        {

                            // On a failed request, the target is closed and, after a 5-second
                            // pause, a retry walk starts from lastOid3 with the already
                            // decremented depth and the text gathered so far. Its returned text
                            // replaces ret. Clearing result and lastOid ends this loop, so the
                            // retry's output is what this call goes on to use.
                            try
                            {
                                target.Close();
                                target = null;
                            }
                            catch (Exception ex3)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep.ToString() + " " + ex3.ToString());
                            }

                            Thread.Sleep(5000);
                            ret = fetch_full_walk_local_store(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids,
                                lastOid3.ToString(), ret, cnt, deep,
                                host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope,local_store_path);


                            result = null;
                            lastOid = null;
                        }




                        if (result != null) // we have new value
                        {




                            // Check result status
                            if (result.Pdu.ErrorStatus != 0) // we have an error
                            {
                                lastOid = null;
                                break;
                            }
                            else
                            {
                                if (abort)
                                {
                                    target.Close();
                                    return "ABORT";
                                }

                                // Loop through result variable bindings
                                foreach (Vb v in result.Pdu.VbList)
                                {
                                    if (rootfilter.IsRootOf(v.Oid))
                                    {
                                        // MAX_OID_LINES caps how many bindings a call adds,
                                        // counting from the cnt it received. When the cap is
                                        // reached, the walk ends normally.
                                        if (cnt < MAX_OID_LINES)
                                        {
                                            cnt++;

                                            // The end-of-view marker is detected by its string
                                            // form and ends the walk without being added to the
                                            // output.
                                            if (v.Value.ToString() == "SNMP End-of-MIB-View")
                                            {
                                                lastOid = null;
                                                break;
                                            }
                                            // Counts Counter32 values that arrive in a row, and
                                            // any other type resets the count. The 101st in a row
                                            // is logged as a v3 authentication failure, the target
                                            // is closed and "ERROR" is returned, dropping the
                                            // gathered text.
                                            if (v.Value.Type == SnmpConstants.SMI_COUNTER32)
                                            {
                                                snmpmsgflags_error_count++;
                                            }
                                            else
                                            {
                                                snmpmsgflags_error_count = 0;
                                            }
                                            if (snmpmsgflags_error_count > 100)
                                            {
                                                lastOid = null;
                                                SystemHelper.log("fetch_full_walk_local_store_v3", "Wrong autentication for snmp v3 on host " + host + result.MsgFlags.ToString());
                                                target.Close();
                                                return "ERROR";
                                            }
                                            ret += v.Oid.ToString() + " " + v.Value.Type.ToString() + " " + v.Value.ToString() + Environment.NewLine;
                                            lastOid3 = lastOid2;
                                            lastOid2 = lastOid;
                                            lastOid = v.Oid;

                                            string sOid = v.Oid.ToString();
                                            string sType = SnmpConstants.GetTypeName(v.Value.Type);
                                            string sValue = v.Value.ToString();
                                            // The exact-OID matches below copy walked values into
                                            // the host fields. Those fields feed the device record
                                            // and the store log at the end. Later matches
                                            // overwrite earlier ones, except the MAC.
                                            if (sOid == "1.3.6.1.2.1.1.5.0")
                                            {
                                                host_hostname = sValue;
                                            }
                                            if (sOid == "1.3.6.1.2.1.1.1.0" || sOid == "1.3.6.1.2.1.1.1")
                                            {
                                                host_description = sValue;
                                            }
                                            // The MAC is taken from interface index mac_i, and
                                            // only the first usable value is kept. If interface 1
                                            // reports all zeros or an empty value, mac_i becomes 2
                                            // and the entry for interface 2, which the ordered
                                            // walk reaches next, is tried.
                                            if (sOid.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i.ToString()))
                                            {
                                                if (host_mac == "")
                                                {
                                                    // Values shorter than 12 characters, or any value
                                                    // when force_mac_hex is set, are rebuilt by
                                                    // convertHexValues from the binding before the zero
                                                    // check. The kept MAC has spaces removed, is
                                                    // lower-cased, and is passed through
                                                    // RemoveUnwantedCharacters.
                                                    if (sValue.Trim().Length < 12 || force_mac_hex)
                                                    {
                                                        sValue = convertHexValues(v);
                                                    }
                                                    if (sValue.Trim().Replace(" ", "") == "000000000000" || sValue.Trim().Replace(" ", "") == "")
                                                    {
                                                        mac_i++;
                                                    }
                                                    else
                                                    {
                                                        host_mac = RemoveUnwantedCharacters(sValue.Trim().Replace(" ", "").ToLower());
                                                    }
                                                }
                                            }
                                            if (sOid == "1.3.6.1.2.1.25.3.5.1.1.1")
                                            {
                                                host_state = sValue;
                                            }
                                            if (sOid == "1.3.6.1.2.1.25.3.5.1.2.1")
                                            {
                                                host_error_state = sValue;
                                            }
                                            if (sOid == "1.3.6.1.2.1.43.10.2.1.4.1.1")
                                            {
                                                host_total = sValue;
                                            }
                                            if (sOid == "1.3.6.1.2.1.1.6.0")
                                            {
                                                host_location = sValue;
                                            }
                                            if (sOid == "1.3.6.1.2.1.25.3.2.1.3.1")
                                            {
                                                host_device_name = sValue;
                                            }
                                        }
                                        else
                                        {
                                            SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt.ToString() + " deep " + deep.ToString() + " last oid: " + lastOid.ToString());
                                            lastOid = null;
                                        }

                                    }
                                    else
                                    {
                                        SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt.ToString() + " deep " + deep.ToString() + " last oid: " + lastOid.ToString());
                                        lastOid = null;
                                    }
                                }
                            } // for each (Vb v in result.Pdu.VbList)
                        } // result != null
                        else
                        {
                            if (startCount == cnt || deep == Global_deep - 1) SystemHelper.log(host_ip + " " + host_ip, cnt.ToString() + " deep " + deep.ToString() + "No response received from SNMP agent.");
                        }
                    } // while (lastOid != null)
                    // deep equals Global_deep - 1 only in the top-level call, so this log, the
                    // scope fetch and the file write below run once per walk and never in retries.
                    if (lastOid == null && deep == Global_deep - 1)
                    {
                        SystemHelper.log(host_ip + " lastOid is null 2", thread_name + " on host " + host + " deep " + deep.ToString() + " cnt " + cnt.ToString() + " oid: " + starting_oid);
                    }
                    if (target != null) target.Close();

                    if (deep == Global_deep - 1)
                    {
                        // The marker means a retry chain ran out of depth. The configured
                        // GLOBAL_oid_scopes are then fetched directly, with a subtree walk for
                        // entries ending in '.' and a single Get for the rest, and the results are
                        // appended. A failing scope is logged and skipped, so the others still
                        // run.
                        if (ret.Contains(DEEPEND_COUNT))
                        {
                            SystemHelper.log("DEEPEND_COUNT", host_ip.ToString());
                            try
                            {
                                for (int i_scope = 0; i_scope < GLOBAL_oid_scopes.Count; i_scope++)
                                {


                                    try
                                    {
                                        if (GLOBAL_oid_scopes[i_scope][GLOBAL_oid_scopes[i_scope].Length - 1] == '.')
                                        {
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, GLOBAL_oid_scopes[i_scope], "", Global_deep);

                                        }
                                        else
                                        {
                                            Pdu scope_pdu = new Pdu(PduType.Get);
                                            scope_pdu.VbList.Add(GLOBAL_oid_scopes[i_scope].Trim());
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, scope_pdu);
                                        }
                                        if (abort)
                                        {
                                            return "ABORT";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        SystemHelper.log("DEEPEND_COUNT " + i_scope.ToString() + "  error", host_ip + " " + ex.ToString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                SystemHelper.log("DEEPEND_COUNT error", host_ip + " " + ex.ToString());
                            }




                        }
                        try
                        {
                            SystemHelper.log(host_ip + " return send", host_ip + " " + cnt.ToString() + " " + deep.ToString() + " " + ret.Length.ToString());
                            if (ret != "")
                            {

                                try
                                {
                                    // Records the device in full_walk_devices_ls. The last field
                                    // is the number of pieces after splitting on '\n': two lines
                                    // that each end in a newline give 3.
                                    full_walk_devices_ls.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, ret.Split('\n').Length));

                                    // An ignored MAC is still recorded above, but the method
                                    // returns "OK" before anything is written. An empty MAC never
                                    // counts as ignored.
                                    if (ignored_mac != null)
                                    {
                                        for (int i_ignored_mac = 0; i_ignored_mac < ignored_mac.Count; i_ignored_mac++)
                                        {
                                            if (host_mac.Equals(ignored_mac[i_ignored_mac]) && host_mac != "")
                                            {
                                                SystemHelper.log(host_ip+" IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";
                                            }
                                        }

                                    }

                                    


                                    // An abort at this point returns an empty string rather than
                                    // "ABORT".
                                    if (abort)
                                    {
                                        return "";
                                    }

                                    FenviTo.PPSMultiData req1 = new FenviTo.PPSMultiData();
                                    FenviTo.PPSAdditional add1 = new FenviTo.PPSAdditional();
                                    req1.Id = "";
                                    req1.ppSerial_number = dca_data.ppSerial_number;
                                    req1.ppDevice_ID = dca_data.ppDevice_ID;
                                    req1.ppAction = "Send_data";
                                    req1.ppArgs = "";
                                    req1.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;device_name";
                                    req1.ppData_value = host_mac.Replace(";", ",") + ";" + host_ip.Replace(";", ",") + ";" + host_description.Replace(";", ",") + ";" + host_hostname.Replace(";", ",") + ";" + host_location.Replace(";", ",") + ";" + host_total.ToString().Replace(";", ",") + ";" + host_device_name.ToString().Replace(";", ",");
                                    byte[] bytes = System.Text.Encoding.Default.GetBytes(ret);
                                    // Writes the walk text to a file named by the IP with dots
                                    // turned into underscores, so a.b.c.d is stored as a_b_c_d
                                    // under local_store_path. An existing file for that IP is
                                    // replaced.
                                    System.IO.File.WriteAllText(local_store_path + "/" + host_ip.Replace(".", "_"), ret);

                                    Console.WriteLine("Store walk data for host: " + host + "(" + host_mac + ") in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID);
                                    SystemHelper.log(unique_tick_id + " " + host_ip +"("+ host_mac + ") Store Walk Data " + data_scope, "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID +" cnt: "+cnt.ToString());


                                    return "OK";
                                }
                                catch (Exception exx)
                                {
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk to PAT Cloud" + host, exx.ToString());
                                }


                            }

                        }
                        catch (Exception exx)
                        {
                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, exx.ToString());
                        }
                    }
                    else
                    {
                        SystemHelper.log(unique_tick_id + " " + host_ip + " return", host_ip + " " + cnt.ToString() + " " + deep.ToString());
                    }
                    // Recursive calls hand their accumulated text back here for the caller to
                    // keep. The top-level call also ends here when the text is empty or storing
                    // threw.
                    return ret;
                }
                catch (Exception ex)
                {
                    SystemHelper.log(host_ip, cnt.ToString() + " " + ex.ToString());
                }

            }
            catch (Exception ex)
            {
                SystemHelper.log(host_ip, cnt.ToString() + " " + ex.ToString());
            }
            SystemHelper.log(host_ip+" no ret data", host+" "+thread_name);
            // Reached only when an exception escaped the walk, after it was logged. The gathered
            // text is dropped.
            return "ERROR";
        }


    }
}
