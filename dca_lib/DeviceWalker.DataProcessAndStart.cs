/*
 * Collects data from a list of network devices in parallel batches, and builds the SOAP bindings
 * used to report to the remote service. dataProcess gets a per-device item list, either from the
 * getConfig3 reply or from custom_data_scope. It runs fetch_data for each address on up to
 * MAX_THREADS threads at a time, then sends a process_done message. dataProcessOffline does the
 * same from the DeviceTypes section of license.lic, through getDeviceTypesOffline and the
 * getDeviceType helpers, and never calls the service. startservice and startconsole check the
 * service with echo_echo before running OnTimedEvent directly, startconsoleOffline loads offline
 * configuration first, and getBinding and getCustomBinding take proxy and authentication settings
 * from the PATDCA section of license.lic.
 */
using System;
using System.Timers;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;
using System.Linq;
// SOAP
using System.ServiceModel;
using FenviTo;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        #region "VARIABLES"
        //Timers
        System.Timers.Timer aTimer = new System.Timers.Timer();
        #endregion

        #region "PROCESSING"
        /// <summary>
        /// Runs one collection pass for the scope named by data. Its work is a side effect:
        /// fetch_data is called once for each entry of configuration.ip_addresses, and the method
        /// returns only after every thread has been joined and the process_done send was attempted.
        /// It returns early, with no fetch and no process_done message, when the config reply is
        /// null or not a DATA action, or when oids stays empty. The address lists are indexed in
        /// parallel, so ip_addresses_mac, ip_addresses_id and ip_addresses_dt_id must be at least
        /// as long as ip_addresses on the non-custom path.
        /// </summary>
        private static void dataProcess(DCAData configuration, String data, int tick, string unique_tick_id)
        {
            SystemHelper.log("dataProcess start", data + " " + unique_tick_id.ToString());
            System.Console.WriteLine("dataProcess start " + data);
            // One slot per concurrent worker. The array is reused for every batch, so slot j holds
            // the thread started for address i2 + j in the current batch.
            Thread[] paraller_jobs = new Thread[MAX_THREADS];
            //Devices
            List<String> oids = new List<string>();

            // The literal "custom" selects the locally configured scope. Any other value is sent
            // to the service as the scope name, and the reply decides what each device is asked
            // for.
            if (!data.Equals("custom"))
            {
                // The device type ids of all addresses are sent as one string joined with ", ",
                // e.g. ["12", "40"] becomes "12, 40".
                PPSReply reply_cfg = getStub().getConfig3(configuration.dca_data, data, String.Join(", ", configuration.ip_addresses_dt_id.ToArray()), configuration.server_id);

                // Both failure cases end the pass before any thread starts, so no process_done
                // message is sent for them.
                if (reply_cfg == null)
                {
                    SystemHelper.log("dataProcess 1 " + data, "No reply from PAT Cloud");
                    return;
                }
                else if (reply_cfg.ppAction != "DATA")
                {
                    SystemHelper.log("dataProcess 2 " + data, "No reply from PAT Cloud");
                    return;
                }
                else
                {
                    System.Console.WriteLine("fetching data from " + configuration.ip_addresses.Count + " ip adresse(s)");
                    System.Console.WriteLine("IPs:" + String.Join(", ", configuration.ip_addresses.ToArray()));

                    // Splits the reply payload into blocks on the literal ";D;", e.g. "a|b;D;c"
                    // gives ["a|b", "c"]. StringSplitOptions.None keeps empty blocks.
                    String[] temp_scopes = reply_cfg.ppPPData_ext2.Split(new string[] { ";D;" }, StringSplitOptions.None);
                    // Builds oids in address order, so oids[i] is meant to pair with
                    // ip_addresses[i] when the threads are started below.
                    for (int i = 0; i < configuration.ip_addresses.Count; i++)
                    {
                        bool found_oids = false;
                        try
                        {
                            // An address with an empty device type id is not matched against the
                            // reply, and it receives an empty entry from the not-found branch.
                            if (configuration.ip_addresses_dt_id[i] != "")
                            {
                                // Each block is read as a '|'-separated list of entries. The first
                                // ';' field of an entry is a device type id, and the second is the
                                // comma-separated list later split for fetch_data. The break below
                                // only leaves the entry loop, so the remaining blocks are still
                                // scanned.
                                for (int j = 0; j < temp_scopes.Length; j++)
                                {
                                    List<String> temp = getList(temp_scopes[j], '|');
                                    if (temp.Count >= 1)
                                    {
                                        for (int k = 0; k < temp.Count; k++)
                                        {
                                            List<String> temp_splited = getList(temp[k], ';');
                                            if (temp_splited.Count >= 1) 
                                            {
                                                // Both sides are trimmed before comparing, so "12 "
                                                // in the reply matches " 12" in the configuration.
                                                if (temp_splited[0].Trim() == configuration.ip_addresses_dt_id[i].Trim())
                                                {
                                                    // When the matching entry has fewer than two fields,
                                                    // the list indexer throws and control goes to the
                                                    // catch below.
                                                    oids.Add(temp_splited[1].Trim());
                                                    found_oids = true;
                                                    break;
                                                }
                                            }
                                                
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e1) 
                        {
                            // The failure is logged with the address and the loop moves on to the
                            // next address. The not-found check below still gives this address an
                            // empty entry, unless a match had already been added.
                            SystemHelper.log("dataProcess oids", configuration.ip_addresses[i] + " " + e1.Message);
                        }
                        // An unmatched address still gets an entry, an empty string, so that later
                        // addresses do not shift onto its slot.
                        if (!found_oids)
                        {
                            oids.Add("");
                        }
                    }
                }
            }
            else
            {
                System.Console.WriteLine("fetching data from " + configuration.ip_addresses.Count + " ip adresse(s)");
                // custom_data_scope is shared static state. When it is unset it is assigned
                // DCAData.ISPRINTER_DEF, and that value persists for later passes.
                if (custom_data_scope == null)
                {
                    custom_data_scope = DCAData.ISPRINTER_DEF;
                }
                SystemHelper.log("custom data scope", custom_data_scope);
                // Every address receives the same scope string.
                for (int i = 0; i < configuration.ip_addresses.Count; i++)
                {
                    oids.Add(custom_data_scope);
                }
            }

            SystemHelper.log("dataProcess starting count:", configuration.ip_addresses.Count + " data: " + data);
            // Each branch adds at least one entry per address, so oids is empty only when there
            // are no addresses. Returning here also skips the process_done message.
            if (oids.Count == 0)
            {
                SystemHelper.log("dataProcess", "empty oids " + data);
                return;
            }

            // i2 is the index of the first address in the current batch. Example with MAX_THREADS
            // = 10 and 25 addresses: batches cover indices 0-9, 10-19 and 20-24. After the last
            // join loop j is 5, so i2 becomes 25 and the loop ends.
            int i2 = 0;
            while (i2 < configuration.ip_addresses.Count)
            {
                int j = 0;
                // Stops at MAX_THREADS threads or at the end of the address list, whichever comes
                // first.
                for (j = 0; j < MAX_THREADS && (i2 + j) < configuration.ip_addresses.Count; j++)
                {
                    // These are fresh empty locals for each worker. Its lambda captures them as
                    // the initial host name, MAC, description and total.
                    String f_host_hostname = "";
                    String f_host_mac = "";
                    String f_host_description = "";
                    String f_host_total = "";
                    
                    if (data.Equals("custom"))
                    {
                        // k1 and k2 copy the loop variables because the lambda runs later on
                        // another thread. Capturing j or i2 directly would read whatever values
                        // they hold when the thread executes, and by then the loop may have
                        // advanced them.
                        var k1 = j;
                        var k2 = i2;
                        ThreadStart ts = () =>
                        {
                            // On the custom path no MAC is passed (null), and "0" is passed
                            // instead of an address id. The scope string is split on commas into
                            // the item list.
                            fetch_data((k1).ToString(),
                                   unique_tick_id,
                                    configuration.ip_addresses[k2 + k1].ToString(),
                                    null,
                                    configuration.snmp_version,
                                    getSAParam(configuration),
                                    configuration.community_name,
                                    configuration.port,
                                    configuration.timeout,
                                    configuration.retry,
                                    configuration,
                                    configuration.dca_data,
                                    configuration.stub,
                                    configuration.is_printer_oids,
                                    getList(oids[k2 + k1], ','),
                                    f_host_hostname,
                                    f_host_description,
                                    configuration.ip_addresses[k2 + k1].ToString(),
                                    f_host_mac,
                                    f_host_total,
                                    data,
                                    "0");
                        };
                        paraller_jobs[j] = new Thread(ts);
                    }
                    else
                    {
                        var k1 = j;
                        var k2 = i2;
                        ThreadStart ts = () =>
                        {
                            // On the configured path the worker receives the address's MAC and its
                            // ip_addresses_id entry, both read at index k2 + k1 inside the thread.
                            fetch_data((k1).ToString(),
                                   unique_tick_id,
                                    configuration.ip_addresses[k2 + k1].ToString(),
                                    configuration.ip_addresses_mac[k2 + k1].ToString(),
                                    configuration.snmp_version,
                                    getSAParam(configuration),
                                    configuration.community_name,
                                    configuration.port,
                                    configuration.timeout,
                                    configuration.retry,
                                    configuration,
                                    configuration.dca_data,
                                    configuration.stub,
                                    configuration.is_printer_oids,
                                    getList(oids[k2 + k1], ','),
                                    f_host_hostname,
                                    f_host_description,
                                    configuration.ip_addresses[k2 + k1].ToString(),
                                    f_host_mac,
                                    f_host_total,
                                    data,
                                    configuration.ip_addresses_id[k2 + k1]);
                        };
                        paraller_jobs[j] = new Thread(ts);
                    }

                    paraller_jobs[j].Start();
                    // The 50 ms pause staggers thread starts within a batch, so a full batch needs
                    // at least MAX_THREADS × 50 ms just to launch.
                    Thread.Sleep(50);
                }
                // Joins exactly the threads started above, using the same bound. The next batch
                // starts only after all of them finish, and j ends equal to the batch size.
                for (j = 0; j < MAX_THREADS && (i2 + j) < configuration.ip_addresses.Count; j++)
                {
                    paraller_jobs[j].Join();
                }
                i2 = i2 + j;
            }

            SystemHelper.log("dataProcess end", data + " " + tick.ToString());
            System.Console.WriteLine("dataProcess end " + data);
            // Send to pat cloud
            try
            {
                // Runs after all batches are done. The send goes through configuration.stub rather
                // than getStub, and any exception is only logged.
                PPSMultiData data_mlt = new PPSMultiData();
                PPSAdditional additional = new PPSAdditional();
                // Id is sent empty, serial number and device id come from dca_data, and ppArgs
                // carries the scope name of this pass.
                data_mlt.Id = "";
                data_mlt.ppSerial_number = configuration.dca_data.ppSerial_number;
                data_mlt.ppDevice_ID = configuration.dca_data.ppDevice_ID;
                data_mlt.ppAction = "process_done";
                data_mlt.ppArgs = data;
                configuration.stub.Send_data(configuration.dca_data, data_mlt, additional, "", null, getUUID(configuration.dca_data.Id));

            }
            catch (Exception e)
            {
                SystemHelper.log("process_done", e.ToString());
            }
        }

        /// <summary>
        /// Offline counterpart of dataProcess. The item list for each address comes from
        /// license.lic through getDeviceTypesOffline, workers call fetch_dataOffline without a
        /// service client, and no process_done message is sent at the end. Batching, the 50 ms
        /// stagger and the joins work exactly as in dataProcess.
        /// </summary>
        private static void dataProcessOffline(DCAData configuration, String data, int tick, string unique_tick_id)
        {
            SystemHelper.log("dataProcessOffline start", data + " " + unique_tick_id.ToString());
            System.Console.WriteLine("dataProcessOffline start " + data);
            Thread[] paraller_jobs = new Thread[MAX_THREADS];
            //Devices
            List<String> oids = new List<string>();

            // Returns one string per address, in address order, so resultOfLookupDeviceTypes[i]
            // belongs to ip_addresses[i].
            String[] resultOfLookupDeviceTypes = getDeviceTypesOffline(configuration.dca_data, data, configuration.ip_addresses, configuration.ip_addresses_dt_id, configuration.server_id);

            System.Console.WriteLine("fetching data from " + configuration.ip_addresses.Count + " ip adresse(s)");
            System.Console.WriteLine("IPs:" + String.Join(", ", configuration.ip_addresses.ToArray()));
            System.Console.WriteLine("DeviceTypeIds:" + String.Join(", ", configuration.ip_addresses_dt_id.ToArray()));

            for (int i = 0; i < configuration.ip_addresses.Count; i++)
            {
                // An exception for an address is swallowed without logging, and no entry is added
                // for that address.
                try
                {
                    if (resultOfLookupDeviceTypes[i] != "")
                    {
                        // License values separate items with ";DD;" or ";D;", and both are turned
                        // into commas for the getList(…, ',') split below. Example: "a;D;b;DD;c"
                        // first becomes "a;D;b,c", then "a,b,c".
                        oids.Add(resultOfLookupDeviceTypes[i].Trim().Replace(";DD;", ",").Replace(";D;", ","));
                    }
                    else
                    {
                        oids.Add("");
                    }
                }
                catch (Exception e1)
                {
                }
            }

            SystemHelper.log("dataProcessOffline starting count:", configuration.ip_addresses.Count + " data: " + data);
            // Returns without starting any thread when no entry was added, as with an empty
            // address list.
            if (oids.Count == 0)
            {
                SystemHelper.log("dataProcessOffline", "empty oids " + data);
                return;
            }

            int i2 = 0;
            while (i2 < configuration.ip_addresses.Count)
            {
                int j = 0;
                for (j = 0; j < MAX_THREADS && (i2 + j) < configuration.ip_addresses.Count; j++)
                {
                    String f_host_hostname = "";
                    String f_host_mac = "";
                    String f_host_description = "";
                    String f_host_total = "";

                    // k1 and k2 freeze the slot and the batch start for the lambda, for the same
                    // reason as in dataProcess.
                    var k1 = j;
                    var k2 = i2;
                    ThreadStart ts = () =>
                    {
                        // The offline worker receives the MAC list entry and, as its last
                        // argument, the device type id rather than the address id.
                        fetch_dataOffline((k1).ToString(),
                                unique_tick_id,
                                configuration.ip_addresses[k2 + k1].ToString(),
                                configuration.ip_addresses_mac[k2 + k1].ToString(),
                                configuration.snmp_version,
                                getSAParam(configuration),
                                configuration.community_name,
                                configuration.port,
                                configuration.timeout,
                                configuration.retry,
                                configuration,
                                configuration.dca_data,
                                configuration.is_printer_oids,
                                getList(oids[k2 + k1], ','),
                                f_host_hostname,
                                f_host_description,
                                configuration.ip_addresses[k2 + k1].ToString(),
                                f_host_mac,
                                f_host_total,
                                data,
                                configuration.ip_addresses_dt_id[k2 + k1]);
                    };
                    paraller_jobs[j] = new Thread(ts);


                    paraller_jobs[j].Start();
                    Thread.Sleep(50);
                }
                // The next batch starts only after every thread of this one has been joined.
                for (j = 0; j < MAX_THREADS && (i2 + j) < configuration.ip_addresses.Count; j++)
                {
                    paraller_jobs[j].Join();
                }
                i2 = i2 + j;
            }

            SystemHelper.log("dataProcessOffline end", data + " " + tick.ToString());
            System.Console.WriteLine("dataProcessOffline end " + data);
        }



        /// <summary>
        /// Chooses the lookup method from the "type" key in the DeviceTypes section of license.lic,
        /// then resolves one string per address. Type "1" gives every address the same scope-based
        /// list. Type "2" looks up by device type id, and type "3" by scope and device type id,
        /// falling back to the "2" lookup. A missing or other type gives every address
        /// DEFAULT_DATA_SCOPE_OIDS. The returned array has ip_addresses.Count elements, each
        /// trimmed.
        /// </summary>
        private static string[] getDeviceTypesOffline(PPSPrinterServerData pPSPrinterServerData, string data_scope, List<String> ip_addresses, List<string> ip_addresses_dt_id, int server_id)
        {
            String type = "";
            String source = "";
            //Check for License file for DeviceTypes
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (licenseFileIni.SectionExists("DeviceTypes"))
            {
                if (licenseFileIni.KeyExists("type", "DeviceTypes"))
                {
                    type = licenseFileIni.Read("type", "DeviceTypes").Trim();
                    SystemHelper.log("getDeviceTypesOffline type:", type);

                }
                else
                {
                    SystemHelper.log("getDeviceTypesOffline", "type in DeviceTypes section not found inside license file");
                }
                if (licenseFileIni.KeyExists("source", "DeviceTypes"))
                {
                    source = licenseFileIni.Read("source", "DeviceTypes").Trim();
                    SystemHelper.log("getDeviceTypesOffline source:", source);
                }
            }
            else
            {
                SystemHelper.log("getDeviceTypesOffline", "DeviceTypes section not found inside license file");
            }
            // Sized to the address count. ip_addresses_dt_id is read with the same index, so for
            // types 2 and 3 it must be at least that long.
            String[] oids = new String[ip_addresses.Count];

            for (int i = 0; i < oids.Length; i++)
            {
                // type is read once above, so every address follows the same branch and only the
                // lookup key changes per address.
                if (type.Equals("1"))
                {
                    oids[i] = getDeviceTypeV1(type, data_scope).Trim();
                }
                else if (type.Equals("2"))
                {
                    oids[i] = getDeviceTypeV2(ip_addresses[i], data_scope, ip_addresses_dt_id[i]).Trim();
                }
                else if (type.Equals("3"))
                {
                    oids[i] = getDeviceTypeV3(ip_addresses[i], data_scope, ip_addresses_dt_id[i]).Trim();
                }
                else
                {
                    SystemHelper.log("getDeviceTypesOffline", "value type is not recognized, use DEFAULT_DATA_SCOPE_OIDS instead");
                    // Reached when the DeviceTypes section or its type key is missing, or when the
                    // value is not "1", "2" or "3".
                    oids[i] = DEFAULT_DATA_SCOPE_OIDS.Trim();
                }
            }

            return oids;
        }

        /// <summary>
        /// Looks up the fixed key "device_type_id_nf" in DeviceTypes, and uses the address only in
        /// the log line. Returns DEFAULT_DATA_SCOPE_OIDS when the section or the key is missing.
        /// </summary>
        private static String getDeviceTypeV0(String ip_address)
        {
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            String data_scope_id = "nf";
            if (licenseFileIni.SectionExists("DeviceTypes") && licenseFileIni.KeyExists("device_type_id_" + data_scope_id.Trim(), "DeviceTypes"))
            {
                return licenseFileIni.Read("device_type_id_" + data_scope_id.Trim(), "DeviceTypes");
            }
            else
            {
                SystemHelper.log("getDeviceTypeV0 lookup oids not found for ip address: ", ip_address + " device type xml id: device_type_xml_id_" + data_scope_id + " full walk will be used instead");
            }

            return DEFAULT_DATA_SCOPE_OIDS;
        }

        /// <summary>
        /// Resolves a list by scope alone. It tries "data_scope_" plus the trimmed scope first
        /// (scope "toner" gives key "data_scope_toner"), then the "default_data_scope_oids" key,
        /// then DEFAULT_DATA_SCOPE_OIDS.
        /// </summary>
        private static String getDeviceTypeV1(String type, String datascope)
        {
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (licenseFileIni.SectionExists("DeviceTypes"))
            {
                if (licenseFileIni.KeyExists("data_scope_" + datascope.Trim(), "DeviceTypes"))
                {
                    return licenseFileIni.Read("data_scope_" + datascope.Trim(), "DeviceTypes");
                }
                else if (licenseFileIni.KeyExists("default_data_scope_oids", "DeviceTypes"))
                {
                    return licenseFileIni.Read("default_data_scope_oids", "DeviceTypes");
                }
            }
            return DEFAULT_DATA_SCOPE_OIDS;
        }

        /// <summary>
        /// Looks up "device_type_id_" plus the trimmed device type id, so id "17" gives
        /// "device_type_id_17". On a miss it returns DEFAULT_DATA_SCOPE_OIDS with ";D;1.3.6."
        /// appended. dataProcessOffline turns that ";D;" into a comma, so the worker gets the
        /// default items plus one more.
        /// </summary>
        private static String getDeviceTypeV2(String ip_address, String data_scope, String device_type_xml_id)
        {
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (licenseFileIni.SectionExists("DeviceTypes") && licenseFileIni.KeyExists("device_type_id_" + device_type_xml_id.Trim(), "DeviceTypes"))
            {
                return licenseFileIni.Read("device_type_id_" + device_type_xml_id.Trim(), "DeviceTypes");
            }
            else
            {
                SystemHelper.log("getDeviceTypeV2 lookup oids not found for ip address: ", ip_address + " device type xml id: device_type_xml_id_" + device_type_xml_id + " datascope: " + data_scope + " full walk will be used instead");
            }

            return DEFAULT_DATA_SCOPE_OIDS + ";D;1.3.6.";
        }

        /// <summary>
        /// Tries the most specific key first: "device_type_id_" + scope + "_" + id, so scope
        /// "toner" and id "17" give "device_type_id_toner_17". On a miss it logs and delegates to
        /// getDeviceTypeV2. The chain is therefore the scope-and-type key, then the type-only key,
        /// then the default with the extra segment.
        /// </summary>
        private static String getDeviceTypeV3(String ip_address, String data_scope, String device_type_xml_id)
        {
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (licenseFileIni.SectionExists("DeviceTypes") && licenseFileIni.KeyExists("device_type_id_" + data_scope.Trim() + "_" + device_type_xml_id.Trim(), "DeviceTypes"))
            {
                return licenseFileIni.Read("device_type_id_" + data_scope.Trim() + "_" + device_type_xml_id.Trim(), "DeviceTypes");
            }
            else
            {
                SystemHelper.log("getDeviceTypeV3 lookup oids not found for ip address: ", ip_address + " device type xml id: device_type_xml_id_" + device_type_xml_id + " datascope: " + data_scope + " full walk will be used instead");
            }

            return getDeviceTypeV2(ip_address, data_scope, device_type_xml_id);
        }

        /// <summary>
        /// Uses the same type-only key as getDeviceTypeV2. A miss falls back to getDeviceTypeV0 and
        /// its fixed "nf" key, not to the extended default.
        /// </summary>
        private static String getDeviceTypeV4(String ip_address, String device_type_xml_id)
        {
            IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            if (licenseFileIni.SectionExists("DeviceTypes") && licenseFileIni.KeyExists("device_type_id_" + device_type_xml_id.Trim(), "DeviceTypes"))
            {
                return licenseFileIni.Read("device_type_id_" + device_type_xml_id.Trim(), "DeviceTypes");
            }
            else
            {
                SystemHelper.log("getDeviceTypeV4 lookup oids not found for ip address: ", ip_address + " device type xml id: device_type_xml_id_" + device_type_xml_id + " full walk will be used instead");
            }

            return getDeviceTypeV0(ip_address);
        }
        #endregion

        #region "CTOR"
        /// <summary>
        /// Each instance calls setMainFolderPath on construction. Every license.lic path in this
        /// class is built from MAIN_FOLDER_PATH.
        /// </summary>
        public DeviceWalker()
        {
            setMainFolderPath();
        }
        #endregion

        #region "START STOP SERVICE"
        /// <summary>
        /// Tests the service with echo_echo, logging a failure but continuing anyway. It then runs
        /// OnTimedEvent once, directly, with a null sender and null arguments. Exceptions from
        /// OnTimedEvent are logged under "timer" and do not escape.
        /// </summary>
        public void startservice()
        {
            SystemHelper.log("MAIN_FOLDER_PATH", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
            SystemHelper.log("startservice", "start");
           
            try
            {
                //Test connection to PAT Cloud server
                try
                {
                    String connection = getStub().echo_echo();
                    SystemHelper.log("Communication with to PAT Cloud", connection);
                }
                catch (Exception e1)
                {
                    SystemHelper.log("Connecting to PAT Cloud", e1.ToString());
                }

                OnTimedEvent(null, null);
            }
            catch (Exception e)
            {
                SystemHelper.log("timer", e.ToString());
            }
            SystemHelper.log("startservice", "end");

        }

        public void startconsoleOffline()
        {
            // OFFLINE_MODE is set before getConfigurationDataOffline and OnTimedEvent run, so both
            // execute with the flag already true. This path makes no service check.
            OFFLINE_MODE = true;
            SystemHelper.log("MAIN_FOLDER_PATH", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
            SystemHelper.log("startconsoleOffline", "start");

            try
            {
                getConfigurationDataOffline();
                OnTimedEvent(null, null);
            }
            catch (Exception e)
            {
                SystemHelper.log("timer", e.ToString());
            }
            SystemHelper.log("startconsoleOffline", "end");
        }

        /// <summary>
        /// Prints a diagnostic report to the console and the log. It covers the base directory, the
        /// serial number and ID from registerService, and the key from the PATDCA section of
        /// license.lic. It also covers the endpoint address, binding, contract and state of the
        /// service client, plus the echo reply. Each step has its own try block, so a failing step
        /// prints an error line and the next step still runs.
        /// </summary>
        public void startpatdcaping()
        {
            try
            {
                try
                {
                    System.Console.WriteLine("BaseDirectory: " + AppDomain.CurrentDomain.BaseDirectory.ToString());
                    SystemHelper.log("BaseDirectory", AppDomain.CurrentDomain.BaseDirectory.ToString());
                }
                catch (Exception e1)
                {
                    System.Console.WriteLine("ERROR BaseDirectory " + e1.ToString());
                }

                //Test read config
                try
                {
                    System.Console.WriteLine("Read configuration");
                    PrinterRecord reply = registerService();
                    // A null reply from registerService is reported as a missing config file.
                    // Otherwise data1 and data2 are printed as the serial number and the ID.
                    if (reply == null)
                    {
                        System.Console.WriteLine("Config file is NOT found!");
                    }
                    else
                    {
                        System.Console.WriteLine("SerialNumber:" + reply.data1.ToString());
                        SystemHelper.log("SerialNumber", reply.data1.ToString());
                        System.Console.WriteLine("ID:" + reply.data2.ToString());
                        SystemHelper.log("ID", reply.data2.ToString());

                    }



                }
                catch (Exception e1)
                {
                    System.Console.WriteLine("ERROR Read Config " + e1.ToString());
                }

                //LICENSE
                try
                {
                    // Read license file
                    System.Console.WriteLine("Read license");

                    System.Console.WriteLine("License file:" + SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    SystemHelper.log("license file", SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");

                    IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    System.Console.WriteLine("Reseller ID:" + licenseFileIni.Read("key", "PATDCA"));
                    SystemHelper.log("Reseller ID", licenseFileIni.Read("key", "PATDCA"));
                }
                catch (Exception e1)
                {
                    System.Console.WriteLine("ERROR Read Lincese " + e1.ToString());
                }

                // Test connection to PAT Cloud server
                try
                {
                    System.Console.WriteLine("Connecting to PAT Cloud");
                    Service2Client stub = getStub();
                    System.Console.WriteLine("PAT Cloud server url: " + stub.Endpoint.Address.Uri.ToString());
                    SystemHelper.log("PAT Cloud server url", stub.Endpoint.Address.Uri.ToString());
                    System.Console.WriteLine("PAT Cloud binding: " + stub.Endpoint.Binding.Name.ToString());
                    SystemHelper.log("PAT Cloud binding", stub.Endpoint.Binding.Name.ToString());
                    System.Console.WriteLine("PAT Cloud contract: " + stub.Endpoint.Contract.Name.ToString());
                    SystemHelper.log("PAT Cloud contract", stub.Endpoint.Contract.Name.ToString());
                    System.Console.WriteLine("PAT Cloud state: " + stub.State.ToString());
                    SystemHelper.log("PAT Cloud state", stub.State.ToString());

                    String connection = stub.echo_echo();
                    SystemHelper.log("Communication with to PAT Cloud", connection);
                    // The raw echo text goes to the log, while the console shows it with "true"
                    // replaced by "OK".
                    System.Console.WriteLine("Communication to PAT Cloud: " + connection.Replace("true", "OK"));
                }
                catch (Exception e1)
                {
                    System.Console.WriteLine("ERROR Check PAT Cloud access " + e1.ToString());
                }
            }

            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// started_as_console is set before anything else runs. Unlike startservice, OnTimedEvent
        /// runs only when echo_echo succeeds. An exception from either call is printed, and the
        /// method then blocks the calling thread for 30 seconds before returning.
        /// </summary>
        public void startconsole()
        {
            started_as_console = true;
            SystemHelper.log("MAIN_FOLDER_PATH", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
            System.Console.WriteLine(SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
            SystemHelper.log("startconsole", "start");
            try
            {
                //Test connection to PAT Cloud server
                try
                {
                    System.Console.WriteLine("Connecting to PAT Cloud");
                    String connection = getStub().echo_echo();
                    SystemHelper.log("Communication with to PAT Cloud", connection);
                    System.Console.WriteLine("Communication to PAT Cloud: " + connection.Replace("true", "OK"));

                    OnTimedEvent(null, null);
                }
                catch (Exception e1)
                {
                    SystemHelper.log("Connecting to PAT Cloud", e1.ToString());
                    System.Console.WriteLine("Communication with to PAT Cloud: ERROR ");
                    System.Console.WriteLine(e1.ToString());
                    Thread.Sleep(30000);
                }
            }
            catch (Exception e)
            {
                SystemHelper.log("timer", e.ToString());
            }
            SystemHelper.log("startconsole", "end");
        }

        /// <summary>
        /// Returns the echo_echo reply on success and the exception text on failure. Callers get a
        /// string either way and must inspect its content to tell the two cases apart.
        /// </summary>
        public String checkFenviToConnection()
        {
            //Test connection to PAT Cloud server
            try
            {
                FenviTo.Service2Client stub = getStub();
                String connection = stub.echo_echo();
                SystemHelper.log("PARDCAPulse Communication with to PAT Cloud", connection);
                return connection;
            }
            catch (Exception e1)
            {
                SystemHelper.log("PARDCAPulse Connecting to PAT Cloud", e1.ToString());
                return e1.ToString();
            }
        }
        #endregion

        #region "PAT Cloud connection"
        /// <summary>
        /// Builds a BasicHttpBinding with a 900000-byte receive limit. Proxy and credential
        /// settings are read from the PATDCA section of license.lic but applied only when
        /// ProxyAddress is non-empty. Without a proxy address every other key in that section is
        /// ignored. Any exception, for example from a malformed proxy URI, is logged, and the
        /// binding is returned with whatever settings were applied before it.
        /// </summary>
        static BasicHttpBinding getBinding()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            //Max size
            try
            {
                binding.MaxReceivedMessageSize = 900000;

                //Read proxy reletar data from license file
                Boolean BypassProxyOnLocal = false;
                Boolean UseDefaultWebProxy = false;
                String ProxyAddress = "";
                Boolean TransportWithMessageCredential = false;
                String HttpClientCredentialType = "";
                String HttpProxyCredentialType = "";
                // A missing license file leaves every setting at its default, so the binding gets
                // only the receive limit.
                if (System.IO.File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
                {
                    IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    if (licenseFileIni.SectionExists("PATDCA"))
                    {
                        // Boolean keys count as true only when their text equals "true", ignoring
                        // case. Any other value keeps false.
                        if (licenseFileIni.KeyExists("BypassProxyOnLocal", "PATDCA"))
                            if (licenseFileIni.Read("BypassProxyOnLocal", "PATDCA").ToLower().Equals("true"))
                                BypassProxyOnLocal = true;
                        if (licenseFileIni.KeyExists("UseDefaultWebProxy", "PATDCA"))
                            if (licenseFileIni.Read("UseDefaultWebProxy", "PATDCA").ToLower().Equals("true"))
                                UseDefaultWebProxy = true;
                        if (licenseFileIni.KeyExists("ProxyAddress", "PATDCA"))
                            ProxyAddress = licenseFileIni.Read("ProxyAddress", "PATDCA");
                        if (licenseFileIni.KeyExists("TransportWithMessageCredential", "PATDCA"))
                            if (licenseFileIni.Read("TransportWithMessageCredential", "PATDCA").ToLower().Equals("true"))
                                TransportWithMessageCredential = true;
                        if (licenseFileIni.KeyExists("HttpClientCredentialType", "PATDCA"))
                            HttpClientCredentialType = licenseFileIni.Read("HttpClientCredentialType", "PATDCA");
                        if (licenseFileIni.KeyExists("HttpProxyCredentialType", "PATDCA"))
                            HttpProxyCredentialType = licenseFileIni.Read("HttpProxyCredentialType", "PATDCA");
                    }


                }
                // An empty ProxyAddress is the not-configured state, which is also what a missing
                // file, section or key produces.
                if (!ProxyAddress.Equals(""))
                {
                    SystemHelper.log("proxy settings", BypassProxyOnLocal.ToString() + " " + UseDefaultWebProxy.ToString() + " " + ProxyAddress + " " + TransportWithMessageCredential.ToString() + " " + HttpProxyCredentialType + " " + HttpClientCredentialType);

                    binding.ProxyAddress = new Uri(ProxyAddress);
                    // Assigned only when true, so otherwise the binding keeps its own default.
                    if (BypassProxyOnLocal)
                        binding.BypassProxyOnLocal = BypassProxyOnLocal;
                    binding.UseDefaultWebProxy = UseDefaultWebProxy;
                    if (TransportWithMessageCredential)
                    {
                        // Credential types are applied only in TransportWithMessageCredential
                        // mode. Names must match exactly, including case, and "", "NA" or an
                        // unlisted name leave the binding's current type.
                        binding.Security.Mode = BasicHttpSecurityMode.TransportWithMessageCredential;
                        if (!HttpClientCredentialType.Equals("")
                            && !HttpClientCredentialType.Equals("NA"))
                        {
                            if (HttpClientCredentialType == "None")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.None;
                            else if (HttpClientCredentialType == "Basic")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Basic;
                            else if (HttpClientCredentialType == "Certificate")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Certificate;
                            else if (HttpClientCredentialType == "Digest")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Digest;
                            else if (HttpClientCredentialType == "InheritedFromHost")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.InheritedFromHost;
                            else if (HttpClientCredentialType == "Ntlm")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Ntlm;
                            else if (HttpClientCredentialType == "Windows")
                                binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Windows;
                        }

                        if (!HttpProxyCredentialType.Equals("")
                           && !HttpProxyCredentialType.Equals("NA"))
                        {
                            if (HttpProxyCredentialType == "None")
                                binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.None;
                            else if (HttpProxyCredentialType == "Basic")
                                binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Basic;
                            else if (HttpProxyCredentialType == "Digest")
                                binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Digest;
                            else if (HttpProxyCredentialType == "Ntlm")
                                binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Ntlm;
                            else if (HttpProxyCredentialType == "Windows")
                                binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Windows;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SystemHelper.log("getBinding PROXY", e.ToString());
            }
            return binding;
        }

        /// <summary>
        /// Builds a custom binding from a BasicHttpsBinding and edits its HTTPS transport element
        /// directly, with a 500000-byte receive limit. It reads the same PATDCA keys as getBinding
        /// except TransportWithMessageCredential, and maps credential names to
        /// System.Net.AuthenticationSchemes. It has no try block, so a malformed ProxyAddress makes
        /// new Uri throw to the caller.
        /// </summary>
        static CustomBinding getCustomBinding()
        {
            CustomBinding binding = new CustomBinding(new BasicHttpsBinding());
            // Find returns the transport element that BasicHttpsBinding contributes. All later
            // settings change that element in place inside binding.
            HttpsTransportBindingElement tbe = binding.Elements.Find<HttpsTransportBindingElement>();
            tbe.MaxReceivedMessageSize = 500000;

            String ProxyAddress = "";
            String HttpClientCredentialType = "";
            String HttpProxyCredentialType = "";
            Boolean UseDefaultWebProxy = false;
            Boolean BypassProxyOnLocal = false;
            if (System.IO.File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
            {
                IniFile licenseFileIni = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                if (licenseFileIni.SectionExists("PATDCA"))
                {
                    if (licenseFileIni.KeyExists("BypassProxyOnLocal", "PATDCA"))
                        if (licenseFileIni.Read("BypassProxyOnLocal", "PATDCA").ToLower().Equals("true"))
                            BypassProxyOnLocal = true;
                    if (licenseFileIni.KeyExists("UseDefaultWebProxy", "PATDCA"))
                        if (licenseFileIni.Read("UseDefaultWebProxy", "PATDCA").ToLower().Equals("true"))
                            UseDefaultWebProxy = true;
                    if (licenseFileIni.KeyExists("ProxyAddress", "PATDCA"))
                        ProxyAddress = licenseFileIni.Read("ProxyAddress", "PATDCA");
                    if (licenseFileIni.KeyExists("HttpClientCredentialType", "PATDCA"))
                        HttpClientCredentialType = licenseFileIni.Read("HttpClientCredentialType", "PATDCA");
                    if (licenseFileIni.KeyExists("HttpProxyCredentialType", "PATDCA"))
                        HttpProxyCredentialType = licenseFileIni.Read("HttpProxyCredentialType", "PATDCA");
                }
            }
            // As in getBinding, nothing proxy-related is applied without a proxy address. This
            // includes UseDefaultWebProxy and BypassProxyOnLocal at the end of this block.
            if (ProxyAddress.Length > 0)
            {
                SystemHelper.log("c proxy settings", BypassProxyOnLocal + " " + UseDefaultWebProxy + " " + ProxyAddress + "   " + HttpProxyCredentialType + " " + HttpClientCredentialType);

                tbe.ProxyAddress = new Uri(ProxyAddress);
                if (!HttpClientCredentialType.Equals("")
                            && !HttpClientCredentialType.Equals("NA"))
                {
                    // "Certificate" and "InheritedFromHost" are accepted but change nothing, and
                    // "Windows" maps to IntegratedWindowsAuthentication. "Anonymous" and
                    // "Negotiate" are also accepted here, unlike in getBinding.
                    if (HttpClientCredentialType == "Anonymous")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                    else if (HttpClientCredentialType == "None")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.None;
                    else if (HttpClientCredentialType == "Basic")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.Basic;
                    else if (HttpClientCredentialType == "Certificate")
                    { }
                    else if (HttpClientCredentialType == "Digest")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.Digest;
                    else if (HttpClientCredentialType == "InheritedFromHost")
                    { }
                    else if (HttpClientCredentialType == "Ntlm")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.Ntlm;
                    else if (HttpClientCredentialType == "Windows")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.IntegratedWindowsAuthentication;
                    else if (HttpClientCredentialType == "Negotiate")
                        tbe.AuthenticationScheme = System.Net.AuthenticationSchemes.Negotiate;
                }

                if (!HttpProxyCredentialType.Equals("")
                      && !HttpProxyCredentialType.Equals("NA"))
                {
                    if (HttpProxyCredentialType == "Anonymous")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                    else if (HttpProxyCredentialType == "None")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.None;
                    else if (HttpProxyCredentialType == "Basic")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Basic;
                    else if (HttpProxyCredentialType == "Digest")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Digest;
                    else if (HttpProxyCredentialType == "Ntlm")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Ntlm;
                    else if (HttpProxyCredentialType == "Windows")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.IntegratedWindowsAuthentication;
                    else if (HttpProxyCredentialType == "Negotiate")
                        tbe.ProxyAuthenticationScheme = System.Net.AuthenticationSchemes.Negotiate;
                }

                // Both flags are assigned unconditionally inside this block, so a false value from
                // the file replaces the element's current setting.
                tbe.UseDefaultWebProxy = UseDefaultWebProxy;
                tbe.BypassProxyOnLocal = BypassProxyOnLocal;
            }
            return binding;
        }
        #endregion
    }
}
