/*
 * Walks a device's SNMP tree with GET-NEXT requests and turns the result into one text block of
 * "oid type value" lines. Along the way it picks out the host name, description, first non-zero
 * MAC, status, counter, location and device name. fetch_full_walk_v1 uses SNMPv1 and sends the
 * block through the service stub. fetch_full_walkOffline routes version "3" to
 * fetch_full_walkOffline_v3, which stores the result in the shared device lists instead. Both
 * walkers retry a failed request by calling a walker again, and the deep argument limits how many
 * times this can nest. Only the outermost frame fetches the configured OID scopes and publishes
 * the device, and the shared abort flag can stop a walk between requests.
 */
using FenviTo;
using rtc_client;
using SnmpSharpNet;
using Oid = SnmpSharpNet.Oid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace dca_lib
{
    public partial class DeviceWalker
    {

        /// <summary>
        /// Walks one host over SNMPv1 starting at starting_oid, adding to ret, then sends the text
        /// and the extracted identity fields through stub.Send_data. It returns "OK" after a send,
        /// or when the MAC is on the ignore list. It returns "NO RESPONSE" or "NO RESPONSE E" when
        /// checkip fails, "ABORT" or "" when abort is set, and "ERROR" on an exception it did not
        /// expect. Otherwise it returns the accumulated text. The host_* parameters are only
        /// meaningful in nested calls; the outermost call resets them.
        /// </summary>
        public static string fetch_full_walk_v1(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, Service2Client stub, List<string> is_printer_oids, string starting_oid, string ret, int cnt, int deep, string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope)
        {
            // Remembers how many lines had been collected when this frame began, so the
            // no-response log below fires only when this frame added nothing.
            var startingcnt = cnt;
            try
            {
                Console.WriteLine("fetch_full_walk host: " + host + " thread name: " + thread_name);

                // Every nested retry gets the same startingdate, so the whole walk, retries
                // included, has five minutes in total. Once that is exceeded, a timeout line is
                // put in front of the text collected so far and returned.
                if ((DateTime.Now - startingdate).TotalMinutes > 5)
                {
                    SystemHelper.log(host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }
                // Callers enter with deep equal to Global_deep, and nested retries always pass a
                // smaller value, so only the outermost frame resets the fields and probes the
                // host.
                if (deep == Global_deep) //it must be the first time we are in
                {
                    try
                    {
                        // Clears whatever the caller passed, so the extracted fields start empty
                        // for this host; host_ip is taken from host.
                        host_hostname = "";
                        host_mac = "";
                        host_description = "";
                        host_ip = host;
                        host_location = "";
                        host_total = "";
                        host_state = "";
                        host_error_state = "";
                        host_device_name = "";
                        // If the probe fails, the walk is abandoned before any UDP target is
                        // opened.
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

                // Each frame, including the outermost, uses up one level. Example with Global_deep
                // = 3: the outer frame drops to 2 and walks. A retry drops to 1 and walks. A
                // second retry drops to 0 and returns only ret plus the DEEPEND_COUNT marker.
                deep--;
                if (deep <= 0)
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                try
                {

                    // Community-based v1 parameters. The target below retries a fixed 3 times; the
                    // retry argument is only passed on to nested calls and getValues.
                    AgentParameters param1 = new AgentParameters(new OctetString(community_name));
                    // Set SNMP version to 1
                    param1.Version = SnmpVersion.Ver1;
                    // Construct the agent address object
                    // IpAddress class is easy to use here because
                    //  it will try to resolve constructor parameter if it doesn't
                    //  parse to an IP address
                    IpAddress ipaddress = new IpAddress(host_ip);
                    // Construct target
                    UdpTarget target = new UdpTarget((IPAddress)ipaddress, port, timeout_ms, 3);

                    Oid rootOid = new Oid(starting_oid);
                    // Any OID under 1.3.6 is accepted, so the walk continues past the subtree of
                    // starting_oid. It stops only when the agent leaves 1.3.6, reports an error,
                    // or MAX_OID_LINES is reached.
                    Oid rootfilter = new Oid(".1.3.6");
                    // Copy the value in the last sent OID to lastOid
                    Oid lastOid1 = (Oid)rootOid.Clone();
                    // lastOid1, lastOid2 and lastOid3 hold the last three OIDs received, newest
                    // first. lastOid3 is where a retry resumes.
                    Oid lastOid2 = (Oid)rootOid.Clone();
                    Oid lastOid3 = (Oid)rootOid.Clone();
                    int request_cnt = 0;

                    // Create pdu for GET-NEXT operation
                    Pdu pdu = new Pdu(PduType.GetNext);
                    // The loop ends when lastOid1 becomes null: at end of tree, on a line limit,
                    // or after a failed request has been handed to a nested call.
                    while (lastOid1 != null)
                    {
                        request_cnt++;
                        // When Pdu class is used, Request ID is set to a random value
                        // and needs to be incremented on subsequent requests made using
                        // the same instance of the Pdu class.
                        if (pdu.RequestId != 0)
                        {
                            pdu.RequestId += 1;
                        }
                        // Clear Oids from the Pdu class.
                        pdu.VbList.Clear();
                        // Initialize request PDU with the last retrieved Oid
                        pdu.VbList.Add(lastOid1);
                        // Make SNMP request
                        SnmpV1Packet result = null;
                        try
                        {
                            // Sends one GET-NEXT for the OID after lastOid1; a timeout or a reply
                            // that cannot be parsed lands in the catch.
                            result = (SnmpV1Packet)target.Request(pdu, param1);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                // The target is set to null so the close after the loop is skipped
                                // for it.
                                target.Close();
                                target = null;
                            }
                            catch (Exception ex)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep.ToString() + " " + ex.ToString());
                            }
                            // Waits five seconds before retrying, to give the agent time to
                            // recover.
                            Thread.Sleep(5000);
                            // Retries through fetch_full_walk from lastOid3 with the text
                            // collected so far and the already reduced deep. Example: after
                            // receiving A, B, C in order, lastOid3 is A, so the nested walk asks
                            // for the OID after A and reads B and C again. Only its returned text
                            // comes back here; host_* and cnt changed inside it stay in that call.
                            ret = fetch_full_walk(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, stub, is_printer_oids, lastOid3.ToString(), ret, cnt, deep, host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope);
                            result = null;
                            // Ends this frame's loop, because the nested call has taken over the
                            // rest of the walk.
                            lastOid1 = null;
                        }

                        // If result is null then agent didn't reply or we couldn't parse the reply.
                        if (result != null)
                        {
                            // Any nonzero error status, such as the v1 noSuchName reply past the
                            // last object, ends the walk.
                            if (result.Pdu.ErrorStatus != 0)
                            {
                                lastOid1 = null;
                                break;
                            }
                            else
                            {
                                // abort is checked once per reply, so a walk stops at most one
                                // request after the flag is set.
                                if (abort)
                                {
                                    target.Close();
                                    return "ABORT";
                                }

                                // Walk through returned variable bindings
                                foreach (Vb v in result.Pdu.VbList)
                                {
                                    // Check that retrieved Oid is "child" of the root OID
                                    if ((rootfilter.IsRootOf(v.Oid)) && (cnt < MAX_OID_LINES))
                                    {
                                        // cnt counts lines across nested calls because it is
                                        // passed down, so MAX_OID_LINES caps the whole host walk,
                                        // not each frame.
                                        cnt++;
                                        ret = ret + v.Oid.ToString() + " " + v.Value.Type.ToString() + " " + v.Value.ToString() + Environment.NewLine;
                                        // Shifts the trail so lastOid3 stays two replies behind
                                        // the newest OID.
                                        lastOid3 = lastOid2;
                                        lastOid2 = lastOid1;
                                        lastOid1 = v.Oid;


                                        String oid;
                                        String type = SnmpConstants.GetTypeName(v.Value.Type);
                                        String val = v.Value.ToString();

                                        // Each exact instance OID fills one identity field; a
                                        // later match of the same OID overwrites the earlier
                                        // value.
                                        if ((oid = v.Oid.ToString()) == "1.3.6.1.2.1.1.5.0")
                                        {
                                            host_hostname = val;
                                        }
                                        // The description is accepted with or without the .0
                                        // instance suffix.
                                        if ((oid == "1.3.6.1.2.1.1.1.0") || (oid == "1.3.6.1.2.1.1.1"))
                                        {
                                            host_description = val;
                                        }
                                        // Only the interface whose index equals mac_i is examined,
                                        // and only until a MAC has been found, so the first usable
                                        // address wins.
                                        if ((oid.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i.ToString())) && (host_mac == ""))
                                        {
                                            // A value shorter than 12 characters, or any value
                                            // when force_mac_hex is set, is replaced by the result
                                            // of convertHexValues before testing.
                                            if ((val.Trim().Length < 12) | (force_mac_hex == true))
                                            {
                                                val = convertHexValues(v);
                                            }
                                            // A zero or empty address moves mac_i to the next
                                            // index. Because rows arrive in ascending order, index
                                            // 2 is then matched if the agent has one; if the
                                            // indexes skip from 1 to 3, no MAC is taken.
                                            if (((val.Trim().Replace(" ", "") == "000000000000") || (val.Trim().Replace(" ", "") == "")))
                                            {
                                                mac_i++;
                                            }
                                            else
                                            {
                                                // Stores the MAC with spaces removed, lowercased and
                                                // stripped of control characters, so the ignore-list
                                                // comparison and the lookups see one form.
                                                host_mac = RemoveUnwantedCharacters(val.Trim().Replace(" ", "").ToLower());
                                            }
                                        }
                                        // The remaining exact-instance checks fill host_state,
                                        // host_error_state, host_total, host_location and
                                        // host_device_name, all from the first row of their
                                        // tables.
                                        if ((oid == "1.3.6.1.2.1.25.3.5.1.1.1"))
                                        {
                                            host_state = val;
                                        }
                                        if ((oid == "1.3.6.1.2.1.25.3.5.1.2.1"))
                                        {
                                            host_error_state = val;
                                        }
                                        if ((oid == "1.3.6.1.2.1.43.10.2.1.4.1.1"))
                                        {
                                            host_total = val;
                                        }
                                        if ((oid == "1.3.6.1.2.1.1.6.0"))
                                        {
                                            host_location = val;
                                        }
                                        if ((oid == "1.3.6.1.2.1.25.3.2.1.3.1"))
                                        {
                                            host_device_name = val;
                                        }
                                    }
                                    else // We have reached the end of the requested
                                    {   // MIB OID tree, set lastOid to null and exit loop
                                        // Reached both when the reply is outside 1.3.6 and when
                                        // cnt has reached MAX_OID_LINES; in either case the walk
                                        // ends.
                                        SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt.ToString() + " deep " + deep.ToString() + " last oid: " + lastOid1.ToString());
                                        lastOid1 = null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A null result here means the request failed and was handed on. This
                            // is logged only if this frame added no lines or this is the outermost
                            // frame.
                            if ((startingcnt == cnt) || (deep == Global_deep - 1))
                            {
                                SystemHelper.log(host_ip + " " + host_ip, cnt.ToString() + " deep " + deep.ToString() + "No response received from SNMP agent.");
                            }

                        }

                    }
                    // Logs the end of the walk for the outermost frame only.
                    if ((lastOid1 == null) && (deep == (Global_deep - 1)))
                    {
                        SystemHelper.log(host_ip + " lastOid is null 2", thread_name + " on host " + host + " deep " + deep.ToString() + " cnt " + cnt.ToString() + " oid: " + starting_oid);
                    }

                    // The target is null if it was already closed in the catch above.
                    if (target != null)
                    {
                        target.Close();
                    }
                    // Only the outermost frame has deep equal to Global_deep - 1, so nested frames
                    // skip scope fetching and sending and return their text to the caller.
                    if ((deep == Global_deep - 1))
                    {
                        // The marker means some nested retry ran out of depth, so the configured
                        // scopes are fetched separately and appended to make up for the unfinished
                        // walk.
                        if (ret.Contains(DEEPEND_COUNT))
                        {
                            SystemHelper.log("DEEPEND_COUNT", host_ip.ToString());
                            //add the oid scopes bellow
                            try
                            {
                                for (int cnt_scope = 0; cnt_scope < GLOBAL_oid_scopes.Count; cnt_scope++)
                                {
                                    try
                                    {
                                        // A scope ending in '.' goes to getValues as a subtree
                                        // with the full depth. Any other scope is read with a
                                        // single GET. An empty scope throws on the index; the
                                        // per-scope catch logs it and moves on to the next scope.
                                        if (GLOBAL_oid_scopes[cnt_scope][GLOBAL_oid_scopes[cnt_scope].Length - 1] == '.')
                                        {
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, GLOBAL_oid_scopes[cnt_scope], "", Global_deep);
                                        }
                                        else
                                        {
                                            Pdu pdu3 = new Pdu(PduType.Get);
                                            pdu3.VbList.Add(GLOBAL_oid_scopes[cnt_scope].Trim());
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, pdu3);
                                        }
                                        // Checked after each scope, so an abort stops the
                                        // remaining scopes.
                                        if (abort)
                                        {
                                            return ("ABORT");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failing scope is logged and skipped; the other scopes
                                        // still run.
                                        SystemHelper.log("DEEPEND_COUNT " + cnt_scope.ToString() + "  error", host_ip + " " + ex.ToString());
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
                            // With no text at all, nothing is recorded or sent, and the empty
                            // string is returned.
                            if (ret != "")
                            {
                                try
                                {
                                    // The device is recorded before the ignore check, so ignored
                                    // devices still appear in full_walk_devices. The last argument
                                    // is the number of '\n'-separated pieces: "a\nb\n" gives 3.
                                    full_walk_devices.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, ret.Split('\n').Length));

                                    // check to ignore devices
                                    if (ignored_mac != null)
                                        for (int i = 0; i < ignored_mac.Count; i++)
                                            if (host_mac.Equals(ignored_mac[i]) && host_mac != "")
                                            {
                                                // A non-empty MAC on the ignore list ends here with
                                                // "OK" and is not sent. An empty MAC never matches.
                                                SystemHelper.log(host_ip + " IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";
                                            }
                                    // An abort at this point returns "" rather than "ABORT".
                                    if (abort)
                                    {
                                        return ("");
                                    }
                                    PPSMultiData dataIn = new PPSMultiData();
                                    PPSAdditional additionalDataOut = new PPSAdditional();

                                    dataIn.Id = "";
                                    dataIn.ppSerial_number = dca_data.ppSerial_number;
                                    dataIn.ppDevice_ID = dca_data.ppDevice_ID;
                                    dataIn.ppAction = "Send_data";
                                    dataIn.ppArgs = "";
                                    dataIn.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;device_name";
                                    // Values are joined by ';' in the same order as the seven tags
                                    // above. Any ';' inside a value becomes ',' so the fields stay
                                    // aligned with the tags.
                                    dataIn.ppData_value = host_mac.Replace(';', ',') + ";" + host_ip.Replace(';', ',') + ";" + host_description.Replace(';', ',') + ";" + host_hostname.Replace(';', ',') + ";" + host_location.Replace(';', ',') + ";" + host_total.ToString().Replace(';', ',') + ";" + host_device_name.ToString().Replace(';', ',');

                                    // The whole walk text, including any timeout line or
                                    // DEEPEND_COUNT marker, is encoded with the platform default
                                    // encoding and sent as the payload.
                                    byte[] ret_byte = Encoding.Default.GetBytes(ret);
                                    // The reply's action, args and message are only logged; they
                                    // do not change the return value.
                                    PPSReply rpl = stub.Send_data(dca_data, dataIn, additionalDataOut, data_scope, ret_byte, getUUID(dca_data.Id));
                                    Console.WriteLine("send walk data for host: " + host + "(" + host_mac + ") in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID + " action:" + rpl.ppAction + " args:" + rpl.ppArgs + " message:" + rpl.ppMessage);
                                    SystemHelper.log(unique_tick_id + " " + host_ip + "(" + host_mac + ") Send Walk Data " + data_scope,
                                        "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID
                                        + " action:" + rpl.ppAction + " args:" + rpl.ppArgs + " message:" + rpl.ppMessage + " cnt: " + cnt.ToString()
                                        );
                                    return ("OK");
                                }
                                catch (Exception ex)
                                {
                                    // A failed record or send is logged, and control falls through
                                    // to return the raw walk text instead of "OK".
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Send Walk to PAT Cloud" + host, ex.ToString());
                                }
                            }
                        }
                        catch (Exception wex)
                        {
                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, wex.ToString());
                        }
                        // Reached when ret was empty or sending failed.
                        return ret;
                    }

                    // Nested frames end here and return their text to the frame that retried.
                    SystemHelper.log(unique_tick_id + " " + host_ip + " return", host_ip + " " + cnt.ToString() + " " + deep.ToString());
                    return ret;
                }
                catch (Exception ex)
                {
                    // Unexpected errors in the walk are logged with the line count and end in
                    // "ERROR" below.
                    SystemHelper.log(host_ip, cnt.ToString() + " " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log(host_ip, cnt.ToString() + " " + ex.ToString());
            }
            SystemHelper.log(host_ip + " no ret data", host + " " + thread_name);
            // Also returned when the probe itself threw outside its own catch, or on any other
            // exception caught above.
            return "ERROR";
        }

        /// <summary>
        /// Filters out every character for which char.IsControl is true and keeps the rest,
        /// including spaces.
        /// </summary>
        static string RemoveUnwantedCharacters(string input)
        {
            // Keeps all Unicode characters except control characters
            return new string(input.Where(c => !char.IsControl(c)).ToArray());
        }

        /// <summary>
        /// Chooses the offline walker by snmp_version. Version "3" goes to
        /// fetch_full_walkOffline_v3, version "2" is refused with "ERROR", and every other value
        /// goes to fetch_full_walkOffline_v1. Retries inside the v3 walker come back through here
        /// with the same version.
        /// </summary>
        private static string fetch_full_walkOffline(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, List<string> is_printer_oids, string starting_oid, string ret, int cnt, int deep, string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope)
        {
            if (snmp_version == "3")
                return fetch_full_walkOffline_v3(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, starting_oid, ret, cnt, deep, host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope);
            if (snmp_version == "2")
                return "ERROR";
            return fetch_full_walkOffline_v1(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, starting_oid, ret, cnt, deep, host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope);
        }

        /// <summary>
        /// SNMPv3 version of the walk. It works like fetch_full_walk_v1 but authenticates with
        /// sa_param and stops on End-of-MIB-View or repeated USM reports. Instead of sending, it
        /// records the device locally and may add it to offline_new_devices_found and to the device
        /// list. The return values are the same as for fetch_full_walk_v1.
        /// </summary>
        private static string fetch_full_walkOffline_v3(string thread_name, string unique_tick_id, string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, PPSPrinterServerData dca_data, List<string> is_printer_oids, string starting_oid, string ret, int cnt, int deep, string host_hostname, string host_mac, string host_description, string host_ip, string host_location, string host_total, string host_state, string host_error_state, string host_device_name, int mac_i, DateTime startingdate, string data_scope)
        {
            // Same role as in the v1 walker: lets the no-response log tell whether this frame
            // added any line.
            var startingcnt = cnt;
            try
            {
                Console.WriteLine("fetch_full_walkOffline_v3 host: " + host + " thread name: " + thread_name);

                // Shares the five-minute budget across all nested retries through startingdate.
                if ((DateTime.Now - startingdate).TotalMinutes > 5)
                {
                    SystemHelper.log(host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout", host_ip);
                    ret = host_ip + " deep: " + deep + " cnt: " + cnt + " Timeout" + Environment.NewLine + ret;
                    return ret;
                }
                // Only the outermost call resets the fields and probes the host, as in the v1
                // walker.
                if (deep == Global_deep) //it must be the first time we are in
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

                // One depth level per frame; at zero the marker is returned instead of walking.
                deep--;
                if (deep <= 0)
                    return ret + "\n" + DEEPEND_COUNT + "\n";
                try
                {
                    IpAddress ipaddress = new IpAddress(host_ip);
                    // No community object is built here; each request below authenticates with
                    // sa_param. Retries are fixed at 3.
                    UdpTarget target = new UdpTarget((IPAddress)ipaddress, port, timeout_ms, 3);
                    Oid rootOid = new Oid(starting_oid);
                    Oid rootfilter = new Oid(".1.3.6");

                    Oid lastOid1 = (Oid)rootOid.Clone();
                    Oid lastOid2 = (Oid)rootOid.Clone();
                    Oid lastOid3 = (Oid)rootOid.Clone();
                    int request_cnt = 0;

                    Pdu pdu = new Pdu(PduType.GetNext);
                    // Counts consecutive rows that look like USM report counters; any normal row
                    // resets it to zero.
                    int auth_error_count = 0;
                    while (lastOid1 != null)
                    {
                        request_cnt++;
                        if (pdu.RequestId != 0)
                        {
                            pdu.RequestId += 1;
                        }
                        pdu.VbList.Clear();
                        pdu.VbList.Add(lastOid1);
                        SnmpV3Packet result = null;
                        try
                        {
                            // A failed or unparsable request moves on to the catch, which retries
                            // through the dispatcher.
                            result = (SnmpV3Packet)target.Request(pdu, sa_param);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                target.Close();
                                target = null;
                            }
                            catch (Exception ex)
                            {
                                SystemHelper.log(host_ip + " error closing target", host_ip + " " + deep.ToString() + " " + ex.ToString());
                            }
                            Thread.Sleep(5000);
                            // Retries from lastOid3 through fetch_full_walkOffline, which sends
                            // version "3" back to this method. Only the returned text is kept
                            // here.
                            ret = fetch_full_walkOffline(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, lastOid3.ToString(), ret, cnt, deep, host_hostname, host_mac, host_description, host_ip, host_location, host_total, host_state, host_error_state, host_device_name, mac_i, startingdate, data_scope);
                            result = null;
                            lastOid1 = null;
                        }

                        if (result != null)
                        {
                            // Any SNMP error status ends this frame's walk.
                            if (result.Pdu.ErrorStatus != 0)
                            {
                                lastOid1 = null;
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
                                    if ((rootfilter.IsRootOf(v.Oid)) && (cnt < MAX_OID_LINES))
                                    {
                                        cnt++;
                                        // v3 agents mark the end of the tree with an
                                        // End-of-MIB-View value instead of an error. cnt has
                                        // already been increased by then, but the row is not
                                        // written.
                                        if (v.Value.ToString() == "SNMP End-of-MIB-View")
                                        {
                                            lastOid1 = null;
                                            break;
                                        }
                                        // A Report PDU carrying a Counter32 is treated as an
                                        // authentication failure report from the agent.
                                        if (v.Value.Type == SnmpConstants.SMI_COUNTER32 && result.Pdu.Type == PduType.Report)
                                        {
                                            auth_error_count++;
                                        }
                                        else
                                            auth_error_count = 0;
                                        // Example: 11 report rows in a row end the walk. The text
                                        // gathered so far is returned without being stored, and
                                        // reports 1 through 10 have already been written to ret,
                                        // with the walk resuming after each report's OID.
                                        if (auth_error_count > 10)
                                        {
                                            lastOid1 = null;
                                            SystemHelper.log("fetch_full_walkOffline_v3", "Wrong autentication for snmp v3 on host " + host + result.MsgFlags.ToString());
                                            target.Close();
                                            return ret;
                                        }
                                        else
                                        {
                                            // Same line format and OID trail as in the v1 walker.
                                            ret = ret + v.Oid.ToString() + " " + v.Value.Type.ToString() + " " + v.Value.ToString() + Environment.NewLine;
                                            lastOid3 = lastOid2;
                                            lastOid2 = lastOid1;
                                            lastOid1 = v.Oid;


                                            String oid;
                                            String type = SnmpConstants.GetTypeName(v.Value.Type);
                                            String val = v.Value.ToString();

                                            if ((oid = v.Oid.ToString()) == "1.3.6.1.2.1.1.5.0")
                                            {
                                                host_hostname = val;
                                            }
                                            if ((oid == "1.3.6.1.2.1.1.1.0") || (oid == "1.3.6.1.2.1.1.1"))
                                            {
                                                host_description = val;
                                            }
                                            // Same MAC selection as in the v1 walker: index mac_i
                                            // only, zero or empty values move on to the next
                                            // index, and the first usable value is normalized and
                                            // kept.
                                            if ((oid.Equals("1.3.6.1.2.1.2.2.1.6." + mac_i.ToString())) && (host_mac == ""))
                                            {
                                                if ((val.Trim().Length < 12) | (force_mac_hex == true))
                                                {
                                                    val = convertHexValues(v);
                                                }
                                                if (((val.Trim().Replace(" ", "") == "000000000000") || (val.Trim().Replace(" ", "") == "")))
                                                {
                                                    mac_i++;
                                                }
                                                else
                                                {
                                                    host_mac = RemoveUnwantedCharacters(val.Trim().Replace(" ", "").ToLower());
                                                }
                                            }
                                            // Same exact-instance extraction of state, error
                                            // state, counter, location and device name as in the
                                            // v1 walker.
                                            if ((oid == "1.3.6.1.2.1.25.3.5.1.1.1"))
                                            {
                                                host_state = val;
                                            }
                                            if ((oid == "1.3.6.1.2.1.25.3.5.1.2.1"))
                                            {
                                                host_error_state = val;
                                            }
                                            if ((oid == "1.3.6.1.2.1.43.10.2.1.4.1.1"))
                                            {
                                                host_total = val;
                                            }
                                            if ((oid == "1.3.6.1.2.1.1.6.0"))
                                            {
                                                host_location = val;
                                            }
                                            if ((oid == "1.3.6.1.2.1.25.3.2.1.3.1"))
                                            {
                                                host_device_name = val;
                                            }

                                        }
                                    }
                                    else
                                    { // We have reached the end of the requested
                                        // Reached when a reply leaves 1.3.6 or MAX_OID_LINES has
                                        // been reached.
                                        SystemHelper.log(host_ip + " we have reached the end of the requested", host_ip + " cnt " + cnt.ToString() + " deep " + deep.ToString() + " last oid: " + lastOid1.ToString());
                                        lastOid1 = null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Logs a missing result only when this frame collected nothing or is
                            // the outermost one.
                            if ((startingcnt == cnt) || (deep == Global_deep - 1))
                            {
                                SystemHelper.log(host_ip + " " + host_ip, cnt.ToString() + " deep " + deep.ToString() + "No response received from SNMP agent.");
                            }

                        }

                    }
                    // Logs the end of the walk for the outermost frame only.
                    if ((lastOid1 == null) && (deep == (Global_deep - 1)))
                    {
                        SystemHelper.log(host_ip + " lastOid is null 2", thread_name + " on host " + host + " deep " + deep.ToString() + " cnt " + cnt.ToString() + " oid: " + starting_oid);
                    }

                    // Skips the close when the catch above has already closed the target and set
                    // it to null.
                    if (target != null)
                    {
                        target.Close();
                    }
                    // Only the outermost frame adds scopes and records the device; nested frames
                    // return their text.
                    if ((deep == Global_deep - 1))
                    {
                        // The DEEPEND_COUNT marker means the walk was cut short, so the configured
                        // scopes are queried individually.
                        if (ret.Contains(DEEPEND_COUNT))
                        {
                            SystemHelper.log("DEEPEND_COUNT", host_ip.ToString());
                            //add the oid scopes bellow
                            try
                            {
                                for (int cnt_scope = 0; cnt_scope < GLOBAL_oid_scopes.Count; cnt_scope++)
                                {
                                    try
                                    {
                                        // Trailing '.' means subtree through getValues at full
                                        // depth; otherwise a single GET of the trimmed OID.
                                        if (GLOBAL_oid_scopes[cnt_scope][GLOBAL_oid_scopes[cnt_scope].Length - 1] == '.')
                                        {
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, GLOBAL_oid_scopes[cnt_scope], "", Global_deep);
                                        }
                                        else
                                        {
                                            Pdu pdu3 = new Pdu(PduType.Get);
                                            pdu3.VbList.Add(GLOBAL_oid_scopes[cnt_scope].Trim());
                                            ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, pdu3);
                                        }
                                        // Checked after each scope so an abort stops the remaining
                                        // scope queries.
                                        if (abort)
                                        {
                                            return ("ABORT");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failing scope is logged and the loop continues with
                                        // the next one.
                                        SystemHelper.log("DEEPEND_COUNT " + cnt_scope.ToString() + "  error", host_ip + " " + ex.ToString());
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
                            // An empty walk text records nothing and returns "".
                            if (ret != "")
                            {
                                try
                                {
                                    // Unlike the v1 walker, the record carries the current time;
                                    // as there, it is added before the ignore-list check.
                                    full_walk_devices.Add(new DeviceCommonData(host_mac, host_ip, host_description, host_hostname, host_location, host_total, DateTime.Now, ret.Split('\n').Length));

                                    // check to ignore devices
                                    if (ignored_mac != null)
                                        for (int i = 0; i < ignored_mac.Count; i++)
                                            if (host_mac.Equals(ignored_mac[i]) && host_mac != "")
                                            {
                                                // Ignored MACs stop here with "OK" and never reach
                                                // the offline lists.
                                                SystemHelper.log(host_ip + " IGNORE DEVICE", host_mac + ";" + host_ip + ";" + host_description);
                                                return "OK";
                                            }
                                    // An abort at this point returns "".
                                    if (abort)
                                    {
                                        return ("");
                                    }
                                    // dataIn and its fields are filled in the same way as in the
                                    // v1 walker, but dataIn is not passed to any call below.
                                    PPSMultiData dataIn = new PPSMultiData();
                                    PPSAdditional additionalDataOut = new PPSAdditional();

                                    dataIn.Id = "";
                                    dataIn.ppSerial_number = dca_data.ppSerial_number;
                                    dataIn.ppDevice_ID = dca_data.ppDevice_ID;
                                    dataIn.ppAction = "Send_data";
                                    dataIn.ppArgs = "";
                                    dataIn.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;device_name";
                                    dataIn.ppData_value = host_mac.Replace(';', ',') + ";" + host_ip.Replace(';', ',') + ";" + host_description.Replace(';', ',') + ";" + host_hostname.Replace(';', ',') + ";" + host_location.Replace(';', ',') + ";" + host_total.ToString().Replace(';', ',') + ";" + host_device_name.ToString().Replace(';', ',');

                                    Console.WriteLine("Store walk data for host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID);
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk Data " + data_scope,
                                        "host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID
                                        + " cnt: " + cnt.ToString()
                                        );

                                    // Defaults used when no stored device has a result: "NF" and
                                    // "Not found".
                                    string dca_offline_new_devices_found_result = "NF", dca_offline_new_devices_found_result_time = "Not found", dca_offline_new_devices_found_result_message = "";
                                    // Looks up a stored device by the MAC in the same ','-for-';'
                                    // form used in the record.
                                    DeviceCommonData dcomdata = searchDeviceCommonData(host_mac.Replace(';', ','));
                                    if (dcomdata != null)
                                    {
                                        // The result and its time are copied only when ExtraField7
                                        // is non-empty; the message is copied separately whenever
                                        // ExtraField9 is non-empty.
                                        if (dcomdata.ExtraField7 != "")
                                        {
                                            dca_offline_new_devices_found_result = dcomdata.ExtraField7;
                                            dca_offline_new_devices_found_result_time = dcomdata.ExtraField8;
                                        }
                                        if (dcomdata.ExtraField9 != "")
                                        {
                                            dca_offline_new_devices_found_result_message = dcomdata.ExtraField9;
                                        }
                                    }
                                    // && binds tighter than ||, so this reads as (no real result
                                    // AND the NF flag) OR a real result. Example: no stored device
                                    // leaves "NF", and the device is added only if
                                    // addNFdevicetypedevices2offline_new_dvices_found is true. A
                                    // stored ExtraField7 of any other non-blank value always adds
                                    // it.
                                    if (((dca_offline_new_devices_found_result == null) || (dca_offline_new_devices_found_result == "") || (dca_offline_new_devices_found_result == " ") || (dca_offline_new_devices_found_result == "NF")) && (addNFdevicetypedevices2offline_new_dvices_found == true) || ((dca_offline_new_devices_found_result != null) && (dca_offline_new_devices_found_result != "") && (dca_offline_new_devices_found_result != " ") && (dca_offline_new_devices_found_result != "NF")))
                                    {
                                        // Builds the entry for offline_new_devices_found with ';'
                                        // replaced by ',' in each field, the current time, and the
                                        // line count of the walk text.
                                        DeviceCommonData d_small = new DeviceCommonData(host_mac.Replace(';', ','), host_ip.Replace(';', ','), host_description.Replace(';', ','), host_hostname.Replace(';', ','), host_location.Replace(';', ','), host_total.Replace(';', ','), DateTime.Now, ret.Split('\n').Length);
                                        // Seven tags separated by ";D;". The value list has six
                                        // ";D;" separators, so it splits into seven empty values,
                                        // one for each tag.
                                        d_small.PpTagList = "PPIp;D;PPName;D;PPDescription;D;PPDevice;D;PPLocation;D;PP101;D;PPOReadingDateOffline";
                                        d_small.PpValueList = ";D;;D;;D;;D;;D;;D;";
                                        // Carries over the found result, time and message chosen
                                        // above, or the defaults.
                                        d_small.ExtraField7 = dca_offline_new_devices_found_result;
                                        d_small.ExtraField8 = dca_offline_new_devices_found_result_time;
                                        d_small.ExtraField9 = dca_offline_new_devices_found_result_message;
                                        // The device is added to offline_new_devices_found; it is
                                        // copied into the device list only when
                                        // copy_offline_new_devices_2_devices is set.
                                        offline_new_devices_found.Add(d_small);

                                        // copy the new devices to the device list
                                        if (copy_offline_new_devices_2_devices == true)
                                        {
                                            // Writes the chosen values back onto the stored
                                            // device. When its ExtraField7 was empty, it now gets
                                            // "NF" and "Not found".
                                            if (dcomdata != null)
                                            {
                                                dcomdata.ExtraField7 = dca_offline_new_devices_found_result;
                                                dcomdata.ExtraField8 = dca_offline_new_devices_found_result_time;
                                                dcomdata.ExtraField9 = dca_offline_new_devices_found_result_message;
                                            }
                                            if (dcomdata != null)
                                            {
                                                // Updates the stored device from d_small with
                                                // update2 and the data scope, then saves it with
                                                // setDeviceCommonData.
                                                setDeviceCommonData(dcomdata.update2(d_small, data_scope));
                                            }
                                            else
                                            {
                                                // With no stored device for this MAC, a new
                                                // DeviceCommonData is updated from d_small and saved
                                                // instead.
                                                setDeviceCommonData(new DeviceCommonData().update2(d_small, data_scope));

                                            }
                                        }
                                    }
                                    // "OK" means the device was recorded, whether or not it was
                                    // added to the offline lists.
                                    return ("OK");
                                }
                                catch (Exception ex)
                                {
                                    // A failure while recording is logged, and control falls
                                    // through to return the raw walk text.
                                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store Walk " + host, ex.ToString());
                                }
                            }
                        }
                        catch (Exception wex)
                        {
                            SystemHelper.log(host_ip + " error fetching,preparing data " + host, wex.ToString());
                        }
                        // Reached when ret was empty or recording failed.
                        return ret;
                    }

                    SystemHelper.log(unique_tick_id + " " + host_ip + " return", host_ip + " " + cnt.ToString() + " " + deep.ToString());
                    // Nested frames end here and return their text to the frame that retried.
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
            SystemHelper.log(host_ip + " no ret data", host + " " + thread_name);
            // Reached only after an exception was logged by one of the two outer catches.
            return "ERROR";
        }
    }
}
