/*
 * Walks a device's SNMP tree with GetNext requests, writes every returned variable into a text
 * block, and copies selected values (name, description, MAC, state, page counter, location, device
 * name) into the host_* locals. The call that entered with deep equal to Global_deep then may
 * append extra scopes, files the device into the static full_walk_devices and
 * offline_new_devices_found lists, and returns a status string. Configuration is built either
 * through a remote service stub or from offline sources: readDataConfig finds the local identity
 * record, getPrinterServerData wraps it with machine details, and getConfigurationDataV2 fetches
 * and checks the tag/value configuration, converts it and loads the ignored MAC list. The shared
 * static running flag is set when loading starts and cleared on each path that fails.
 */
using System;
using System.Net;
using SnmpSharpNet;
using System.Linq;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32.TaskScheduler;
using System.Net.NetworkInformation;
using System.IO;
using System.ServiceModel;
using System.Net.Security;


using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using System.IO.Compression;
using System.Xml.Serialization;
using CsvHelper;
using CsvHelper.Configuration;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        /// <summary>
        /// Walks one host from starting_oid and returns either a status string or the walk text.
        /// ret carries text gathered so far, and deep limits how often the walk may be handed on
        /// after a failed request. Possible results are "NO RESPONSE" or "NO RESPONSE E" when the
        /// probe fails, "ABORT" when the abort flag is seen during the walk or scopes, "" when it
        /// is seen while storing, "OK" once stored or ignored, "ERROR" after an unexpected
        /// exception, and otherwise the walk text, possibly ending with the DEEPEND_COUNT marker or
        /// starting with a timeout line.
        /// </summary>
        private static string fetch_full_walkOffline_v1(
            String thread_name,
            String unique_tick_id,
            String host,
            String snmp_version,
            SecureAgentParameters sa_param,
            String community_name,
            int port,
            int timeout_ms,
            int retry,
            FenviTo.PPSPrinterServerData dca_data,
            List<String> is_printer_oids,
            String starting_oid,
            String ret,
            int cnt,
            int deep,
            String host_hostname,
            String host_mac,
            String host_description,
            String host_ip,
            String host_location,
            String host_total,

            String host_state,
            String host_error_state,

            String host_device_name,
            int mac_i,
            DateTime startingdate,
            String data_scope)
        {

            // Snapshot of the line count on entry, so the no-reply log below can tell whether this
            // call added any lines.
            int start_cnt = cnt;

            try
            {
                Console.WriteLine("fetch_full_walkOffline host: " + host + " thread name: " + thread_name);
                // The same startingdate is passed along when the walk is handed on, so the
                // five-minute budget covers the whole walk of this host and not one call. When it
                // is used up, a timeout line is put in front of the text collected so far and
                // returned without any request.
                if ((DateTime.Now - startingdate).TotalMinutes > 5)
                {
                    SystemHelper.log(host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }

                if (deep == Global_deep)
                {
                    try
                    {
                        // Only a call entering with deep equal to Global_deep clears the collected
                        // host fields and sets host_ip from host; any other call keeps the values
                        // it was given.
                        host_hostname = "";
                        host_mac = "";
                        host_description = "";
                        host_ip = host;
                        host_location = "";
                        host_total = "";

                        host_state = "";
                        host_error_state = "";

                        host_device_name = "";
                        // The probe uses the caller's snmp_version, security parameters, community
                        // and is_printer_oids. A false result or an exception ends the call before
                        // any walk request is sent.
                        if (!checkip(host, port, snmp_version, sa_param, community_name, is_printer_oids))
                        {
                            SystemHelper.log(host + " No response from host", host);
                            Console.WriteLine("No response from host " + host);
                            return "NO RESPONSE";
                        }
                    }
                    catch (Exception)
                    {
                        SystemHelper.log(host_ip + " No response from host e", host_ip);
                        Console.WriteLine("No response from host e " + host_ip);
                        return "NO RESPONSE E";
                    }
                }

                // Every call uses up one level of depth before doing any work. A call entering
                // with deep 1 drops to 0 here, sends nothing, and returns ret with the
                // DEEPEND_COUNT marker on its own line, which the outermost call looks for later.
                deep--;
                if (deep <= 0)
                {
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                }
                try
                {

                    // SNMP community name
                    OctetString community = new OctetString(community_name);
                    // Define agent parameters class
                    AgentParameters param = new AgentParameters(community);
                    // Set SNMP version to 1
                    param.Version = SnmpVersion.Ver1;

                    // Construct the agent address object
                    // IpAddress class is easy to use here because
                    // it will try to resolve constructor parameter if it doesn't
                    // parse to an IP address
                    IpAddress agent = new IpAddress(host_ip);
                    // The walk itself is sent as SNMP version 1 with the community string and a
                    // fixed retry count of 3; snmp_version, sa_param and retry are only passed on
                    // to checkip, getValues and the hand-off call. The address used is host_ip,
                    // which equals host on a first call.
                    UdpTarget target = new UdpTarget((IPAddress)agent, port, timeout_ms, 3);
                    Oid root_oid = new Oid(starting_oid);
                    // Only variables under .1.3.6 are accepted; the first returned OID outside it
                    // ends the loop.
                    Oid rootfilter = new Oid(".1.3.6");
                    // Three clones of the start OID trail the walk: lastOid is the next OID to ask
                    // for, lastOid3 the one before, and lastOid2 the one before that. After
                    // answers v1, v2 and v3 they hold v3, v2 and v1, so a hand-off after a failed
                    // request starts again from lastOid2 and asks for the last two positions
                    // again.
                    Oid lastOid2 = (Oid)root_oid.Clone();
                    Oid lastOid = (Oid)root_oid.Clone();
                    Oid lastOid3 = (Oid)root_oid.Clone();

                    // pdu class used for all requests
                    Pdu pdu = new Pdu(PduType.GetNext);
                    int cnt_repeat = 0;
                    // The loop runs until lastOid becomes null: after an agent error status, after
                    // leaving .1.3.6 or reaching MAX_OID_LINES, or after a failed request has been
                    // handed on. Each pass asks GetNext for exactly one OID.
                    while (lastOid != null)
                    {
                        cnt_repeat++;
                        // make sure we receive a response
                        if (pdu.RequestId != 0)
                        {
                            pdu.RequestId += 1;
                        }
                        // clear Vb collection for next request
                        pdu.VbList.Clear();
                        // add oid to retrieve to the pdu
                        pdu.VbList.Add(lastOid);

                        SnmpV1Packet result = null;
                        try
                        {
                            // make the request
                            result = (SnmpV1Packet)target.Request(pdu, param);
                        }
                        catch (Exception)
                        {
                            // When Request throws, the target is closed and dropped, the thread
                            // waits 5 seconds, and the walk is handed to fetch_full_walkOffline
                            // starting from lastOid2. It receives the text, count, remaining deep
                            // and host fields gathered so far. Its return value replaces ret, and
                            // this loop then ends.
                            try
                            {
                                target.Close();
                                // Setting target to null makes the close after the loop skip it.
                                target = null;
                            }
                            catch (Exception ec)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep + " " + ec);
                            }
                            Thread.Sleep(5000);

                            ret = fetch_full_walkOffline(
                             thread_name,
                             unique_tick_id,
                             host,
                             snmp_version,
                             sa_param,
                             community_name,
                             port,
                             timeout_ms,
                             retry,
                             dca_data,
                             is_printer_oids,
                             lastOid2.ToString(),
                             ret,
                             cnt,
                             deep,
                             host_hostname,
                             host_mac,
                             host_description,
                             host_ip,
                             host_location,
                             host_total,
                             host_state,
                             host_error_state,
                             host_device_name,
                             mac_i,
                             startingdate,
                             data_scope);

                            result = null;
                            lastOid = null;
                        }
                        // if result is null then agent didn't reply or we couldn't parse the reply.
                        if (result != null)
                        {
                            // ErrorStatus other then 0 is an error returned by
                            // the Agent - see SnmpConstants for error definitions
                            if (result.Pdu.ErrorStatus != 0)
                            {
                                // An agent error status ends the walk without logging; the lines
                                // already in ret are kept.
                                lastOid = null;
                            }
                            else
                            {
                                // Abort is checked once per reply. The target is closed here
                                // because this return skips the close after the loop.
                                if (abort)
                                {
                                    target.Close();
                                    return "ABORT";
                                }
                                // Reply variables are returned in the same order as they were added
                                //  to the VbList
                                foreach (Vb v in result.Pdu.VbList)
                                {
                                    // Each accepted variable is written to ret as "oid type value"
                                    // on its own line and moves the three trailing OIDs forward.
                                    // cnt counts lines across hand-offs because it is passed
                                    // along, so MAX_OID_LINES caps the whole host rather than one
                                    // call.
                                    if (rootfilter.IsRootOf(v.Oid) & cnt < MAX_OID_LINES)
                                    {
                                        cnt++;
                                        ret += v.Oid.ToString() + " " + v.Value.Type.ToString() + " " + v.Value.ToString() + Environment.NewLine;
                                        lastOid2 = lastOid3;
                                        lastOid3 = lastOid;
                                        lastOid = v.Oid;

                                        string oid = v.Oid.ToString();

                                        String type = SnmpConstants.GetTypeName(v.Value.Type);

                                        string value = v.Value.ToString();


                                        // The OIDs below are compared as plain strings with the
                                        // exact instance text. A value is only captured when the
                                        // walk passes that exact instance, and a later match
                                        // overwrites an earlier one.
                                        if (oid == "1.3.6.1.2.1.1.5.0")
                                        {
                                            host_hostname = value;
                                        }

                                        if (oid == "1.3.6.1.2.1.1.1.0" || oid == "1.3.6.1.2.1.1.1")
                                        {

                                            host_description = value;
                                        }

                                        // Only the interface entry with index mac_i is taken, and
                                        // only until a MAC is found. Values shorter than 12
                                        // characters after trimming, or every value when
                                        // force_mac_hex is set, are reformatted by
                                        // convertHexValues. An all-zero or empty result moves
                                        // mac_i on, so with mac_i 1 and a zero entry at ...6.1 the
                                        // walk accepts ...6.2 when it arrives later. Otherwise
                                        // spaces are removed, the text is lowercased, and it is
                                        // passed through RemoveUnwantedCharacters.
                                        if (oid.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i) && host_mac == "") // PhysicalAddress
                                        {
                                            if (value.Trim().Length < 12 || force_mac_hex)
                                            {
                                                value = convertHexValues(v);
                                            }
                                            if (value.Trim().Replace(" ", "") == "000000000000" || value.Trim().Replace(" ", "") == "")
                                            {
                                                mac_i++;
                                            }
                                            else
                                            {
                                                host_mac = RemoveUnwantedCharacters(value.Trim().Replace(" ", "").ToLower());
                                            }
                                        }

                                        if (oid == "1.3.6.1.2.1.25.3.5.1.1.1") //host state
                                        {
                                            host_state = value;
                                        }
                                        if (oid == "1.3.6.1.2.1.25.3.5.1.2.1") //host error state
                                        {
                                            host_error_state = value;
                                        }

                                        if (oid == "1.3.6.1.2.1.43.10.2.1.4.1.1") //cloudpagecounter
                                        {
                                            host_total = value;

                                        }

                                        if (oid == "1.3.6.1.2.1.1.6.0") //host location
                                        {
                                            host_location = value;
                                        }
                                        if (oid == "1.3.6.1.2.1.25.3.2.1.3.1") //host device_name
                                        {
                                            host_device_name = value;
                                        }
                                    }
                                    else
                                    {
                                        // Leaving .1.3.6 or reaching MAX_OID_LINES ends the walk;
                                        // the stop point is logged with count, depth and last OID.
                                        SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt + " deep " + deep + " last oid: " + lastOid);
                                        lastOid = null;
                                    }
                                }
                                continue;
                            }
                        }

                        else
                        {
                            // Reached when there is no reply packet. It is logged only when this
                            // call gathered no lines, or when this is the outermost call.
                            if (start_cnt == cnt || deep == Global_deep - 1)
                            {
                                SystemHelper.log(host_ip + " " + host_ip, cnt + " deep " + deep + "No response received from SNMP agent.");
                            }
                        }
                    }

                    if (lastOid == null && deep == Global_deep - 1)
                    {
                        SystemHelper.log(host_ip + " lastOid is null 2", thread_name + " on host " + host + " deep " + deep + " cnt " + cnt + " oid: " + starting_oid);
                    }

                    // target is already null if it was closed in the failure path.
                    if (target != null)
                    {
                        target.Close();
                    }

                    // Only a call that entered with deep equal to Global_deep reaches this block,
                    // so extra scopes and storing happen once per host, after any hand-off has
                    // returned.
                    if (deep == Global_deep - 1)
                    {
                        // The marker means some call ran out of depth, so every entry of
                        // GLOBAL_oid_scopes is also fetched and appended to ret. An entry ending
                        // in '.' goes to getValues as a subtree start with Global_deep, and any
                        // other entry is trimmed and sent as a single Get. A failing entry is
                        // logged and the loop moves on; an empty entry throws on its
                        // last-character index and is skipped that way.
                        if (ret.Contains(DEEPEND_COUNT))
                        {
                            SystemHelper.log("DEEPEND_COUNT", host_ip.ToString());
                            try
                            {
                                for (int i = 0; i < GLOBAL_oid_scopes.Count; i++)
                                {
                                    try
                                    {
                                        if (GLOBAL_oid_scopes[i][GLOBAL_oid_scopes[i].Length - 1] == '.')
                                        {
                                            ret += getValues(host, snmp_version,
                                            sa_param,
                                            community_name, port, timeout_ms, retry, GLOBAL_oid_scopes[i], "", Global_deep);
                                        }
                                        else
                                        {
                                            Pdu pdu2 = new Pdu(PduType.Get);
                                            pdu2.VbList.Add(GLOBAL_oid_scopes[i].Trim());
                                            ret += getValues(host, snmp_version,
                                                sa_param,
                                                community_name, port, timeout_ms, retry, pdu2);
                                        }
                                        // Abort is checked after each scope, so a long scope list
                                        // can stop between entries.
                                        if (abort)
                                        {
                                            return "ABORT";
                                        }
                                    }
                                    catch (Exception e2)
                                    {
                                        SystemHelper.log("DEEPEND_COUNT " + i + "  error", host_ip + " " + e2);
                                    }

                                }

                            }
                            catch (Exception e1)
                            {
                                SystemHelper.log("DEEPEND_COUNT error", host_ip + " " + e1);
                            }
                        }

                        try
                        {
                            SystemHelper.log(host_ip + " return send", host_ip + " " + cnt + " " + deep + " " + ret.Length);

                            // An empty ret skips storing, and the call returns that empty text.
                            if (ret != "")
                            {
                                try
                                {

                                    // Every walked device, including ones ignored just below, is
                                    // added to full_walk_devices with its line count. Split('\n')
                                    // on text ending in a newline gives one extra empty element,
                                    // so three lines count as 4.
                                    full_walk_devices.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, DateTime.Now, ret.Split('\n').Length));
                                    if (ignored_mac != null)
                                    {
                                        for (int i = 0; i < ignored_mac.Count; i++)
                                        {
                                            // A device whose MAC equals an ignored_mac entry is
                                            // reported as "OK" without being queued; an empty MAC
                                            // never matches.
                                            if (host_mac.Equals(ignored_mac[i]) & host_mac != "")
                                            {
                                                SystemHelper.log(host_ip + " IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";
                                            }
                                        }
                                    }

                                    if (abort)
                                    {
                                        // Abort at this point returns an empty string rather than
                                        // "ABORT".
                                        return "";
                                    }
                                    Console.WriteLine("Store walk data for host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID);
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk Data " + data_scope, "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID + " cnt: " + cnt);

                                    // These are the defaults when no stored record matches the
                                    // MAC. A match replaces ExtraField7 and ExtraField8 together
                                    // when its ExtraField7 is non-empty, and replaces ExtraField9
                                    // on its own.
                                    String ext7 = "NF";
                                    String ext8 = "Not found";
                                    String ext9 = "";

                                    // Semicolons become commas in the MAC here and in every field
                                    // of the record built below, whose tag and value lists use ';'
                                    // between items.
                                    DeviceCommonData temp_search = searchDeviceCommonData(host_mac.Replace(";", ","));

                                    if (temp_search != null)
                                    {
                                        if (temp_search.ExtraField7 != "")
                                        {
                                            ext7 = temp_search.ExtraField7;
                                            ext8 = temp_search.ExtraField8;
                                        }
                                        if (temp_search.ExtraField9 != "")
                                        {
                                            ext9 = temp_search.ExtraField9;
                                        }
                                    }

                                    // A device is queued when ExtraField7 holds a real value. It
                                    // is also queued when ExtraField7 is null, empty, a single
                                    // space or "NF" and
                                    // addNFdevicetypedevices2offline_new_dvices_found is set.
                                    // Otherwise it is left out, but the call still returns "OK".
                                    if (((ext7 == null || ext7 == "" || ext7 == " " || ext7 == "NF") && addNFdevicetypedevices2offline_new_dvices_found) || ((ext7 != null && ext7 != "" && ext7 != " " && ext7 != "NF")))
                                    {
                                        DeviceCommonData temp = new DeviceCommonData(host_mac.Replace(";", ","), host_ip.Replace(";", ","), host_description.Replace(";", ","), host_hostname.Replace(";", ","), host_location.Replace(";", ","), host_total.Replace(";", ","), DateTime.Now, ret.Split('\n').Length);
                                        // Both lists split into 13 items on ';'. Paired by
                                        // position, each tag name faces an empty value and each
                                        // "D" faces a "D".
                                        temp.PpTagList = "PPIp;D;PPName;D;PPDescription;D;PPDevice;D;PPLocation;D;PP101;D;PPOReadingDateOffline";
                                        temp.PpValueList = ";D;;D;;D;;D;;D;;D;";
                                        temp.ExtraField7 = ext7;
                                        temp.ExtraField8 = ext8;
                                        temp.ExtraField9 = ext9;

                                        offline_new_devices_found.Add(temp);
                                        // With copy_offline_new_devices_2_devices set, the matched
                                        // record gets the same extra fields and is merged with
                                        // temp through update2 under data_scope; without a match a
                                        // fresh record is built from temp. setDeviceCommonData
                                        // receives the result.
                                        if (copy_offline_new_devices_2_devices)
                                        {
                                            if (temp_search != null)
                                            {
                                                temp_search.ExtraField7 = ext7;
                                                temp_search.ExtraField8 = ext8;
                                                temp_search.ExtraField9 = ext9;
                                            }
                                            if (temp_search != null)
                                            {
                                                setDeviceCommonData(temp_search.update2(temp, data_scope));
                                            }
                                            else
                                            {
                                                setDeviceCommonData(new DeviceCommonData().update2(temp, data_scope));
                                            }

                                        }


                                    }

                                    return "OK";
                                }
                                catch (Exception e)
                                {
                                    // A storing failure is only logged. The call then returns ret
                                    // instead of "OK".
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk " + host, e.ToString());
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, e.ToString());
                        }
                        return ret;
                    }

                    // Calls below the outermost level skip scopes and storing and return the text
                    // they gathered.
                    SystemHelper.log(unique_tick_id + " " + host_ip + " return", host_ip + " " + cnt + " " + deep);

                    return ret;

                }
                catch (Exception e)
                {
                    SystemHelper.log(host_ip, cnt + " " + e.ToString());
                }

            }
            catch (Exception e)
            {
                SystemHelper.log(host_ip, cnt + " " + e.ToString());
            }
            // An exception outside the handled spots ends here, and the call reports "ERROR"
            // instead of the collected text.
            SystemHelper.log(host_ip + " no ret data", host + " " + thread_name);

            return "ERROR";
        }

        /// <summary>
        /// null or "" gives an empty list. Otherwise every piece is kept, so "a;;b;" with ';' gives
        /// four items: "a", "", "b" and "".
        /// </summary>
        public static List<String> getList(String list_in_str, char delimiter)
        {
            if (list_in_str == null)
            {
                return new List<String>();
            }
            if (list_in_str == "")
            {
                return new List<String>();
            }
            return list_in_str.Split(delimiter).ToList<String>();
        }

        /// <summary>
        /// Both entry points only pick the mode: offline reads configuration locally, and the other
        /// uses the remote stub.
        /// </summary>
        public static DCAData getConfigurationDataOffline()
        {
            return getConfigurationDataV2(false);
        }
        public static DCAData getConfigurationData()
        {
            return getConfigurationDataV2(true);
        }
        /// <summary>
        /// Both modes first read the local identity record. Online mode checks it with echo and
        /// fetches the config with getConfig, while offline mode reads it with
        /// readPPSConfigOffline. The tag and value strings are checked and converted with
        /// convert2configuration, and the result carries the stub, raw config and identity data.
        /// Every failure returns null with running cleared, and success leaves running true.
        /// </summary>
        public static DCAData getConfigurationDataV2(bool online)
        {
            SystemHelper.log("service", "DCA version " + DCA_VERSION);
            SystemHelper.log("getConfigurationData", "start");

            if (!online)
            {
                SystemHelper.log("getConfigurationData", "OFFLINE config");
            }

            running = true;

            FenviTo.Service2Client stub = null;
            FenviTo.PPSConfig dca_config = null;
            FenviTo.PPSPrinterServerData dca_data = null;
            try
            {
                if (online)
                {
                    stub = getStub();
                    SystemHelper.log("service", "Preparing stub 1");
                }

                Console.WriteLine("Preparing dca_data");
                SystemHelper.log("service", "Preparing dca_data");

                // readDataConfig may return null; reading its fields then throws, and the catch
                // below returns null.
                dca_data = getPrinterServerData(readDataConfig());
                SystemHelper.log("service", "Preparing stub 2");


                if (online)
                {
                    // echo must answer with the same Id as dca_data. dca_message and dca_id are
                    // stored before that check, so they are set even when the echo is rejected.
                    FenviTo.PPSReply echo_message = stub.echo(dca_data);
                    SystemHelper.log("service", "Preparing stub 3");
                    SystemHelper.log("DCA status", echo_message.ppMessage);
                    dca_message = echo_message.ppMessage;
                    dca_id = dca_data.Id;
                    if (echo_message.Id != dca_data.Id)
                    {
                        SystemHelper.log("echo", "No response from PAT Cloud message: " + echo_message.ppMessage);

                        running = false;
                        return null;
                    }

                    if (echo_message.ppFile != null)
                    {
                        SystemHelper.log("activation pdf", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
                        // An activation file sent with the echo reply is written as activate.pdf
                        // through WriteAllBytes, which replaces any existing file.
                        File.WriteAllBytes(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "activate.pdf", echo_message.ppFile);
                    }
                    else
                    {
                        SystemHelper.log("no activation pdf", SystemHelper.adddirifnot(MAIN_FOLDER_PATH));
                    }

                    // getConfig is called with 0 as its second argument, and a null reply stops
                    // the load.
                    dca_config = stub.getConfig(dca_data, 0);

                    if (dca_config == null)
                    {
                        Console.WriteLine("dca_config is null!");
                        SystemHelper.log("dca config is null!", "");
                        running = false;
                        return null;
                    }
                }
                else //offline mode
                {
                    Console.WriteLine("Preparing stub 3 - Offline");
                    dca_config = new FenviTo.PPSConfig();

                    SystemHelper.log("service", "Preparing stub 3 - Offline");

                    // Exceptions from readPPSConfigOffline reach the catch below and are logged as
                    // missing offline configuration.
                    dca_config = DeviceWalker.readPPSConfigOffline();
                }
            }
            catch (Exception e)
            {
                if (!online)
                {
                    SystemHelper.log("ERROR get configuration from license file (Offline configuration is missing)", e.ToString());
                }
                else
                {
                    SystemHelper.log("ERROR get configuration from PAT Cloud", e.ToString());
                }
                Console.WriteLine(e.ToString());
                running = false;
                return null;
            }
            try
            {
                if (!online)
                {
                    SystemHelper.log("config from license file (offline) tags", dca_data.ppSerial_number + " " + dca_config.ppPPData_tags);
                    SystemHelper.log("config from license file (offline) values", dca_data.ppSerial_number + " " + dca_config.ppPPData_values);
                    Console.WriteLine("config from license file (offline) tags " + dca_data.ppSerial_number + " " + dca_config.ppPPData_tags);
                    Console.WriteLine("config from license file (offline) values " + dca_data.ppSerial_number + " " + dca_config.ppPPData_values);


                }
                else
                {
                    SystemHelper.log("config from PAT Cloud tags", dca_data.ppSerial_number + " " + dca_config.ppPPData_tags);
                    SystemHelper.log("config from PAT Cloud values", dca_data.ppSerial_number + " " + dca_config.ppPPData_values);
                    Console.WriteLine("config from PAT Cloud tags " + dca_data.ppSerial_number + " " + dca_config.ppPPData_tags);
                    Console.WriteLine("config from PAT Cloud values " + dca_data.ppSerial_number + " " + dca_config.ppPPData_values);
                }

                List<String> Config_tagstemp = getList(dca_config.ppPPData_tags, ';');
                List<String> Config_valuestemp = getList(dca_config.ppPPData_values, ';');
                // Tags and values pair up by position, so the counts must match and there must be
                // at least two values. For example, tags "a;b;c" with values "1;2" gives 3 and 2
                // and fails; a null string gives 0 items and fails too.
                if (Config_tagstemp.Count != Config_valuestemp.Count || Config_valuestemp.Count < 2)
                {
                    if (!online)
                    {
                        SystemHelper.log("WRONG CONFIG FROM LICENSE FILE (offline)", dca_config.ppPPData_values);
                    }
                    else
                    {
                        SystemHelper.log("WRONG CONFIG FROM PAT Cloud", dca_config.ppPPData_values);
                    }
                    Console.WriteLine("ERROR Wrong config " + Config_tagstemp.Count + " " + Config_valuestemp.Count);
                    SystemHelper.log("wrong config", Config_tagstemp.Count + " " + Config_valuestemp.Count);

                    Console.WriteLine(dca_config.ppPPData_tags);
                    Console.WriteLine(dca_config.ppPPData_values);

                    running = false;

                    return null;
                }

                DCAData Config_data = convert2configuration(Config_tagstemp, Config_valuestemp);

                try
                {
                    // The ignored MAC list is refreshed only when a stub exists, which means
                    // online; offline, ignored_mac keeps whatever it already held. Online, it is
                    // reset first, so a failed or empty check_data2 reply leaves it empty.
                    if (stub != null)
                    {
                        ignored_mac = new List<String>();
                        FenviTo.PPSReply ignored_mac_reply = stub.check_data2(dca_data);
                        if (ignored_mac_reply != null && ignored_mac_reply.ppPPData_values != null)
                        {
                            // The reply values are comma-separated. Blank entries are removed
                            // walking backwards, so RemoveAt never shifts entries still to be
                            // checked; "aa, ,bb" gives "aa" and "bb".
                            ignored_mac = getList(ignored_mac_reply.ppPPData_values, ',');

                            for (int i = ignored_mac.Count - 1; i >= 0; i--)
                            {
                                if (ignored_mac[i].Trim().Equals(""))
                                {
                                    ignored_mac.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    SystemHelper.log("ignored mac list", e.ToString());
                }

                Config_data.stub = stub;
                Config_data.dca_config = dca_config;
                Config_data.dca_data = dca_data;

                return Config_data;
            }
            catch (Exception e)
            {
                SystemHelper.log("working part", e.ToString());
            }
            // Reached only when the block above throws, so the "end" log is written on this path
            // alone.
            running = false;
            SystemHelper.log("getConfigurationData", "end");

            return null;
        }

        /// <summary>
        /// Builds the identity record used by both modes from the local record's data1, data2 and
        /// data3, plus the machine's IP, MAC, DCA_VERSION and Windows product name.
        /// </summary>
        private static FenviTo.PPSPrinterServerData getPrinterServerData(PrinterRecord config)
        {

            String os_ver = "";

            try
            {
                // Registry.GetValue returns null for a missing key, so ToString throws and os_ver
                // stays ""; a missing value returns the "" default instead.
                os_ver = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "").ToString();

                SystemHelper.log("get version", os_ver);
            }
            catch (Exception e)
            {
                SystemHelper.log("get version", e.ToString());
            }





            return new FenviTo.PPSPrinterServerData()
            {
                ppSerial_number = config.data1,
                Id = config.data2,

                ppDevice_ID = config.data3,
                ppIp_address = SystemHelper.GetLocalIPAddress(),
                ppMac_address = SystemHelper.GetCurrentMAC(),
                ppVersion = DCA_VERSION,
                ppDevice_model = os_ver,
                ppDevice_model_ID = ""
            };
        }

        /// <summary>
        /// Looks for the identity record in three places, trying each only if the previous one gave
        /// no record or an empty data1: registerService, then bdata.dat in the application base
        /// directory, then bdata.dat in MAIN_FOLDER_PATH. Each file is read through IniFile with
        /// keys data1 to data4 and "DCA". A failing read sets the result to null, and whatever the
        /// last attempt produced is returned as is.
        /// </summary>
        private static PrinterRecord readDataConfig()
        {

            PrinterRecord temp = registerService();

            String temp_temp = "";
            if (temp != null)
            {
                temp_temp = temp.data1;
            }
            if (temp == null || temp_temp == "")
            {
                try
                {
                    IniFile file = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "bdata.dat");
                    temp = new PrinterRecord();
                    temp.data1 = file.Read("data1", "DCA");
                    temp.data2 = file.Read("data2", "DCA");
                    temp.data3 = file.Read("data3", "DCA");
                    temp.data4 = file.Read("data4", "DCA");
                }
                catch (Exception e)
                {
                    temp = null;
                    Console.WriteLine(e.ToString());
                    SystemHelper.log("reading bdata.dat1",e.ToString());
                }
            }
            // The second file is also tried when the first was read but gave an empty data1, and
            // its values replace the first's completely.
            if (temp == null || temp.data1 == "")
            {
                try
                {
                    IniFile file = new IniFile(MAIN_FOLDER_PATH + "bdata.dat");
                    temp = new PrinterRecord();
                    temp.data1 = file.Read("data1", "DCA");
                    temp.data2 = file.Read("data2", "DCA");
                    temp.data3 = file.Read("data3", "DCA");
                    temp.data4 = file.Read("data4", "DCA");

                }
                catch (Exception e)
                {
                    temp = null;
                    Console.WriteLine(e.ToString());
                    SystemHelper.log("reading bdata.dat2", e.ToString());

                }
            }

            return temp;
        }


    }

}
