/*
 * Turns a server-supplied list of tag/value pairs into a DCAData configuration, builds the WCF
 * service client from settings in the license file, and runs batched multithreaded SNMP walks over
 * lists of IP addresses. convert2configuration starts every setting from a default and overrides
 * it only when a tag has a non-empty value, running some values through decrypt_config first. It
 * also overwrites class-level static settings (GLOBAL_oid_scopes, Global_deep, MAX_OID_LINES,
 * MAX_THREADS, not_use_ping, force_mac_hex), and the walk methods later read MAX_THREADS and
 * Global_deep. getStub tries up to three bindings in turn and then applies credentials. Each walk
 * method splits its address list into batches of MAX_THREADS threads, starts them 50 ms apart and
 * joins the whole batch before starting the next. The manual walks return a static list that they
 * reset at the start of each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FenviTo;
using System.ServiceModel;

namespace dca_lib
{
    public partial class DeviceWalker
    {

        //method for convertion of configuration into DCAData object
        public static DCAData convert2configuration(List<string> tags, List<string> values)
        {
            // The configuration object exists before the loop because a few tags (starting_oid,
            // rtc_server_port2, rtc_server_port3, context_name) are written straight into it,
            // while every other tag goes through a local that is copied in after the loop.
            DCAData configuration = new DCAData();
            // These locals hold the values used when a tag is missing or has an empty value. For
            // example, with no "port" tag the result keeps port 161, timeout 20000, retry 1 and
            // SNMP version "1".
            String isprinter = DCAData.ISPRINTER_DEF;
            String range = "";
            String community = "public";
            String discovery_tick = "8";
            String counters_tick = "4";
            String toner_tick = "4";
            String other_tick = "8";
            String wrapper_tick = "4";
            String error_tick = "1";
            String cpca_tick = "8";
            String fullwalk_tick = "8";
            String counters_data = "";
            String toner_data = "";
            String other_data = "";
            String error_data = "";
            String lookup_ip = "";
            String lookup_id = "";
            String lookup_mac = "";
            String lookup_dt_id = "";
            String wrapper_model_id = "";
            String dca_device_ids = "";
            String manual_action_data_scope = "";
            String lookup_dt_type_id = "";
            String third_party_file_upload = "";
            String third_party_file_upload_server = "";
            bool third_party_file_upload_delete = false;
            Int32 id = 0;
            String cpca_support = "";
            String pp_server_name = "";
            String pp_server_company = "";
            String pp_server_reseller = "";
            String rtc_server_url = "rtc.server.example";
            String rtc_server_url2 = "";
            String rtc_server_url3 = "";
            String rtc_server_port = "8011";
            String snmp_version = "1";
            String context_engine_id = "";
            String security_level = "";
            String security_name = "";
            String auth_digest = "";
            String auth_secret = "";
            String privacy_protocol = "";
            String priv_secret = "";
            Int32 retry = 1;
            Int32 port = 161;
            Int32 timeout = 20000;
            // The static scope list is replaced on every call, so scopes from an earlier
            // configuration do not build up. The deep_oid_scopes tag appends to this fresh list.
            GLOBAL_oid_scopes = new List<string>();
            // tags[i] is paired with values[i], so values needs at least as many entries as tags.
            // Tags are matched case-insensitively through ToLower, but values are compared
            // exactly. Each check is a separate if, so a repeated tag overwrites the earlier
            // value, except deep_oid_scopes, which appends again.
            for (int i = 0; i < tags.Count; i++)
            {
                // The pp server name, company and reseller are copied as given and are not passed
                // through decrypt_config.
                if (tags[i].ToLower().Equals("ppservername") && values[i] != "")
                {
                    try
                    {
                        pp_server_name = values[i];
                    }
                    catch (Exception ex)
                    {

                    }
                }
                if (tags[i].ToLower().Equals("ppservercompany") && values[i] != "")
                {
                    try
                    {
                        pp_server_company = values[i];
                    }
                    catch (Exception ex)
                    {
                    }
                }
                if (tags[i].ToLower().Equals("ppserverreseller") && values[i] != "")
                {
                    try
                    {
                        pp_server_reseller = values[i];
                    }
                    catch (Exception ex)
                    {
                    }
                }
                // A value that cannot be parsed, such as "20s" or a number beyond Int32 range, is
                // logged and the timeout falls back to 20000 ms, the same as the default.
                if (tags[i].ToLower().Equals("timeout") && values[i] != "")
                {
                    try
                    {
                        timeout = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set timeout from fenvito", e.ToString());
                        timeout = 20000;
                    }

                }
                // On a parse failure the retry count falls back to 1, which is also its default.
                if (tags[i].ToLower().Equals("retry") && values[i] != "")
                {
                    try
                    {
                        retry = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set retry from fenvito", e.ToString());
                        retry = 1;
                    }

                }
                // A bad port value falls back to 161, the default set above.
                if (tags[i].ToLower().Equals("port") && values[i] != "")
                {
                    try
                    {
                        port = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set port from fenvito", e.ToString());
                        port = 161;
                    }

                }
                if (tags[i].ToLower().Equals("deep_oid_scopes") && values[i] != "")
                {
                    try
                    {
                        String[] rarray = values[i].Split(',');
                        for (int ii = 0; ii < rarray.Count(); ii++)
                        {
                            GLOBAL_oid_scopes.Add(rarray[ii].Trim());
                        }                      

                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set deep_oid_scopes from fenvito", e.ToString());
                        GLOBAL_oid_scopes = new List<string>();
                    }

                }
                // Global_deep becomes 35 only when parsing fails. When the tag is missing, this
                // method leaves the static field as it was. Every walk below passes Global_deep to
                // its fetch call.
                if (tags[i].ToLower().Equals("deep") && values[i] != "")
                {
                    try
                    {
                        Global_deep = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set deep from fenvito", e.ToString());
                        Global_deep = 35;
                    }

                }
                // Like Global_deep, this static limit changes only when the tag is present. 40000
                // is the fallback after a parse failure.
                if (tags[i].ToLower().Equals("max_oid_lines") && values[i] != "")
                {
                    try
                    {
                        MAX_OID_LINES = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set max_oid_lines from fenvito", e.ToString());
                        MAX_OID_LINES = 40000;
                    }

                }
                // MAX_THREADS sets both the batch size and the size of the thread array in every
                // walk below. A bad value falls back to 130.
                if (tags[i].ToLower().Equals("max_threads") && values[i] != "")
                {
                    try
                    {
                        MAX_THREADS = Int32.Parse(values[i]);
                    }
                    catch (Exception e)
                    {
                        SystemHelper.log("set max_threads from fenvito", e.ToString());
                        MAX_THREADS = 130;
                    }

                }
                // The raw comma string is kept here and split by getList once the loop ends.
                if (tags[i].ToLower().Equals("dca_device_ids") && values[i] != "")
                {
                    dca_device_ids = values[i];
                }
                // range and community may arrive encrypted. decrypt_config strips an "e1_" prefix
                // and decrypts the rest, and returns any other value unchanged.
                if (tags[i].ToLower() == "range" && values[i] != "")
                {
                    range = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "community" && values[i] != "")
                {
                    community = decrypt_config(values[i]);
                }
                // No default is set for starting_oid in this method, so the object keeps whatever
                // DCAData starts it with unless the tag is present.
                if (tags[i].ToLower() == "starting_oid" && values[i] != "")
                {
                    configuration.starting_oid = values[i];
                }
                // Only a single value is accepted here. After the loop it is wrapped in a
                // one-element list.
                if (tags[i].ToLower() == "isprinter" && values[i] != "")
                {
                    isprinter = values[i];
                }
                // Tick values are stored as strings without any check that they are numeric.
                if (tags[i].ToLower() == "discovery_tick" && values[i] != "")
                {
                    discovery_tick = values[i];
                }
                if (tags[i].ToLower() == "counters_tick" && values[i] != "")
                {
                    counters_tick = values[i];
                }
                if (tags[i].ToLower() == "toner_tick" && values[i] != "")
                {
                    toner_tick = values[i];
                }
                if (tags[i].ToLower() == "other_tick" && values[i] != "")
                {
                    other_tick = values[i];
                }
                if (tags[i].ToLower() == "wrapper_tick" && values[i] != "")
                {
                    wrapper_tick = values[i];
                }
                if (tags[i].ToLower() == "error_tick" && values[i] != "")
                {
                    error_tick = values[i];
                }
                if (tags[i].ToLower() == "cpca_tick" && values[i] != "")
                {
                    cpca_tick = values[i];
                }
                if (tags[i].ToLower() == "fullwalk_tick" && values[i] != "")
                {
                    fullwalk_tick = values[i];
                }
                // The data lists stay comma strings until the end of the method, where getList
                // splits each one.
                if (tags[i].ToLower() == "counters_data" && values[i] != "")
                {
                    counters_data = values[i];
                }
                if (tags[i].ToLower() == "toner_data" && values[i] != "")
                {
                    toner_data = values[i];
                }
                if (tags[i].ToLower() == "other_data" && values[i] != "")
                {
                    other_data = values[i];
                }
                if (tags[i].ToLower() == "error_data" && values[i] != "")
                {
                    error_data = values[i];
                }
                // The lookup lists (ip, id, mac, dt_id, wrapper_model_id, dca_device_ids) are
                // parallel per-device lists. The pruning step at the end relies on them having the
                // same length.
                if (tags[i].ToLower() == "lookup_ip" && values[i] != "")
                {
                    lookup_ip = values[i];
                }
                if (tags[i].ToLower() == "lookup_id" && values[i] != "")
                {
                    lookup_id = values[i];
                }
                if (tags[i].ToLower() == "lookup_mac" && values[i] != "")
                {
                    lookup_mac = values[i];
                }
                if (tags[i].ToLower() == "lookup_dt_id" && values[i] != "")
                {
                    lookup_dt_id = values[i];
                }
                if (tags[i].ToLower() == "wrapper_model_id" && values[i] != "")
                {
                    wrapper_model_id = values[i];
                }
                if (tags[i].ToLower() == "manual_action_data_scope" && values[i] != "")
                {
                    manual_action_data_scope = values[i];
                }
                if (tags[i].ToLower() == "lookup_dt_type_id" && values[i] != "")
                {
                    lookup_dt_type_id = values[i];
                }
                // Both third-party upload settings may be encrypted and go through decrypt_config.
                if (tags[i].ToLower() == "third_party_file_upload" && values[i] != "")
                {
                    third_party_file_upload = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "third_party_file_upload_server" && values[i] != "")
                {
                    third_party_file_upload_server = decrypt_config(values[i]);
                }
                // Only the exact string "true" sets the flag, so "True" or "1" leave it false.
                if (tags[i].ToLower() == "third_party_file_upload_delete" && values[i] != "")
                {
                    if(values[i] =="true")
                        third_party_file_upload_delete = true;
                }
                // A non-numeric id sets the server id to 0 without logging, unlike timeout, retry
                // and port.
                if (tags[i].ToLower() == "id" && values[i] != "")
                {
                    try
                    {
                        id = Int32.Parse(values[i]);
                    }
                    catch (Exception ex)
                    {
                        id = 0;
                    }
                }
                if (tags[i].ToLower() == "cpca_support" && values[i] != "")
                {
                    cpca_support = values[i];
                }
                // The primary RTC URL has a non-empty default. URL 2 and 3 default to empty, and
                // ports 2 and 3 have no default set in this method.
                if (tags[i].ToLower() == "rtc_server_url" && values[i] != "")
                {
                    rtc_server_url = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "rtc_server_port" && values[i] != "")
                {
                    rtc_server_port = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "rtc_server_url2" && values[i] != "")
                {
                    rtc_server_url2 = decrypt_config(values[i]);
                }
                // Ports 2 and 3 are written straight to the configuration, unlike port 1, which
                // goes through the rtc_server_port local.
                if (tags[i].ToLower() == "rtc_server_port2" && values[i] != "")
                {
                    configuration.rtc_server_port2 = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "rtc_server_url3" && values[i] != "")
                {
                    rtc_server_url3 = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "rtc_server_port3" && values[i] != "")
                {
                    configuration.rtc_server_port3 = decrypt_config(values[i]);
                }
                // Every SNMP setting, including the version and all v3 security fields, passes
                // through decrypt_config, so plain and "e1_"-prefixed values are both accepted.
                if (tags[i].ToLower() == "snmp_version" && values[i] != "")
                {
                    snmp_version = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "security_name" && values[i] != "")
                {
                    security_name = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "context_name" && values[i] != "")
                {
                     configuration.context_name = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "context_engine_id" && values[i] != "")
                {
                    context_engine_id = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "security_level" && values[i] != "")
                {
                    security_level = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "auth_digest" && values[i] != "")
                {
                    auth_digest = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "auth_secret" && values[i] != "")
                {
                    auth_secret = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "privacy_protocol" && values[i] != "")
                {
                    privacy_protocol = decrypt_config(values[i]);
                }
                if (tags[i].ToLower() == "priv_secret" && values[i] != "")
                {
                    priv_secret = decrypt_config(values[i]);
                }
                // Boolean.TryParse writes false to its out argument when parsing fails, so a value
                // such as "yes" sets not_use_ping to false rather than leaving it unchanged.
                if (tags[i].ToLower() == "not_use_ping" && values[i] != "")
                {
                    Boolean.TryParse(values[i], out not_use_ping);
                }
                if (tags[i].ToLower() == "force_mac_hex" && values[i] != "")
                {
                    // The same TryParse rule applies: an unparsable value clears force_mac_hex.
                    Boolean.TryParse(values[i], out force_mac_hex);
                }

            }
            List<string> ip_addresses = new List<string>();
            List<string> is_printer_oids = new List<string>();
            List<string> inported_ip_addresses = new List<string>();
            // With no range tag, the scan range is derived from this machine's local IP address by
            // SystemHelper.
            if (range == "")
            {
                range = SystemHelper.getDefaultIPRange(SystemHelper.GetLocalIPAddress());
            }
            // The configuration always carries exactly one printer-detection entry: the default,
            // or the last non-empty isprinter value.
            is_printer_oids.Add(isprinter);
            // The range is expanded into individual addresses, and removeDuplicates is applied to
            // the result.
            ip_addresses = SystemHelper.getIPs(range);
            ip_addresses = SystemHelper.removeDuplicates(ip_addresses);
            // lookup_ip holds the addresses of known devices, kept in the same order as the other
            // lookup lists.
            inported_ip_addresses = getList(lookup_ip, ',');

            //add skip substring in front
            for (int i = 0; i < inported_ip_addresses.Count; i++)
            {
                for (int j = i + 1; j < inported_ip_addresses.Count; j++)
                {
                    if (inported_ip_addresses[i].Equals(inported_ip_addresses[j]))
                    {
                        // The prefix is added only when the first character is not 's' and the
                        // second is not 'k'. An entry already marked is therefore left alone when
                        // a third copy compares equal to it.
                        if (inported_ip_addresses[j][0] != 's' && inported_ip_addresses[j][1] != 'k')
                        {
                            inported_ip_addresses[j] = "skip_" + inported_ip_addresses[j];
                        }
                    }
                }
            }

            // List.Remove drops the first matching entry, so known lookup addresses are taken out
            // of the discovery list. Entries with the "skip_" prefix match nothing there and are
            // ignored.
            for (int i = 0; i < inported_ip_addresses.Count; i++)
            {
                ip_addresses.Remove(inported_ip_addresses[i]);
            }
            //handle dca data
            configuration.server_name = pp_server_name;

            // From here, every parsed local is copied into the configuration, and each comma
            // string is split with getList.
            configuration.company_name = pp_server_company;
            configuration.reseller_name = pp_server_reseller;

            configuration.server_id = id;
            configuration.port = port;
            configuration.timeout = timeout;
            configuration.retry = retry;
            configuration.community_name = community;
            configuration.range = range;
            configuration.discovery_tick = discovery_tick;
            configuration.counters_tick = counters_tick;
            configuration.toner_tick = toner_tick;
            configuration.other_tick = other_tick;
            configuration.error_tick = error_tick;
            configuration.fullwalk_tick = fullwalk_tick;
            configuration.wrapper_tick = wrapper_tick;
            configuration.cpca_tick = cpca_tick;
            // discovery_ip_addresses holds the range addresses minus the known lookup addresses.
            // ip_addresses, set below, holds the lookup addresses themselves.
            configuration.discovery_ip_addresses = ip_addresses;
            configuration.is_printer_oids = is_printer_oids;
            configuration.counters_data = getList(counters_data, ',');
            configuration.toner_data = getList(toner_data, ',');
            configuration.error_data = getList(error_data, ',');
            configuration.other_data = getList(other_data, ',');
            // At this point ip_addresses may still contain the "skip_" entries added above.
            configuration.ip_addresses = inported_ip_addresses;
            configuration.ip_addresses_mac = getList(lookup_mac, ',');
            configuration.ip_addresses_dt_id = getList(lookup_dt_id, ',');
            configuration.ip_addresses_id = getList(lookup_id, ',');
            configuration.wrapper_model_ids = getList(wrapper_model_id, ',');
            configuration.dca_device_ids = getList(dca_device_ids, ',');
            configuration.manual_action_data_scope = getList(manual_action_data_scope, ',');
            configuration.cpca_support = getList(cpca_support, ',');
            configuration.ip_addresses_dt_xml_id = getList(lookup_dt_type_id, ',');
            configuration.rtc_server_url = rtc_server_url;
            configuration.rtc_server_url2 = rtc_server_url2;
            configuration.rtc_server_url3 = rtc_server_url3;
            configuration.rtc_server_port = rtc_server_port;
            configuration.third_party_file_upload = third_party_file_upload;
            configuration.third_party_file_upload_delete = third_party_file_upload_delete;
            configuration.third_party_file_upload_server = third_party_file_upload_server;
            configuration.snmp_version = snmp_version;
            configuration.context_engine_id = context_engine_id;
            configuration.security_level = security_level;
            configuration.security_name = security_name;
            configuration.auth_digest = auth_digest;
            configuration.auth_secret = auth_secret;
            configuration.privacy_protocol = privacy_protocol;
            configuration.priv_secret = priv_secret;
            // Marked entries are pruned only when ip_addresses is non-empty and all six parallel
            // lists have the same count. If any count differs, the "skip_" entries stay in
            // ip_addresses. Mixing & and && does not change the result because every operand is a
            // plain bool.
            if (configuration.ip_addresses.Count > 0 &
                configuration.ip_addresses.Count == configuration.ip_addresses_mac.Count &&
                configuration.ip_addresses.Count == configuration.ip_addresses_dt_id.Count &
                configuration.ip_addresses.Count == configuration.ip_addresses_id.Count &&
                configuration.ip_addresses.Count == configuration.wrapper_model_ids.Count &&
                configuration.ip_addresses.Count == configuration.dca_device_ids.Count)
            {
                // The same index is removed from all six lists so they stay aligned. i-- makes the
                // loop look again at the entry that moved into the freed slot. For example, with
                // ["a","skip_a","b"], removing index 1 brings "b" to index 1, and that index is
                // checked next.
                for (int i = 0; i < configuration.ip_addresses.Count; i++)
                {
                    // Checking the length first lets the code index characters 0 and 1 without
                    // going out of range.
                    if (configuration.ip_addresses[i].Length > 2)
                    {
                        if (configuration.ip_addresses[i][0] == 's' && configuration.ip_addresses[i][1] == 'k')
                        {
                            configuration.ip_addresses.RemoveAt(i);
                            configuration.ip_addresses_id.RemoveAt(i);
                            configuration.ip_addresses_mac.RemoveAt(i);
                            configuration.ip_addresses_dt_id.RemoveAt(i);
                            configuration.wrapper_model_ids.RemoveAt(i);
                            configuration.dca_device_ids.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }


            // The returned object has no stub or dca_data set in this method. The walks below read
            // both from it, so a caller has to fill them in first.
            return configuration;
        }

       
        /// <summary>
        /// Only values that start with "e1_" are treated as encrypted. The three-character prefix
        /// is removed and the remainder is passed to patencryption.DecryptString. Any other value
        /// is returned unchanged.
        /// </summary>
        private static string decrypt_config(string value)
        {
            if (value.StartsWith("e1_")) //crypted
            {
                value=value.Substring(3);
                return patencryption.DecryptString(value);
            }
            else {
                return value;
            }
        }

        /// <summary>
        /// Reads the offline copy of the tag/value data from the OfflinePPSConfig section of
        /// license.lic in the main folder. ID and Device_ID are read with a null section argument,
        /// whose meaning is defined by IniFile.
        /// </summary>
        public static PPSConfig readPPSConfigOffline()
        {
            PPSConfig config = new PPSConfig();

            IniFile f = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            config.ppPPData_tags = f.Read("PPData_tags", "OfflinePPSConfig");
            config.ppPPData_values = f.Read("PPData_values", "OfflinePPSConfig");
            config.ppPPData_ext1 = f.Read("PPData_ext1", "OfflinePPSConfig");
            config.ppPPData_ext2 = f.Read("PPData_ext2", "OfflinePPSConfig");
            config.Id = f.Read("ID", null);
            config.ppDevice_ID = f.Read("Device_ID", null);
            return config;
        }

        /// <summary>
        /// Builds the service client in up to three tiers: a custom binding when the license file
        /// asks for TransportWithMessageCredential, then the getSBinding binding with the
        /// getSRemoteAddress address, then the getBinding binding with the getRemoteAddress
        /// address. Credentials from the license file are applied afterwards. The result is null if
        /// no tier produced a client.
        /// </summary>
        public static FenviTo.Service2Client getStub()
        {
            Service2Client client = null;

            // The custom binding is used only when license.lic has a PATDCA section whose
            // TransportWithMessageCredential key is exactly "true". Any exception is logged and
            // the next tier is tried.
            try
            {
                if (File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
                {
                    IniFile f = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    if (f.SectionExists("PATDCA"))
                    {
                        if (f.KeyExists("TransportWithMessageCredential", "PATDCA"))
                        {
                            String TransportWithMessageCredential = f.Read("TransportWithMessageCredential", "PATDCA");

                            if (TransportWithMessageCredential.Equals("true"))
                            {
                                client = new Service2Client(getCustomBinding(), getSRemoteAddress());
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SystemHelper.log("getCustomBinding", ex.ToString());
            }

            // The second tier runs only if the first produced no client, and only when
            // getSRemoteAddress returns an address.
            if (client == null)
            {
                EndpointAddress ead = getSRemoteAddress();
                if (ead != null)
                {

                    client = new Service2Client(getSBinding(), ead);
                }
            }


            //full binding
            if (client == null)
            {
                // The last tier runs only if both earlier tiers produced nothing. getRemoteAddress
                // is called twice, once for the check and once for the constructor.
                if (getRemoteAddress() != null)
                {
                    client = new Service2Client(getBinding(), getRemoteAddress());
                }
            }

            //set credentails
            try
            {
                // Credentials are applied only when PATDCA has a ClientCredentials key. Any
                // exception in this block, including one raised while the client is null, is
                // logged under "getSClientCredentials" and the client is returned as it is.
                if (File.Exists(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic"))
                {
                    IniFile f = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
                    if (f.SectionExists("PATDCA"))
                    {
                        if (f.KeyExists("ClientCredentials", "PATDCA"))
                        {
                            //set credentails
                            String ClientCredentials = f.Read("ClientCredentials", "PATDCA");
                            String TransportWithMessageCredential = f.Read("TransportWithMessageCredential", "PATDCA");
                            // Only the type name of the credentials object is logged, not the user
                            // name or password.
                            if (client.ClientCredentials != null)
                                SystemHelper.log("ClientCredentials", client.ClientCredentials.ToString());

                            // Credentials are applied only together with the
                            // TransportWithMessageCredential setting, read again from the file.
                            if (TransportWithMessageCredential.Equals("true"))
                            {
                                // "Username" and "Basic" both fill the UserName credential,
                                // "Windows" fills the Windows credential, and any other value sets
                                // nothing. The comparisons are case-sensitive.
                                if (ClientCredentials.Equals("Username") || ClientCredentials.Equals("Basic"))
                                {
                                    //set user credential
                                    if (f.KeyExists("ClientCredentials_UserName_UserName", "PATDCA"))
                                    {
                                        // Each credential field is set only if its own key exists,
                                        // so a missing password key leaves the password unset.
                                        client.ClientCredentials.UserName.UserName = f.Read("ClientCredentials_UserName_UserName", "PATDCA");
                                    }
                                    if (f.KeyExists("ClientCredentials_UserName_Password", "PATDCA"))
                                    {
                                        client.ClientCredentials.UserName.Password = f.Read("ClientCredentials_UserName_Password", "PATDCA");
                                    }
                                }
                                else if (ClientCredentials.Equals("Windows"))
                                {
                                    //set user credential
                                    if (f.KeyExists("ClientCredentials_UserName_UserName", "PATDCA"))
                                    {
                                        // Windows credentials use the same UserName_UserName and
                                        // UserName_Password keys as the Basic case, plus an
                                        // optional domain key.
                                        client.ClientCredentials.Windows.ClientCredential.UserName = f.Read("ClientCredentials_UserName_UserName", "PATDCA");
                                    }
                                    if (f.KeyExists("ClientCredentials_UserName_Password", "PATDCA"))
                                    {
                                        client.ClientCredentials.Windows.ClientCredential.Password = f.Read("ClientCredentials_UserName_Password", "PATDCA");
                                    }
                                    if (f.KeyExists("ClientCredentials_Windows_Domain", "PATDCA"))
                                    {
                                        client.ClientCredentials.Windows.ClientCredential.Domain = f.Read("ClientCredentials_Windows_Domain", "PATDCA");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                SystemHelper.log("getSClientCredentials", ex.ToString());
            }
            // Callers get null when neither remote address getter returned an address.
            return client;
        }


        /// <summary>
        /// Walks every address in configuration.ip_addresses, the known-device list, rather than
        /// the discovery list. It uses batches of MAX_THREADS threads, then sends a "process_done"
        /// message through configuration.stub.
        /// </summary>
        private static void printerFullWallkProcess(DCAData configuration, String unique_tick_id)
        {
            // One array of MAX_THREADS slots is reused by every batch. Each slot holds the thread
            // started for that position in the current batch.
            Thread[] threads = new Thread[MAX_THREADS];
            SystemHelper.log("printerFullWallkProcess", unique_tick_id + " count:" + configuration.ip_addresses.Count + " range:" + String.Join(",", configuration.ip_addresses.ToArray()));
            try
            {
                // The outer loop steps one batch at a time. For example, 300 addresses with
                // MAX_THREADS 130 give batches starting at 0, 130 and 260, of sizes 130, 130 and
                // 40.
                for (int i = 0; i < configuration.ip_addresses.Count; i += MAX_THREADS)
                {

                    int j;
                    for (j = 0; j < MAX_THREADS && (i + j) < configuration.ip_addresses.Count; j++)
                    {
                        // The host fields start empty and are passed to the fetch call as initial
                        // values.
                        String f_host_hostname = "";
                        String f_host_mac = "";
                        String f_host_description = "";
                        String f_host_location = "";
                        String f_host_total = "";
                        String f_host_state = "";
                        String f_host_error_state = "";
                        String f_host_device_name = "";
                        // j is copied into thread_index so that each lambda keeps its own position
                        // in the batch. i is captured as well, but it does not change until every
                        // thread in the batch has been joined, so i + thread_index points at this
                        // batch's address.
                        int thread_index = j;

                        // The lambda body, including getSAParam(configuration), the address lookup
                        // and DateTime.Now, is evaluated on the new thread when it runs. It is not
                        // evaluated when the lambda is created.
                        ThreadStart threadStart = new ThreadStart(() => start_fetch_full_walk(thread_index.ToString(), unique_tick_id, configuration.ip_addresses[i + thread_index].ToString(), configuration.snmp_version, getSAParam(configuration), configuration.community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.stub, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, configuration.ip_addresses[i + thread_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, DateTime.Now, "all2"));
                        threads[j] = new Thread(threadStart);
                        threads[j].Start();
                        // The 50 ms pause spaces out thread starts. A full batch of 130 threads
                        // takes about 6.5 seconds just to launch.
                        System.Threading.Thread.Sleep(50);
                    }

                    // Joining every thread of the batch before the next batch starts keeps at most
                    // MAX_THREADS walks running at once.
                    for (j = 0; j < MAX_THREADS && (i + j) < configuration.ip_addresses.Count; j++)
                    {
                        threads[j].Join();
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception stops the remaining batches and is logged. The process_done message
                // below is still attempted.
                SystemHelper.log("printerFullWallkProcess error ", ex.ToString());
            }
            try
            {
                // The completion message carries the serial number and device ID from dca_data,
                // with action "process_done" and the method name as the argument.
                PPSMultiData ppd = new PPSMultiData();
                PPSAdditional additional = new PPSAdditional();
                ppd.Id = "";
                ppd.ppSerial_number = configuration.dca_data.ppSerial_number;
                ppd.ppDevice_ID = configuration.dca_data.ppDevice_ID;
                ppd.ppAction = "process_done";
                ppd.ppArgs = "printerFullWallkProcess";
                // A failure to send is logged and not rethrown, so the caller is not told whether
                // the message was sent.
                configuration.stub.Send_data(configuration.dca_data, ppd, additional, "", null, getUUID(configuration.dca_data.Id));
            }
            catch (Exception ex)
            {
                SystemHelper.log("process_done", ex.ToString());
            }
        }
        /// <summary>
        /// Expands range into addresses, walks each one with fetch_fast_walk in batches of
        /// MAX_THREADS, and returns the static fast_walk_devices list after every batch has been
        /// joined. It uses the community_name parameter instead of configuration.community_name,
        /// and the address list is not deduplicated here.
        /// </summary>
        public static List<DeviceCommonData> manualFastWalk(DCAData configuration, string range, string community_name, string unique_tick_id)
        {
            Thread[] threads = new Thread[MAX_THREADS];
            List<string> discovery_ip_addresses = SystemHelper.getIPs(range);
            // The v3 log line shows the security name and level. Other versions log the community
            // string. Secrets are not logged in either case.
            if (configuration.snmp_version.Equals("3"))
            {
                SystemHelper.log("manualFastWalk", "snmp_version: " + configuration.snmp_version + " security_name: " + configuration.security_name + " security_level: " + configuration.security_level + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            else
            {
                SystemHelper.log("manualFastWalk", "snmp_version: " + configuration.snmp_version+ " community_name: " + community_name + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            // The static result list is reset at the start. A second call, even one made while
            // this one is still running, resets the same list.
            fast_walk_devices = new List<DeviceCommonData>();

            // The batching here is the same as in printerFullWallkProcess: each batch of up to
            // MAX_THREADS threads is started 50 ms apart and joined as a whole.
            for (int i = 0; i < discovery_ip_addresses.Count; i += MAX_THREADS)
            {

                int j;
                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    String f_host_hostname = "";
                    String f_host_mac = "";
                    String f_host_description = "";
                    String f_host_location = "";
                    String f_host_total = "";
                    String f_host_state = "";
                    String f_host_error_state = "";
                    String f_host_device_name = "";
                    int thread_index = j;

                    // Each thread gets its own address through thread_index. The "all0" label,
                    // unlike "all2" in printerFullWallkProcess, is passed on to fetch_fast_walk.
                    ThreadStart threadStart = new ThreadStart(() => fetch_fast_walk(thread_index.ToString(), unique_tick_id, discovery_ip_addresses[i + thread_index].ToString(), configuration.snmp_version,getSAParam(configuration), community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.stub, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, discovery_ip_addresses[i + thread_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, DateTime.Now, "all0"));
                    threads[j] = new Thread(threadStart);
                    threads[j].Start();
                    System.Threading.Thread.Sleep(50);
                }

                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    // Waiting for the whole batch here is what lets the return below see every
                    // batch's output.
                    threads[j].Join();
                }
            }
            return fast_walk_devices;
        }
        /// <summary>
        /// Works the same way as manualFastWalk, but calls fetch_full_walk and resets and returns
        /// the static full_walk_devices list.
        /// </summary>
        public static List<DeviceCommonData> manualFullWalk(DCAData configuration, string range, string community_name, string unique_tick_id)
        {
            Thread[] threads = new Thread[MAX_THREADS];
            List<string> discovery_ip_addresses = SystemHelper.getIPs(range);
           
            if (configuration.snmp_version.Equals("3"))
            {
                SystemHelper.log("manualFullWalk", "snmp_version: " + configuration.snmp_version + " security_name: " + configuration.security_name + " security_level: " + configuration.security_level + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            else
            {
                SystemHelper.log("manualFullWalk", "snmp_version: " + configuration.snmp_version + " community_name: " + community_name + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            // This list is separate from fast_walk_devices, so a fast walk and a full walk do not
            // clear each other's results.
            full_walk_devices = new List<DeviceCommonData>();

            for (int i = 0; i < discovery_ip_addresses.Count; i += MAX_THREADS)
            {

                int j;
                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    String f_host_hostname = "";
                    String f_host_mac = "";
                    String f_host_description = "";
                    String f_host_location = "";
                    String f_host_total = "";
                    String f_host_state = "";
                    String f_host_error_state = "";
                    String f_host_device_name = "";
                    int thread_index = j;

                    // The arguments are the same as in the fast walk. Only the fetch method
                    // differs.
                    ThreadStart threadStart = new ThreadStart(() => fetch_full_walk(thread_index.ToString(), unique_tick_id, discovery_ip_addresses[i + thread_index].ToString(), configuration.snmp_version, getSAParam(configuration), community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.stub, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, discovery_ip_addresses[i + thread_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, DateTime.Now, "all0"));
                    threads[j] = new Thread(threadStart);
                    threads[j].Start();
                    System.Threading.Thread.Sleep(50);
                }

                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    threads[j].Join();
                }
            }
            return full_walk_devices;
        }
        /// <summary>
        /// Works the same way as manualFullWalk, but first makes sure local_store_path exists. It
        /// then passes the path as an extra final argument to fetch_full_walk_local_store and
        /// returns the static full_walk_devices_ls list.
        /// </summary>
        public static List<DeviceCommonData> manualFullWalkWLocalStore(DCAData configuration, string range, string community_name, string unique_tick_id, string local_store_path)
        {
            Thread[] threads = new Thread[MAX_THREADS];
            List<string> discovery_ip_addresses = SystemHelper.getIPs(range);
            if (configuration.snmp_version.Equals("3"))
            {
                SystemHelper.log("manualFullWalkWLocalStore", "snmp_version: " + configuration.snmp_version + " security_name: " + configuration.security_name + " security_level: " + configuration.security_level + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            else
            {
                SystemHelper.log("manualFullWalkWLocalStore", "snmp_version: " + configuration.snmp_version + " community_name: " + community_name + " count:" + discovery_ip_addresses.Count + " range:" + range);
            }
            
            // The directory is created before any thread starts, so every fetch thread receives a
            // path that already exists.
            if (!Directory.Exists(local_store_path))
            {
                Directory.CreateDirectory(local_store_path);
            }
            // The list is reset on each call, the same as the other manual walks, but it is
            // separate from full_walk_devices.
            full_walk_devices_ls = new List<DeviceCommonData>();

            for (int i = 0; i < discovery_ip_addresses.Count; i += MAX_THREADS)
            {

                int j;
                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    String f_host_hostname = "";
                    String f_host_mac = "";
                    String f_host_description = "";
                    String f_host_location = "";
                    String f_host_total = "";
                    String f_host_state = "";
                    String f_host_error_state = "";
                    String f_host_device_name = "";
                    int thread_index = j;

                    // The local store path is the only argument added compared with
                    // manualFullWalk.
                    ThreadStart threadStart = new ThreadStart(() => fetch_full_walk_local_store(thread_index.ToString(), unique_tick_id, discovery_ip_addresses[i + thread_index].ToString(), configuration.snmp_version, getSAParam(configuration), community_name, configuration.port, configuration.timeout, configuration.retry, configuration.dca_data, configuration.stub, configuration.is_printer_oids, configuration.starting_oid, "", 0, Global_deep, f_host_hostname, f_host_mac, f_host_description, discovery_ip_addresses[i + thread_index].ToString(), f_host_location, f_host_total, f_host_state, f_host_error_state, f_host_device_name, 1, DateTime.Now, "all0", local_store_path));
                    threads[j] = new Thread(threadStart);
                    threads[j].Start();
                    System.Threading.Thread.Sleep(50);
                }

                for (j = 0; j < MAX_THREADS && (i + j) < discovery_ip_addresses.Count; j++)
                {
                    // All threads in the batch are joined before the next batch, so
                    // full_walk_devices_ls is returned only after the last address has been
                    // walked.
                    threads[j].Join();
                }
            }
            return full_walk_devices_ls;
        }

    }
}
