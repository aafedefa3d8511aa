/*
 * Walks an SNMP agent's OID tree with repeated GetNext requests, writes each returned binding as
 * one text line, and takes a few device details (hostname, description, MAC, state, error state,
 * total, location, device name) from fixed OIDs as they go by. fetch_full_walk picks a walker by
 * SNMP version. The v3 walker authenticates with SecureAgentParameters and uploads the finished
 * text through the Service2Client stub. The v1 local-store walker uses the community string and
 * writes the text to a file named after the host's IP. On a failed request both walkers hand off
 * to a nested walk call that resumes near the last OID, with deep as the retry budget: the entry
 * frame probes the host, and only the frame at Global_deep - 1 finalizes, using the class's shared
 * static abort flag, limits and device lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CsvHelper;
using Microsoft.Win32;
using Newtonsoft.Json;
using FenviTo;
using rtc_client;
using SnmpSharpNet;

namespace dca_lib
{

    public partial class DeviceWalker
    {

        /// <summary>
        /// Walks a host with SNMPv1 from starting_oid and, in the finalizing frame, saves the
        /// collected text under local_store_path. Callers start it with deep equal to Global_deep
        /// so the host fields are reset and the host probed; nested retries pass the
        /// already-reduced deep. The host_* and mac_i parameters are per-frame copies, so values a
        /// nested retry finds do not flow back and the top frame stores only what it saw itself.
        /// The result is "OK", "ABORT", "", "ERROR", a no-response code, or the accumulated walk
        /// text.
        /// </summary>
        public static string fetch_full_walk_local_store_v1(string thread_name, string unique_tick_id, string host, string snmp_version,
        SecureAgentParameters sa_param, string community_name,
        int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, Service2Client stub,
        List<string> is_printer_oids, string starting_oid,
       string ret, int cnt, int deep, string host_hostname, string host_mac,
       string host_description, string host_ip, string host_location, string host_total, string host_state,
       string host_error_state, string host_device_name,
       int mac_i, DateTime startingdate, string data_scope, string local_store_path)
        {

            int startCount = cnt;

            try
            {
                Console.WriteLine("fetch_full_walk_local_store_v1 host: " + host + " thread name: " + thread_name);

                // startingdate is passed unchanged into every nested retry, so the five-minute cap
                // covers the whole walk of a host, not one frame; on expiry the timeout note is
                // put before what was collected and returned without the store step.
                if ((DateTime.Now - startingdate).TotalMinutes > 5)
                {

                    SystemHelper.log(host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }

                // Only the entry frame (deep equal to Global_deep) clears the per-host fields and
                // probes with checkip; a negative probe or any exception during it ends the walk
                // with a no-response code before any GetNext is sent.
                if (deep == Global_deep)
                {
                    try
                    {

                        host_hostname = "";
                        host_mac = "";
                        host_description = "";
                        // host_ip takes the host argument here, and every later request in this
                        // frame and in nested frames addresses host_ip.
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

                    catch (Exception)
                    {
                        SystemHelper.log(host_ip + " No response from host e", host_ip);
                        Console.WriteLine("No response from host e " + host_ip);
                       
                        return "NO RESPONSE E";
                    }
                }

                // deep is a retry budget. Example with Global_deep 3: the entry frame drops to 2
                // (Global_deep - 1, the finalizing frame); a failed request recurses with 2, which
                // drops to 1 and walks; another failure recurses with 1, which drops to 0 and
                // returns at once with the DEEPEND_COUNT marker appended.
                deep = deep - 1;
                if (deep <= 0)
                {
                    // The marker travels back up inside ret; the finalizing frame looks for it to
                    // decide whether to run the GLOBAL_oid_scopes fallback.
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                }

                try
                {

                    // Requests in this method use SNMPv1 with the community string; sa_param is
                    // only forwarded to other calls.
                    AgentParameters param1 = new AgentParameters(new OctetString(community_name));

                    param1.Version = SnmpVersion.Ver1;
                    IpAddress peer1 = new IpAddress(host_ip);

                    // The target is built with a fixed retry count of 3; the retry argument is
                    // only forwarded to getValues and nested calls.
                    UdpTarget target1 = new UdpTarget((IPAddress)peer1, port, timeout_ms, 3);
                    
                    // Three cursors start at starting_oid: lastOid1 is the OID the next GetNext
                    // asks after, prevOid1 the one before it, and llastOid1 two steps back, used
                    // as the resume point when a request fails.
                    Oid rootOid1 = new Oid(starting_oid);

                    // Only bindings under .1.3.6 are accepted; anything outside ends the walk.
                    Oid snmpOid1 = new Oid(".1.3.6");
                    Oid lastOid1 = (Oid)rootOid1.Clone();
                    Oid prevOid1 = (Oid)rootOid1.Clone();
                    Oid llastOid1 = (Oid)rootOid1.Clone();

                    // Pdu class used for all requests
                    Pdu pdu1 = new Pdu(PduType.GetNext);

                    int emptyCounter = 0;
                    // One GetNext per pass, until the cursor is nulled by an error status, a
                    // binding outside .1.3.6, the MAX_OID_LINES cap, or a failed request handed to
                    // a nested call.
                    while (lastOid1 != null)
                    {
                        emptyCounter++;

                        // Moving the requesId in PDU will enable you to track che response
                        if (pdu1.RequestId != 0)
                        {
                            pdu1.RequestId += 1;
                        }
                        // Clear Oids and VBs from the previous request
                        pdu1.VbList.Clear();
                        // Only one binding is requested each time, the last OID received, so the
                        // agent answers with the next OID in its tree.
                        pdu1.VbList.Add(lastOid1);

                        SnmpV1Packet result1 = null;

                        try
                        {
                            result1 = (SnmpV1Packet)target1.Request(pdu1, param1);
                        }
                        catch (Exception)
                        {
                            // On a failed request the target is closed and dropped, the thread
                            // waits five seconds, and the walk goes on in a nested call to
                            // fetch_full_walk_local_store starting from llastOid1; that call is
                            // handed ret and its result replaces ret.
                            try
                            {
                                target1.Close();
                                target1 = null;
                            }
                            catch (Exception re)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep + " " + re.ToString());
                            }

                            Thread.Sleep(5000);

                            ret = fetch_full_walk_local_store(thread_name, unique_tick_id, host, snmp_version,
                   sa_param, community_name,
                   port, timeout_ms, retry,  dca_data, stub,
                   is_printer_oids, llastOid1.ToString(),
                   ret, cnt, deep, host_hostname, host_mac,
                   host_description, host_ip, host_location, host_total, host_state,
                   host_error_state, host_device_name,
                   mac_i, startingdate, data_scope,  local_store_path);


                            // Nulling both the result and the cursor makes this frame leave the
                            // loop after the nested call; the null result first takes the
                            // no-response branch below.
                            result1 = null;
                            lastOid1 = null;
                        }


                        if (result1 != null)
                        {

                            // A non-zero error status ends the walk; SNMPv1 agents report running
                            // past the end of their tree this way.
                            if (result1.Pdu.ErrorStatus != 0)
                            {

                                lastOid1 = null;
                                break;
                            }
                            else
                            {
                                // abort is checked once per response, so a running walk stops
                                // within one request of the flag being set, with nothing stored.
                                if (abort)
                                {
                                    target1.Close();
                                    return "ABORT";
                                }

                                foreach (Vb v in result1.Pdu.VbList)
                                {

                                    // A binding counts only while it is under .1.3.6 and cnt is
                                    // below MAX_OID_LINES; when either fails, the else branch
                                    // nulls the cursor and the walk ends.
                                    if (snmpOid1.IsRootOf(v.Oid) && cnt < MAX_OID_LINES)
                                    {

                                        cnt++;
                                        // Each line is OID, type and value separated by spaces and
                                        // ended with Environment.NewLine.
                                        ret += v.Oid.ToString() + " " + v.Value.Type.ToString() + " " + v.Value.ToString() + Environment.NewLine;


                                        // Set the last Oid after every get to know where to continue
                                        llastOid1 = (Oid)prevOid1.Clone();

                                        // Trace: after bindings A, B, C the cursors hold llast A,
                                        // prev B, last C, so a resume from llast asks for the
                                        // entry after A and appends B and C to ret a second time.
                                        prevOid1 = (Oid)lastOid1.Clone();
                                        lastOid1 = (Oid)(v.Oid.Clone());


                                        String oid1 = v.Oid.ToString();
                                        String oidType1 = SnmpConstants.GetTypeName(v.Value.Type);
                                        String vbvalue1 = v.Value.ToString();


                                        // Device fields come from an exact string match on the OID
                                        // text; a later match overwrites an earlier one.
                                        if (oid1 == "1.3.6.1.2.1.1.5.0")
                                        {
                                            host_hostname = vbvalue1;
                                        }

                                        if (oid1 == "1.3.6.1.2.1.1.1.0" || oid1 == "1.3.6.1.2.1.1.1")
                                        {
                                            host_description = vbvalue1;
                                        }

                                        // The MAC is read from the interface table entry whose
                                        // last arc is mac_i, and only until one has been found.
                                        if (oid1.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i) && host_mac == "")
                                        {
                                            // Values shorter than 12 characters, or every value
                                            // when force_mac_hex is set, are treated as raw bytes
                                            // and reformatted by convertHexValues.
                                            if (vbvalue1.Trim().Length < 12 || force_mac_hex)
                                            {

                                                vbvalue1 = convertHexValues(v);

                                            }


                                            // An all-zero or empty address moves mac_i to the next
                                            // index; because GetNext walks in order, that entry
                                            // comes later in this same walk. Example: mac_i 1 with
                                            // an all-zero value at index 1 sets mac_i to 2, and
                                            // the value at index 2 is tried next.
                                            if (vbvalue1.Trim().Replace(" ", "").Replace(".", "") == "000000000000" ||
                                                vbvalue1.Trim().Replace(" ", "").Replace(".", "") == "")
                                            {
                                                mac_i = mac_i + 1;
                                            }
                                            else
                                            {

                                                // The stored MAC has spaces and dots removed and is
                                                // lower-cased before RemoveUnwantedCharacters; this
                                                // is the form later compared with ignored_mac
                                                // entries.
                                                host_mac = vbvalue1.Trim().Replace(" ", "").Replace(".", "").ToLower();
                                                host_mac = RemoveUnwantedCharacters(host_mac);
                                            }
                                        }

                                        if (oid1 == "1.3.6.1.2.1.25.3.5.1.1.1")
                                        {
                                            host_state = vbvalue1;
                                        }

                                        if (oid1 == "1.3.6.1.2.1.25.3.5.1.2.1")
                                        {
                                            host_error_state = vbvalue1;

                                        }

                                        if (oid1 == "1.3.6.1.2.1.43.10.2.1.4.1.1")
                                        {
                                            host_total = vbvalue1;

                                        }

                                        if (oid1 == "1.3.6.1.2.1.1.6.0")
                                        {
                                            host_location = vbvalue1;

                                        }

                                        if (oid1 == "1.3.6.1.2.1.25.3.2.1.3.1")
                                        {
                                            host_device_name = vbvalue1;
                                        }

                                    }
                                    else
                                    {
                                        // Reached for a binding outside .1.3.6 or once
                                        // MAX_OID_LINES is hit; nulling the cursor ends the while
                                        // loop.
                                        SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt + " deep " + deep + " last oid: " + lastOid1);
                                        lastOid1 = null;
                                    }


                                }
                            }
                        }
                        else
                        {
                            // result1 is null only after a failed request; the silence is logged
                            // when this frame added no lines or it is the finalizing frame.
                            if (startCount == cnt || deep == Global_deep - 1)
                            {
                                SystemHelper.log(host_ip + " " + host_ip, cnt + " deep " + deep + "No response received from SNMP agent.");


                            }
                        }
                    } // while        



                    if (lastOid1 == null && deep == Global_deep - 1)
                    {
                        SystemHelper.log(host_ip + " lastOid is null 2", thread_name + " on host " + host + " deep " + deep + " cnt " + cnt + " oid: " + starting_oid);
                    }

                    // target1 is null here when a failed request already closed it.
                    if (target1 != null)
                    {
                        target1.Close();
                    }

                    // Only the finalizing frame, one below Global_deep, stores the result; nested
                    // retry frames log and return their text to the caller.
                    if (deep == Global_deep - 1)
                    {
                        // When the marker shows the retry budget ran out, each GLOBAL_oid_scopes
                        // entry is fetched on its own and appended: entries ending in a dot go to
                        // getValues as a subtree with the full Global_deep, the others as a single
                        // Get. A failing entry, including an empty string that cannot be indexed,
                        // is logged and skipped.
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

                                            ret = ret + getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry,
                                                                  GLOBAL_oid_scopes[i], "", Global_deep);
                                        }
                                        else
                                        {
                                            // Trim removes spaces around the OID for the Get,
                                            // while the dot test above looks at the untrimmed last
                                            // character.
                                            Pdu pdu = new Pdu(PduType.Get);
                                            pdu.VbList.Add(GLOBAL_oid_scopes[i].Trim());
                                            ret = ret + getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, pdu);
                                        }
                                        // abort is checked after each scope entry and ends the
                                        // method before anything is stored.
                                        if (abort)
                                        {
                                            return "ABORT";
                                        }


                                    }
                                    catch (Exception et)
                                    {

                                        SystemHelper.log("DEEPEND_COUNT " + i + "  error", host_ip + " " + et);

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                SystemHelper.log("DEEPEND_COUNT error", host_ip + " " + e.ToString());
                            }
                        }

                        try
                        {
                            SystemHelper.log(host_ip + " return send", host_ip + " " + cnt + " " + deep + " " + ret.Length);

                            // An empty ret skips storing, and the method returns that empty string
                            // below.
                            if (ret != "")
                            {
                                try
                                {
                                    // The device is added to full_walk_devices_ls before the
                                    // ignore check, so ignored devices still appear there. The
                                    // last argument is the number of pieces from splitting on
                                    // '\n', one more than the count of complete lines: two lines
                                    // that each end in a newline give 3.
                                    full_walk_devices_ls.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, ret.Split('\n').Length));

                                    if (ignored_mac != null)
                                    {
                                        // A match in ignored_mac returns "OK" without writing the
                                        // file; an empty host_mac never matches.
                                        foreach (string ig_mac in ignored_mac)
                                        {
                                            if (host_mac.Equals(ig_mac) && host_mac!="")
                                            {
                                                SystemHelper.log(host_ip + " IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";

                                            }
                                        }
                                    }

                                    // An abort set at this point returns an empty string and
                                    // nothing is written.
                                    if (abort)
                                    {
                                        return "";
                                    }


                                    FenviTo.PPSMultiData dca_md = new PPSMultiData();
                                    FenviTo.PPSAdditional dca_add = new PPSAdditional();


                                    dca_md.Id = "";
                                    dca_md.ppSerial_number = dca_data.ppSerial_number;
                                    dca_md.ppDevice_ID = dca_data.ppDevice_ID;

                                    dca_md.ppAction = "Send_data";

                                    dca_md.ppArgs = "";

                                    dca_md.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;device_name";
                                    // Semicolons inside values become commas, so the value string
                                    // splits into the same seven fields as the tag list.
                                    dca_md.ppData_value = host_mac.Replace(";", ",") + ";" + host_ip.Replace(";", ",") + ";" + host_description.Replace(";", ",") + ";" + host_hostname.Replace(";", ",") + ";" +
                                        host_location.Replace(";", ",") + ";" + host_total.ToString().Replace(";", ",") + ";"
                                        + host_device_name.ToString().Replace(";", ",");


                                    // The file name is host_ip with each dot turned into an
                                    // underscore, placed under local_store_path; File.WriteAllText
                                    // replaces any earlier file of that name.
                                    System.IO.File.WriteAllText(local_store_path + "/" + host_ip.Replace(".", "_"), ret);


                                    Console.WriteLine("Store walk data for host: " + host + "(" + host_mac + ") in thread " + thread_name +
                                        " device_id:" + dca_data.ppDevice_ID);
                                    SystemHelper.log(unique_tick_id + " " + host_ip + "(" + host_mac + ") Store Walk Data " + data_scope,
                                        "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID
                                        + " cnt: " + cnt);

                                    // "OK" here means the file was written; an exception in this
                                    // block is logged and the method falls through to return ret.
                                    return "OK";

                                }

                                catch (Exception er)
                                {
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk to PAT Cloud" + host, er.ToString());


                                }
                            }

                        }
                        catch (Exception e)
                        {


                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, e.ToString());
                        }

                    }
                    else
                    {


                        SystemHelper.log(unique_tick_id + " " + host_ip + " return", host_ip + " " + cnt + " " + deep);
                    }
                    // Reached by nested frames, by the finalizing frame when ret is empty, and
                    // after a failed store; it returns the accumulated text.
                    return ret;
                }
                catch (Exception e)
                {


                    // An exception from building the target or handling a binding, such as
                    // convertHexValues on a value that is not an OctetString, lands here and the
                    // method ends with "ERROR".
                    SystemHelper.log(host_ip, cnt + " " + e.ToString());
                }


            }
            catch (Exception e)
            {



                SystemHelper.log(host_ip, cnt + " " + e.ToString());
            }


            // Both catch blocks fall through to this log and the "ERROR" result.
            SystemHelper.log(host_ip+" no ret data", host +" "+thread_name);
           
            return "ERROR";

        }
        /// <summary>
        /// Formats a binding's OctetString bytes with SnmpSharpNet's ToMACAddressString, then
        /// strips dots and semicolons; the cast throws InvalidCastException for any other value
        /// type. Every conversion is logged under the same label, with both the converted and the
        /// raw text.
        /// </summary>
        private static string convertHexValues(Vb v)
        {
            string vbvalue = ((OctetString)(v.Value)).ToMACAddressString();
            SystemHelper.log("error mac address byte convertion", vbvalue.Trim().Replace(".", "").Replace(";", "") + " " + v.Value.ToString());

            return vbvalue.Trim().Replace(".", "").Replace(";", "");
        }

        /// <summary>
        /// Picks the walker by snmp_version: "3" goes to fetch_full_walk_v3, "2" returns an empty
        /// string without contacting the host, and any other value, "1" included, goes to
        /// fetch_full_walk_v1. fetch_full_walk_v3 calls back into this method on a failed request,
        /// and the unchanged version sends it back to fetch_full_walk_v3. A null snmp_version
        /// throws NullReferenceException.
        /// </summary>
        public static string fetch_full_walk(string thread_name, string unique_tick_id, string host, string snmp_version,
            SecureAgentParameters sa_param, string community_name,
            int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, Service2Client stub,
            List<string> is_printer_oids, string starting_oid,
               string ret, int cnt, int deep, string host_hostname, string host_mac,
       string host_description, string host_ip, string host_location, string host_total, string host_state,
       string host_error_state, string host_device_name,
       int mac_i, DateTime startingdate, string data_scope)
        {
            if (snmp_version.Equals("3"))
            {
                return fetch_full_walk_v3( thread_name, unique_tick_id, host, snmp_version,
             sa_param, community_name,
             port, timeout_ms, retry, dca_data, stub,
             is_printer_oids, starting_oid,
                    ret, cnt, deep, host_hostname, host_mac,
       host_description, host_ip, host_location, host_total, host_state,
      host_error_state, host_device_name,
       mac_i, startingdate,data_scope);
            }
            else if (snmp_version.Equals("2"))
            {
                return "";
            }
            else
            {
                return fetch_full_walk_v1(thread_name, unique_tick_id, host, snmp_version,
             sa_param, community_name,
             port, timeout_ms, retry, dca_data, stub,
             is_printer_oids, starting_oid,
                    ret, cnt, deep, host_hostname, host_mac,
       host_description, host_ip, host_location, host_total, host_state,
      host_error_state, host_device_name,
       mac_i, startingdate, data_scope);

            }

        }

        /// <summary>
        /// Same walk and deep budget as fetch_full_walk_local_store_v1, but requests use the SNMPv3
        /// settings in sa_param, the walk also stops on an End-of-MIB-View value or a long run of
        /// Counter32 values, devices go to full_walk_devices, and the finalizing frame uploads the
        /// text through stub.Send_data instead of writing a file.
        /// </summary>
        public static string fetch_full_walk_v3(string thread_name, string unique_tick_id, string host,string snmp_version,
            SecureAgentParameters sa_param, string community_name,
     int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, Service2Client stub,
     List<string> is_printer_oids, string starting_oid,
        string ret, int cnt, int deep, string host_hostname, string host_mac,
       string host_description, string host_ip, string host_location, string host_total, string host_state,
      string host_error_state, string host_device_name,
       int mac_i, DateTime startingdate, string data_scope
            )
        {

            // Line count on entry, compared after a failed request to tell whether this frame
            // produced anything.
            int startCount = cnt;
           
            try
            {
                Console.WriteLine("fetch_full_walk_v3  host: "+host+" thread name: "+thread_name);
                // The five-minute cap is measured from startingdate, which nested retries share,
                // so it limits the whole walk of the host.
                if ((DateTime.Now-startingdate).TotalMinutes > 5)
                {
                  
                    SystemHelper.log(host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }

                // Entry frame only: reset the host fields and probe; failures here end the walk
                // before any GetNext is sent.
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

                    catch (Exception)
                    {
                        SystemHelper.log(host_ip + " No response from host e", host_ip);
                        Console.WriteLine("No response from host e " + host_ip);
                        return "NO RESPONSE E";
                    }
                }

                // Decrement as in the v1 walker: the frame left at Global_deep - 1 finalizes, and
                // reaching 0 returns ret with the DEEPEND_COUNT marker.
                deep = deep - 1;
                if (deep <= 0)
                {
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                }

                try
                {

                    IpAddress peer = new IpAddress(host_ip);

                    // No community or version is set here; each request below takes sa_param.
                    UdpTarget target = new UdpTarget((IPAddress)peer, port, timeout_ms, 3);
                   
                    Oid rootOid = new Oid(starting_oid);

                    Oid snmpOid = new Oid(".1.3.6");
                    Oid lastOid = (Oid)rootOid.Clone();
                    Oid prevOid = (Oid)rootOid.Clone();
                    Oid llastOid = (Oid)rootOid.Clone();

                    // Pdu class used for all requests
                    Pdu pdu = new Pdu(PduType.GetNext);

                    int emptyCounter = 0;
                    // authErrorCount counts Counter32 values in a row and goes back to zero on any
                    // other type.
                    int authErrorCount = 0;
                    while (lastOid != null)
                    {
                        emptyCounter++;

                        // Moving the requesId in PDU will enable you to track che response
                        if (pdu.RequestId != 0)
                        {
                            pdu.RequestId += 1;
                        }
                        // Clear Oids and VBs from the previous request
                        pdu.VbList.Clear();
                        pdu.VbList.Add(lastOid);

                        SnmpV3Packet result = null;

                        try
                        {
                            result = (SnmpV3Packet)target.Request(pdu, sa_param);
                        }
                        catch (Exception)
                        {
                            // On failure the target is closed, the thread sleeps five seconds, and
                            // fetch_full_walk resumes from llastOid with this frame's deep; with
                            // snmp_version "3" that lands back in fetch_full_walk_v3, and its
                            // result replaces ret.
                            try
                            {
                                target.Close();
                                target = null;
                            }
                            catch (Exception re)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep + " " + re.ToString());
                            }

                            Thread.Sleep(5000);

                            ret = fetch_full_walk(thread_name, unique_tick_id, host,snmp_version,
               sa_param, community_name,
               port, timeout_ms, retry,  dca_data, stub,
               is_printer_oids, llastOid.ToString(),
               ret, cnt, deep, host_hostname, host_mac,
                   host_description, host_ip, host_location, host_total, host_state,
                   host_error_state, host_device_name,
                   mac_i, startingdate, data_scope);

                            result = null;
                            lastOid = null;
                        }
                        if (result!=null)
                        {
                          
                            // A non-zero error status ends the walk without appending anything
                            // from this response.
                            if (result.Pdu.ErrorStatus != 0)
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

                                foreach (Vb v in result.Pdu.VbList)
                                {
                                    
                                    if (snmpOid.IsRootOf(v.Oid) && cnt < MAX_OID_LINES)
                                    {

                                        cnt++;
                                        // End of the agent's tree: the loop stops before the line
                                        // is appended, though cnt has already been counted up for
                                        // it.
                                        if(v.Value.ToString()=="SNMP End-of-MIB-View")
                                        {
                                            lastOid = null;
                                            break;
                                        }
                                        if(v.Value.Type== SnmpConstants.SMI_COUNTER32)
                                        {
                                            authErrorCount++;
                                        }
                                        else
                                        {
                                            authErrorCount= 0;
                                        }
                                        // Example: 101 Counter32 values in a row bring
                                        // authErrorCount to 101, which closes the target, logs the
                                        // message flags and returns "ERROR" with nothing uploaded;
                                        // one value of another type in between starts the count
                                        // again.
                                        if (authErrorCount > 100)
                                        {
                                            lastOid = null;
                                            SystemHelper.log("fetch_full_walk_v3", "Wrong autentication for snmp v3 on host " + host + result.MsgFlags.ToString());
                                            target.Close();
                                            return "ERROR";
                                        }
                                        ret +=v.Oid.ToString()+" "+ v.Value.Type.ToString()+" "+v.Value.ToString() + Environment.NewLine;


                                        // Set the last Oid after every get to know where to continue
                                        llastOid = (Oid)prevOid.Clone();
                                        prevOid = (Oid)lastOid.Clone();
                                        lastOid = (Oid)(v.Oid.Clone());
                                        String oid = v.Oid.ToString();
                                        String oidType = SnmpConstants.GetTypeName(v.Value.Type);
                                        String vbvalue = v.Value.ToString();

                                       
                                        if (oid == "1.3.6.1.2.1.1.5.0")
                                        {
                                            host_hostname = vbvalue;
                                        }

                                        if (oid == "1.3.6.1.2.1.1.1.0" || oid == "1.3.6.1.2.1.1.1")
                                        {
                                            host_description = vbvalue;
                                        }

                                        // MAC handling follows the v1 walker, except only spaces
                                        // are removed here, so a value containing dots is compared
                                        // with the zero string with its dots kept.
                                        if (oid.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i) && host_mac == "")
                                        {
                                            if (vbvalue.Trim().Length < 12 || force_mac_hex)
                                                {

                                                vbvalue = convertHexValues(v);

                                            }

                                            // A zero or empty address moves on to interface index
                                            // mac_i + 1, which a later GetNext reaches.
                                            if (vbvalue.Trim().Replace(" ", "") == "000000000000" ||
                                                vbvalue.Trim().Replace(" ", "") == "")
                                            {
                                                mac_i = mac_i + 1;
                                            }
                                            else
                                            {

                                                host_mac = vbvalue.Trim().Replace(" ", "").ToLower();
                                                host_mac = RemoveUnwantedCharacters(host_mac);
                                            }
                                        }

                                        if (oid == "1.3.6.1.2.1.25.3.5.1.1.1")
                                        {
                                            host_state = vbvalue;
                                        }

                                        if (oid == "1.3.6.1.2.1.25.3.5.1.2.1")
                                        {
                                            host_error_state = vbvalue;

                                        }

                                        if (oid == "1.3.6.1.2.1.43.10.2.1.4.1.1")
                                        {
                                            host_total = vbvalue;

                                        }

                                        if (oid == "1.3.6.1.2.1.1.6.0")
                                        {
                                            host_location = vbvalue;

                                        }

                                        if (oid == "1.3.6.1.2.1.25.3.2.1.3.1")
                                        {
                                            host_device_name = vbvalue;
                                        }

                                    }
                                    else
                                    {
                                        SystemHelper.log(host_ip+" we have reached the end of the requested", host_ip + " cnt " + cnt + " deep " + deep+" last oid: "+lastOid);
                                        lastOid = null;
                                    }
                                    

                                }
                            }
                        }
                        else
                        {
                            // result is null only after the failed-request path; the log fires
                            // when this frame added nothing or it is the finalizing frame.
                            if (startCount == cnt|| deep== Global_deep-1)
                            {
                                SystemHelper.log(host_ip + " " + host_ip, cnt + " deep " + deep + "No response received from SNMP agent.");

                            }
                        }
                    } // while        

                   
                    if (lastOid == null && deep== Global_deep-1)
                    {
                        SystemHelper.log(host_ip+" lastOid is null 2", thread_name + " on host " + host + " deep " + deep+" cnt "+cnt+" oid: "+starting_oid);
                    }

                    // Null when a failed request already closed the target.
                    if(target!=null)
                    {
                        target.Close();
                    }

                    // Finalizing frame only; nested frames log and return their accumulated text.
                    if (deep== Global_deep-1)
                    {
                        // Same fallback as the v1 walker: when the retry budget ran out, each
                        // GLOBAL_oid_scopes entry is fetched on its own, and failing entries are
                        // logged and skipped.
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

                                            ret = ret + getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry,
                                                                  GLOBAL_oid_scopes[i], "", Global_deep);
                                        }
                                        else
                                        {
                                            Pdu pdu1 = new Pdu(PduType.Get);
                                            pdu1.VbList.Add(GLOBAL_oid_scopes[i].Trim());
                                            ret = ret + getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, pdu1);
                                        }
                                        if (abort)
                                        {
                                            return "ABORT";
                                        }


                                    }
                                    catch (Exception et)
                                    {

                                        SystemHelper.log("DEEPEND_COUNT " + i + "  error", host_ip + " " + et);

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                SystemHelper.log("DEEPEND_COUNT error", host_ip + " " + e.ToString());
                            }
                        }

                        try
                        {
                            SystemHelper.log(host_ip + " return send", host_ip + " " + cnt + " " + deep + " " + ret.Length);
                            
                            if (ret!="")
                            {
                                try
                                {
                                    // Added to full_walk_devices before the ignore check; the
                                    // count is the number of pieces of ret split on '\n'.
                                    full_walk_devices.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, ret.Split('\n').Length));

                                    // A non-empty host_mac equal to an ignored_mac entry returns
                                    // "OK" without uploading.
                                    if (ignored_mac != null)
                                    {
                                        foreach (string ig_mac in ignored_mac)
                                        {
                                            if (host_mac.Equals(ig_mac) && host_mac != "")
                                            {
                                                SystemHelper.log(host_ip + " IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";

                                            }
                                        }
                                    }

                                    if (abort)
                                    {
                                        return "";
                                    }


                                    FenviTo.PPSMultiData dca_md = new PPSMultiData();
                                    FenviTo.PPSAdditional dca_add = new PPSAdditional();


                                    dca_md.Id = "";
                                    dca_md.ppSerial_number = dca_data.ppSerial_number;
                                    dca_md.ppDevice_ID = dca_data.ppDevice_ID;

                                    dca_md.ppAction = "Send_data";

                                    dca_md.ppArgs = "";

                                    dca_md.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;device_name";
                                    // Semicolons in values become commas, so the seven values line
                                    // up with the seven tags in ppData_tag.
                                    dca_md.ppData_value = host_mac.Replace(";", ",") + ";" + host_ip.Replace(";", ",") + ";" + host_description.Replace(";", ",") + ";" + host_hostname.Replace(";", ",") + ";" +
                                        host_location.Replace(";", ",") + ";" + host_total.ToString().Replace(";", ",") + ";"
                                        + host_device_name.ToString().Replace(";", ",");


                                    byte[] ret_byte;
                                    // The walk text is encoded with Encoding.Default, whose code
                                    // page depends on the platform and runtime.
                                    ret_byte = System.Text.Encoding.Default.GetBytes(ret);

                                    // A walk id from getUUID over dca_data.Id is sent with the
                                    // upload, together with data_scope.
                                    string unique_walk_id = getUUID(dca_data.Id);

                                    // The upload carries the printer-server record, the assembled
                                    // device summary and the raw walk bytes; the reply's action,
                                    // args and message are only logged.
                                    FenviTo.PPSReply reply = stub.Send_data(dca_data, dca_md, dca_add, data_scope, ret_byte, unique_walk_id);

                                    Console.WriteLine("send walk data for host: " + host + "("+host_mac+") in thread "+thread_name+
                                        " device_id:"+dca_data.ppDevice_ID+" action:"+reply.ppAction+" args:"+reply.ppArgs+" message:"+reply.ppMessage);
                                    SystemHelper.log(unique_tick_id + " " + host_ip + "(" + host_mac + ") Send Walk Data " + data_scope,
                                        "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID
                                        + " action:" + reply.ppAction + " args:" + reply.ppArgs + " message:" + reply.ppMessage+" cnt: "+cnt);

                                    // "OK" means Send_data returned; an exception from it is
                                    // logged and the method falls through to return ret.
                                    return "OK";

                                }

                                catch (Exception er)
                                {
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Send Walk to PAT Cloud" + host, er.ToString());


                                }
                            }

                        }
                        catch (Exception e)
                        {


                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, e.ToString());
                        }

                    }
                    else
                    {

                       
                        SystemHelper.log(unique_tick_id + " " + host_ip+" return", host_ip + " " + cnt + " " + deep );
                    }
                        // Returns the accumulated text for nested frames, for an empty ret, and
                        // after a failed upload.
                        return ret;
                }
                catch (Exception e)
                {
                    

                    // Exceptions from building the target, converting a MAC value or handling a
                    // binding end here, and the method then returns "ERROR".
                    SystemHelper.log(host_ip, cnt + " " + e.ToString());
                }


            }
            catch (Exception e)
            {
               


                SystemHelper.log(host_ip, cnt + " " + e.ToString());
            }


            SystemHelper.log(host_ip + " no ret data", host + " " + thread_name);

            return "ERROR";

        }

    }
}
