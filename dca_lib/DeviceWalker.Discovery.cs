/*
 * Walks a list of IP addresses in batches of threads, one thread per address, and then reports the
 * result in one of two ways. The offline path merges devices gathered in offline_new_devices_found
 * into the OfflinePPSConfig section of license.lic, and the online path sends a "discovery_done"
 * action through the configuration's stub. The shared static printerDiscoveryStatus guards both
 * entry points: 0 means idle, 1 and 2 mean setup and walking, 3 means finishing, and -99 is
 * checked between batches to stop early. writeDCAConfig stores the device table as columns: each
 * column is a comma-separated string kept aligned by position with lookup_ip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using dca_lib;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using System.Buffers;
using Newtonsoft.Json;
using FenviTo;
using System.Text.Json;
using System.Threading;
using System.ServiceModel;
using System.Security.Authentication;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        /// <summary>
        /// Returns false at once while another discovery is running (status not 0). Otherwise it
        /// returns whether updateOfflineIPAddresses wrote new devices after every batch has been
        /// joined.
        /// </summary>
        public static bool printerDiscoveryProcessOffline(DCAData configuration, List<string> discovery_ip_addresses, string range)
        {
            if (printerDiscoveryStatus != 0)
            {
                SystemHelper.log("printerDiscoveryProcessOffline", "printerDiscoveryProcessOffline is still running");
                return false;
            }
            printerDiscoveryStatus = 1;
            // One slot per thread in a batch; the array is reused by every batch, because a batch
            // is fully joined before the next one fills the slots.
            System.Threading.Thread[] threads = new System.Threading.Thread[MAX_THREADS];

            full_walk_devices = new List<DeviceCommonData>();
            SystemHelper.log("printerDiscoveryProcessOffline start", "count:" + discovery_ip_addresses.Count.ToString() + " range:" + range);
            Console.WriteLine("printerDiscoveryProcessOffline ip count:" + discovery_ip_addresses.Count.ToString() + " range:" + range);
            printerDiscoveryStatus = 2;
            // Steps through the addresses one batch at a time. For example, with 25 addresses and
            // MAX_THREADS of 10, i takes 0, 10 and 20, and the last batch starts only 5 threads.
            for (int i = 0; i < discovery_ip_addresses.Count; i += MAX_THREADS)
            {

                for (int t = 0; t < MAX_THREADS && (i + t) < discovery_ip_addresses.Count; t++)
                {
                    // Empty starting values for the host fields handed to the walk; each thread
                    // gets its own copies.
                    string f_host_hostname = "";
                    string f_host_mac = "";
                    string f_host_description = "";
                    string f_host_location = "";
                    string f_host_total = "";
                    string f_host_state = "";
                    string f_host_error_state = "";
                    string f_host_device_name = "";
                    // Copies t and i + t into locals declared inside the loop body. C# shares one
                    // for-loop variable across iterations, so a lambda that captured t directly
                    // could read a later value once the thread ran.
                    int thread_index = t;
                    int ip_index = i + t;

                    threads[t] = new System.Threading.Thread(() => {
                        // Passes "1" where the online path passes unique_tick_id, and passes the
                        // address twice, once as the target and once as a host field.
                        fetch_full_walkOffline(thread_index.ToString(), "1", discovery_ip_addresses[ip_index].ToString(), configuration.snmp_version, getSAParam(configuration), configuration.community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, discovery_ip_addresses[ip_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, System.DateTime.Now, "all0");
                        return;
                    });
                    threads[t].Start();
                    // Spaces thread starts 50 ms apart, so a full batch takes at least
                    // (MAX_THREADS - 1) × 50 ms just to launch.
                    System.Threading.Thread.Sleep(50);
                }

                // Waits for every thread of this batch, so at most MAX_THREADS walks run at once
                // and the slots are free for the next batch.
                for (int t = 0; t < MAX_THREADS && (i + t) < discovery_ip_addresses.Count; t++)
                {
                    Console.WriteLine("thread join thread:" + t + " ip:" + discovery_ip_addresses[(i + t)].ToString());
                    threads[t].Join();
                }
                // The -99 stop request is seen only after a batch is joined, so the batch in
                // flight always completes.
                if (printerDiscoveryStatus == -99)
                {
                    break;
                }
            }
            printerDiscoveryStatus = 3;
            
            // Status stays 3 while results are written; updateOfflineIPAddresses catches its own
            // exceptions, so the reset to 0 below is reached.
            bool testresults = updateOfflineIPAddresses();
            printerDiscoveryStatus = 0;
            Console.WriteLine("printerDiscoveryProcessOffline done");
            return testresults;
        }
        /// <summary>
        /// Returns true only when there are pending devices and the merge and write finish without
        /// throwing. On an exception it logs and returns false, and the list keeps its entries for
        /// a later call.
        /// </summary>
        public static bool updateOfflineIPAddresses()
        {
            try
            {
                if (offline_new_devices_found.Count > 0)
                {
                    for (int t = 0; t < offline_new_devices_found.Count; t++)
                    {
                        Console.WriteLine("found devices: " + (t + 1).ToString() + " " + offline_new_devices_found[t].host_ip + " " + offline_new_devices_found[t].host_mac + " " + offline_new_devices_found[t].host_description + " " + offline_new_devices_found[t].ExtraField6 + " " + offline_new_devices_found[t].ExtraField7 + " " + offline_new_devices_found[t].host_total.ToString());
                        SystemHelper.log("updateOfflineIPAddresses", (t + 1).ToString() + " " + offline_new_devices_found[t].host_ip + " " + offline_new_devices_found[t].host_mac + " " + offline_new_devices_found[t].host_description + " " + offline_new_devices_found[t].ExtraField6 + " " + offline_new_devices_found[t].ExtraField7 + " " + offline_new_devices_found[t].host_total.ToString());
                    }
                    // The pending list is replaced only after the write returns, so a failed write
                    // leaves the devices queued.
                    writeDCAConfig(readPPSConfigOffline(), offline_new_devices_found);
                    offline_new_devices_found = new List<DeviceCommonData>();
                    return true;
                }
                else
                {
                    Console.WriteLine("updateOfflineIPAddresses offline_new_devices_found: no new devices found");
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log("updateOfflineIPAddresses", ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Maps null or whitespace-only text to "NF". For example, "  " gives "NF", while " x " is
        /// returned untrimmed.
        /// </summary>
        static string naifempty(string value)
        {
            if (value == null) return "NF";
            if(value.Trim().Equals("")) return "NF";
            return value;
        }
        /// <summary>
        /// Merges the discovered devices into the offline PPS configuration and writes it back.
        /// tags and values are parallel semicolon lists: tag k names column k, and value k holds
        /// that column's comma-separated cells, where cell j describes the device whose address is
        /// lookup_ip[j].
        /// </summary>
        public static void writeDCAConfig(PPSConfig dca_config, List<DeviceCommonData> new_devices_found)
        {
            List<string> tags = new List<string>();

            List<string> values = new List<string>();

            int tag_id_lookup_ip = -1;
            int tag_id_lookup_id = -1;
            int tag_id_lookup_dt_id = -1;

            int tag_id_lookup_mac = -1;
            int tag_id_wrapper_model_id = -1;
            int tag_id_dca_device_ids = -1;
            int tag_id_cpca_support = -1;
            int tag_id_serial_number = -1;
            int tag_id_lookup_dt_type_id = -1;
            int tag_id_ip_addresses_dt_xml_id = -1;

            int i = 0;
            List<string> lookup_ip = new List<string>();
            List<string> lookup_id = new List<string>();
            List<string> lookup_dt_id = new List<string>();

            List<string> lookup_mac = new List<string>();
            List<string> wrapper_model_id = new List<string>();
            List<string> dca_device_ids = new List<string>();
            List<string> cpca_support = new List<string>();
            List<string> serial_number = new List<string>();
            List<string> lookup_dt_type_id = new List<string>();
            List<string> ip_addresses_dt_xml_id = new List<string>();

            


            // A null or empty tag or value string leaves the list empty, so every column is later
            // appended as new.
            if (dca_config.ppPPData_tags != null && dca_config.ppPPData_tags != "")
            {
                SystemHelper.log("updateOfflineIPAddresses tags:", dca_config.ppPPData_tags);
                tags = new List<string>(dca_config.ppPPData_tags.Split(';'));
            }
            if (dca_config.ppPPData_values != null && dca_config.ppPPData_values != "")
            {
                SystemHelper.log("updateOfflineIPAddresses values:", dca_config.ppPPData_values);
                values = new List<string>(dca_config.ppPPData_values.Split(';'));
            }
            if (dca_config.ppPPData_ext1 != null && dca_config.ppPPData_ext1 != "")
            {
                // ext1 and ext2 are only logged; they are not carried into what is written back.
                SystemHelper.log("updateOfflineIPAddresses ext1:", dca_config.ppPPData_ext1);
            }
            if (dca_config.ppPPData_ext2 != null && dca_config.ppPPData_ext2 != "")
            {
                SystemHelper.log("updateOfflineIPAddresses ext2:", dca_config.ppPPData_ext2);
            }
            // Finds the position of each known column. Unknown tags are kept untouched, and if a
            // tag repeats, its last position wins.
            for (i = 0; i < tags.Count; i++)
            {
                if (tags[i].Equals("lookup_ip")) tag_id_lookup_ip = i;
                else if (tags[i].Equals("lookup_id")) tag_id_lookup_id = i;
                else if (tags[i].Equals("lookup_dt_id")) tag_id_lookup_dt_id = i;

                else if (tags[i].Equals("lookup_mac")) tag_id_lookup_mac = i;
                else if (tags[i].Equals("wrapper_model_id")) tag_id_wrapper_model_id = i;
                else if (tags[i].Equals("dca_device_ids")) tag_id_dca_device_ids = i;
                else if (tags[i].Equals("cpca_support")) tag_id_cpca_support = i;
                else if (tags[i].Equals("serial_number")) tag_id_serial_number = i;
                else if (tags[i].Equals("lookup_dt_type_id")) tag_id_lookup_dt_type_id = i;
                else if (tags[i].Equals("ip_addresses_dt_xml_id")) tag_id_ip_addresses_dt_xml_id = i;
            }

            // With no lookup_ip column there is nothing to align rows against. These indices are
            // cleared, so those columns are built from the discovered devices alone and appended
            // as new tags at the end.
            if (tag_id_lookup_ip == -1)
			{
                tag_id_lookup_id = -1;
                tag_id_lookup_dt_id = -1;
                tag_id_lookup_mac = -1;
                tag_id_wrapper_model_id = -1;
                tag_id_dca_device_ids = -1;
                tag_id_cpca_support = -1;
                tag_id_serial_number = -1;
                tag_id_lookup_dt_type_id = -1;
            }
            else
			{
                // values is indexed directly here, so a values string with fewer entries than tags
                // throws; updateOfflineIPAddresses catches and logs that.
                lookup_ip = new List<string>(checkifnull(values[tag_id_lookup_ip], 0, ',').Split(','));
                // ElementAtOrDefault yields null for index -1 or past the end, and checkifnull
                // pads the result to lookup_ip.Count cells. For example, with lookup_ip "a,b,c" a
                // missing column becomes ",," and splits into three empty cells, so index j is
                // valid in every column.
                lookup_id = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_lookup_id), lookup_ip.Count, ',').Split(','));
                lookup_dt_id = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_lookup_dt_id), lookup_ip.Count, ',').Split(','));

                lookup_mac = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_lookup_mac), lookup_ip.Count, ',').Split(','));
                wrapper_model_id = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_wrapper_model_id), lookup_ip.Count, ',').Split(','));
                dca_device_ids = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_dca_device_ids), lookup_ip.Count, ',').Split(','));
                cpca_support = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_cpca_support), lookup_ip.Count, ',').Split(','));
                serial_number = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_serial_number), lookup_ip.Count, ',').Split(','));
                lookup_dt_type_id = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_lookup_dt_type_id), lookup_ip.Count, ',').Split(','));
                ip_addresses_dt_xml_id = new List<string>(checkifnull(values.ElementAtOrDefault(tag_id_ip_addresses_dt_xml_id), lookup_ip.Count, ',').Split(','));
            }


            // Matches each device to an existing row by exact host_ip text, updating the first
            // matching row or appending a new row.
            for (i = 0; i < new_devices_found.Count; i++)
            {
                bool found = false;
                int j = 0;
                for (j = 0; j < lookup_ip.Count; j++)
                {
                    if(lookup_ip[j].Equals(new_devices_found[i].host_ip))
					{
                        // Updates the row in place. lookup_id, dca_device_ids and cpca_support
                        // keep their old cells, and mac and serial are stored without the "NF"
                        // substitution.
                        lookup_mac[j] = new_devices_found[i].host_mac;
                        serial_number[j] = new_devices_found[i].ExtraField6;
                        lookup_dt_type_id[j] = naifempty(new_devices_found[i].ExtraField7);
                        ip_addresses_dt_xml_id[j] = naifempty(new_devices_found[i].ExtraField7);
                        wrapper_model_id[j] = naifempty(new_devices_found[i].ExtraField9);
                        lookup_dt_id[j] = naifempty(new_devices_found[i].ExtraField7);
                        found = true;
                        break;
					}
                }
                // A new row adds exactly one cell to every column, keeping all columns the same
                // length; columns with no discovered value get "".
                if (found == false)
				{
                    lookup_ip.Add(new_devices_found[i].host_ip);
                    lookup_mac.Add(new_devices_found[i].host_mac);
                    serial_number.Add(new_devices_found[i].ExtraField6);
                    lookup_dt_type_id.Add(naifempty(new_devices_found[i].ExtraField7));
                    ip_addresses_dt_xml_id.Add(naifempty(new_devices_found[i].ExtraField7));
                    wrapper_model_id.Add(naifempty(new_devices_found[i].ExtraField9));
                    dca_device_ids.Add("");
                    lookup_id.Add("");
                    cpca_support.Add("");
                    lookup_dt_id.Add(naifempty(new_devices_found[i].ExtraField7));
                }
            }
            // Each column either overwrites its original value slot or appends a new tag/value
            // pair. Aggregate throws on an empty list, but every column has at least one cell
            // here: either split produced one, or at least one device was appended when called
            // from updateOfflineIPAddresses.
            if (tag_id_lookup_ip == -1)
            {
                tags.Add("lookup_ip");
                values.Add(lookup_ip.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_lookup_ip] = lookup_ip.Aggregate((a, b) => a + "," + b);

            // Newly appended tags follow the order of these blocks, not the order of the earlier
            // tag search.
            if (tag_id_lookup_dt_id == -1)
            {
                tags.Add("lookup_dt_id");
                values.Add(lookup_dt_id.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_lookup_dt_id] = lookup_dt_id.Aggregate((a, b) => a + "," + b);

            if (tag_id_lookup_id == -1)
            {
                tags.Add("lookup_id");
                values.Add(lookup_id.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_lookup_id] = lookup_id.Aggregate((a, b) => a + "," + b);


            if (tag_id_dca_device_ids == -1)
            {
                tags.Add("dca_device_ids");
                values.Add(dca_device_ids.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_dca_device_ids] = dca_device_ids.Aggregate((a, b) => a + "," + b);

            if (tag_id_cpca_support == -1)
            {
                tags.Add("cpca_support");
                values.Add(cpca_support.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_cpca_support] = cpca_support.Aggregate((a, b) => a + "," + b);

            if (tag_id_lookup_mac == -1)
            {
                tags.Add("lookup_mac");
                values.Add(lookup_mac.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_lookup_mac] = lookup_mac.Aggregate((a, b) => a + "," + b);

            if (tag_id_serial_number == -1)
            {
                tags.Add("serial_number");
                values.Add(serial_number.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_serial_number] = serial_number.Aggregate((a, b) => a + "," + b);

            if (tag_id_lookup_dt_type_id == -1)
            {
                tags.Add("lookup_dt_type_id");
                values.Add(lookup_dt_type_id.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_lookup_dt_type_id] = lookup_dt_type_id.Aggregate((a, b) => a + "," + b);

            if (tag_id_ip_addresses_dt_xml_id == -1)
            {
                tags.Add("ip_addresses_dt_xml_id");
                values.Add(ip_addresses_dt_xml_id.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_ip_addresses_dt_xml_id] = ip_addresses_dt_xml_id.Aggregate((a, b) => a + "," + b);

            if (tag_id_wrapper_model_id == -1)
            {
                tags.Add("wrapper_model_id");
                values.Add(wrapper_model_id.Aggregate((a, b) => a + "," + b));
            }
            else
                values[tag_id_wrapper_model_id] = wrapper_model_id.Aggregate((a, b) => a + "," + b);

            SystemHelper.log("new config tags in license", tags.Aggregate((a, b) => a + ";" + b));
            SystemHelper.log("new config values in license", values.Aggregate((a, b) => a + ";" + b));
            // Writes the rebuilt tag and value lists under keys PPData_tags and PPData_values in
            // the OfflinePPSConfig section of license.lic in MAIN_FOLDER_PATH.
            IniFile license = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            license.Write("PPData_tags", tags.Aggregate((a, b) => a + ";" + b), "OfflinePPSConfig");
            license.Write("PPData_values", values.Aggregate((a, b) => a + ";" + b), "OfflinePPSConfig");
        }
        /// <summary>
        /// Pads p with trailing delimiters until it splits into size parts, and never trims. For
        /// example, "a" with size 3 becomes "a,," (3 parts), "a,b,c,d" with size 3 is unchanged,
        /// and size 0 only turns null into "".
        /// </summary>
        static string checkifnull(string p, int size, char delimiter)
		{
            if (p == null) p = "";
            if (size > 0)
            {
                int part_count = p.Split(delimiter).Length;
                if (part_count <= size)
                {
                    if (part_count < size)
                    {
                        for (int i = part_count; i < size; i++)
                        {
                            p = p + delimiter.ToString();
                        }
                    }
                }
            }
            return p;
        }
        /// <summary>
        /// Online counterpart of printerDiscoveryProcessOffline: it uses the same batching over
        /// configuration.discovery_ip_addresses, runs fetch_full_walk with the stub and
        /// unique_tick_id, and returns nothing. If another run is in progress it only logs and
        /// returns.
        /// </summary>
        static void printerDiscoveryProcess(DCAData configuration, string unique_tick_id)
        {
            if (printerDiscoveryStatus != 0)
            {
                SystemHelper.log("printerDiscoveryProcess", "printerDiscoveryProcess is still running");
                return;
            }
            printerDiscoveryStatus = 1;
            System.Threading.Thread[] threads = new System.Threading.Thread[MAX_THREADS];

            full_walk_devices = new List<DeviceCommonData>();
            SystemHelper.log("printerDiscoveryProcess start", unique_tick_id + " count:" + configuration.discovery_ip_addresses.Count.ToString() + " range:" + configuration.range + " snmp_v:" + configuration.snmp_version);
            Console.WriteLine("printerDiscoveryProcess ip count:" + configuration.discovery_ip_addresses.Count.ToString() + " range:" + configuration.range + " snmp_v:" + configuration.snmp_version);
            printerDiscoveryStatus = 2;
            for (int i = 0; i < configuration.discovery_ip_addresses.Count; i += MAX_THREADS)
            {

                for (int t = 0; t < MAX_THREADS && (i + t) < configuration.discovery_ip_addresses.Count; t++)
                {
                    string f_host_hostname = "";
                    string f_host_mac = "";
                    string f_host_description = "";
                    string f_host_location = "";
                    string f_host_total = "";
                    string f_host_state = "";
                    string f_host_error_state = "";
                    string f_host_device_name = "";
                    int thread_index = t;
                    int ip_index = i + t;
                    
                    threads[t] = new System.Threading.Thread(() => {
                        // Passes unique_tick_id and configuration.stub so the walk can be tied to
                        // this run; the remaining arguments match the offline call.
                        fetch_full_walk(thread_index.ToString(), unique_tick_id, configuration.discovery_ip_addresses[ip_index].ToString(), configuration.snmp_version, getSAParam(configuration), configuration.community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.stub, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, configuration.discovery_ip_addresses[ip_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, System.DateTime.Now, "all0");
                        return;
                    });
                    threads[t].Start();
                    // Same 50 ms spacing between thread starts as the offline path.
                    System.Threading.Thread.Sleep(50);
                }

                for (int t = 0; t < MAX_THREADS && (i + t) < configuration.discovery_ip_addresses.Count; t++)
                {
                    Console.WriteLine("thread join thread:" + t + " ip:" + configuration.discovery_ip_addresses[(i + t)].ToString());
                    threads[t].Join();
                }
                // A -99 request skips the remaining batches, but the discovery_done message below
                // is still sent.
                if (printerDiscoveryStatus == -99)
                {
                    break;
                }
            }

            printerDiscoveryStatus = 3;
            try
            {

                // Builds the completion message from the device's serial number and device ID with
                // action "discovery_done" and empty Id and args.
                PPSMultiData data = new PPSMultiData();
                PPSAdditional add = new PPSAdditional();
                data.Id = "";
                data.ppSerial_number = configuration.dca_data.ppSerial_number;
                data.ppDevice_ID = configuration.dca_data.ppDevice_ID;
                data.ppAction = "discovery_done";
                data.ppArgs = "";
                // Sent through the stub with an id from getUUID of dca_data.Id. Any exception is
                // logged, and the status is still reset to 0 afterwards.
                configuration.stub.Send_data(configuration.dca_data, data, add, "", null, getUUID(configuration.dca_data.Id));
            }
            catch (Exception ex)
            {
                SystemHelper.log("discovery_done", ex.ToString());
            }
            printerDiscoveryStatus = 0;
            System.Console.WriteLine("printerDiscoveryProcess done");
        }
    }
}
