/*
 * Queries printers and other devices over SNMP v1, v2c and v3 and turns the replies into text,
 * then builds per-device tag and value lists for one data scope. The single-request helpers send a
 * prepared PDU and return either 'oid type value' lines or a hex-converted value, closing the UDP
 * target whether or not the request works and logging exceptions instead of throwing. getValues
 * picks a subtree walker by version string. The v1 and v3 walkers follow GetNext through the
 * subtree and, when a request throws, restart through getValues with one less unit of deep.
 * fetch_dataOffline ties these together: it checks the host, merges fresh common values into the
 * record stored for its MAC, collects scope OIDs, maps them to tags from device-type definitions
 * and saves the result through setDeviceCommonData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net; // Dns
using RestSharp;
using CsvHelper;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Net.Http;
using SnmpSharpNet;
using rtc_client;
using System.Xml.Linq;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.Net.Mime;


namespace dca_lib {
    public partial class DeviceWalker {
        #region snmp fetch functions

        /// <summary>
        /// Sends the prepared pdu with SNMPv3 security parameters and returns the convertHexValues
        /// result for the last varbind in the reply, because each loop pass overwrites ret. A
        /// Report PDU, which SNMPv3 agents send for discovery or security problems, is converted
        /// without checking ErrorStatus. Other replies are used only when ErrorStatus is 0. When
        /// there is no reply or an exception occurs, the result is an empty string.
        /// </summary>
        public static string getHexValues_snmp_v3(string host, SecureAgentParameters param, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {
                // Construct target
                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);
                // Send request and wait for response
                SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, param);
                if (result != null) {
                    if (result.ScopedPdu.Type == PduType.Report) {
                        foreach (Vb v in result.ScopedPdu.VbList) {
                            ret = convertHexValues(v);

                        }
                    } else {
                        if (result.ScopedPdu.ErrorStatus == 0) {
                            foreach (Vb v in result.ScopedPdu.VbList) {
                                ret = convertHexValues(v);
                            }
                        }
                    }
                } // result != null check
                // The socket is released before returning on the success path; the catch block
                // repeats this for failures.
                target.Close();
            } // try
            catch (Exception ex) {
                // A failed UdpTarget constructor leaves target null, so Close is guarded here.
                if (target != null) {
                    target.Close();
                }
                SystemHelper.log("getValues_v3 1", host + " " + ex.ToString());
            } // catch
            // Carriage returns and line feeds are stripped, so whatever convertHexValues produced
            // comes back as one line.
            return ret.Replace("\n", string.Empty).Replace("\r", string.Empty);
        }

        /// <summary>
        /// Builds SNMPv2c agent parameters from the community string, sends the pdu and returns a
        /// hex-converted value. The loop runs once per returned varbind but always converts
        /// VbList[0], so the result reflects only the first varbind. An agent error, a null VbList,
        /// a null reply or an exception all leave the empty string.
        /// </summary>
        public static string getHexValues_snmp_v2(string host, string community_name, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {

                OctetString community = new OctetString(community_name);
                AgentParameters param = new AgentParameters(community);
                param.Version = SnmpVersion.Ver2; // Set the SNMP version to 2c

                // UDP target
                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);

                SnmpV2Packet result = (SnmpV2Packet)target.Request(pdu, param);

                if (result != null) {
                    if (result.Pdu.ErrorStatus == 0 && result.Pdu.VbList != null) {
                        for (int i = 0; i < result.Pdu.VbList.Count; i++) {
                            ret = convertHexValues(result.Pdu.VbList[0]);
                        }
                    }
                } else {
                    // A null reply is only printed to the console; nothing is logged, and the
                    // empty string is returned.
                    Console.WriteLine("No response received from SNMP v2 agent.");
                }
                target.Close();
            } catch (Exception ex) {
                if (target != null) target.Close();
                SystemHelper.log("getValues_v2 1", host + " " + ex.ToString());
            }
            return ret.Replace("\n", string.Empty).Replace("\r", string.Empty);
        }
        /// <summary>
        /// Same steps as the v2c variant, but with Version set to Ver1 so the request goes out as
        /// SNMPv1 and the reply is cast to SnmpV1Packet.
        /// </summary>
        public static string getHexValues_snmp_v1(string host, string community_name, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {
                OctetString community = new OctetString(community_name);
                AgentParameters param = new AgentParameters(community);
                param.Version = SnmpVersion.Ver1; // Set the SNMP version to 1

                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);

                SnmpV1Packet result = (SnmpV1Packet)target.Request(pdu, param);

                if (result != null) {
                    if (result.Pdu.ErrorStatus == 0 && result.Pdu.VbList != null) {
                        for (int i = 0; i < result.Pdu.VbList.Count; i++) {
                            ret = convertHexValues(result.Pdu.VbList[0]);

                        }
                    }
                } else {
                    Console.WriteLine("No response received from SNMP agent.");
                }
                target.Close();
            } catch (Exception ex) {
                if (target != null) target.Close();
                SystemHelper.log("getValues_v1 1", host + " " + ex.ToString());
            }
            return ret.Replace("\n", string.Empty).Replace("\r", string.Empty);
        }

        /// <summary>
        /// Sends one SNMPv3 request and returns one line per varbind in the form 'oid typeName
        /// value' followed by Environment.NewLine, the same line format the walkers produce and
        /// fetch_dataOffline splits. As in the hex variant, Report PDUs are formatted without an
        /// ErrorStatus check. A failure returns whatever text was built before it.
        /// </summary>
        public static string getValues_snmp_v3(string host, SecureAgentParameters param, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {
                // Construct target
                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);
                // Send request and wait for response
                SnmpV3Packet result = (SnmpV3Packet)target.Request(pdu, param);
                if (result != null) {
                    if (result.ScopedPdu.Type == PduType.Report) {
                        foreach (Vb v in result.ScopedPdu.VbList) {
                            ret = ret + v.Oid.ToString() + " " + SnmpConstants.GetTypeName(v.Value.Type) + " " + v.Value.ToString() + Environment.NewLine;

                        }
                    } else {
                        if (result.ScopedPdu.ErrorStatus == 0) {
                            foreach (Vb v in result.ScopedPdu.VbList) {
                                ret = ret + v.Oid.ToString() + " " + SnmpConstants.GetTypeName(v.Value.Type) + " " + v.Value.ToString() + Environment.NewLine;
                            }
                        }
                    }
                } // result != null check
                target.Close();
            } // try
            catch (Exception ex) {
                if (target != null) {
                    target.Close();
                }
                SystemHelper.log("getValues_v3 1", host + " " + ex.ToString());
            } // catch
            // Unlike the hex variants, line breaks are kept here because they separate the varbind
            // lines.
            return ret;
        }

        public static string getValues_snmp_v2(string host, string community_name, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {

                OctetString community = new OctetString(community_name);
                AgentParameters param = new AgentParameters(community);
                param.Version = SnmpVersion.Ver2; // Set the SNMP version to 2c

                // UDP target
                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);

                SnmpV2Packet result = (SnmpV2Packet)target.Request(pdu, param);

                if (result != null) {
                    if (result.Pdu.ErrorStatus == 0 && result.Pdu.VbList != null) {
                        for (int i = 0; i < result.Pdu.VbList.Count; i++) {
                            ret = ret + result.Pdu.VbList[i].Oid.ToString() + " " + SnmpConstants.GetTypeName(result.Pdu.VbList[i].Value.Type) + " " + result.Pdu.VbList[i].Value.ToString() + Environment.NewLine;
                        }
                    }
                } else {
                    Console.WriteLine("No response received from SNMP v2 agent.");
                }
                target.Close();
            } catch (Exception ex) {
                if (target != null) target.Close();
                SystemHelper.log("getValues_v2 1", host + " " + ex.ToString());
            }
            return ret;
        }
        /// <summary>
        /// SNMPv1 form of the formatter, with the same line format and the same empty result on an
        /// agent error, no reply or an exception.
        /// </summary>
        public static string getValues_snmp_v1(string host, string community_name, int port, int timeout, int retry, Pdu pdu) {
            string ret = "";
            UdpTarget target = null;
            try {
                OctetString community = new OctetString(community_name);
                AgentParameters param = new AgentParameters(community);
                param.Version = SnmpVersion.Ver1; // Set the SNMP version to 1

                target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);

                SnmpV1Packet result = (SnmpV1Packet)target.Request(pdu, param);

                if (result != null) {
                    if (result.Pdu.ErrorStatus == 0 && result.Pdu.VbList != null) {
                        for (int i = 0; i < result.Pdu.VbList.Count; i++) {
                            ret = ret + result.Pdu.VbList[i].Oid.ToString() + " " + SnmpConstants.GetTypeName(result.Pdu.VbList[i].Value.Type) + " " + result.Pdu.VbList[i].Value.ToString() + Environment.NewLine;

                        }
                    }
                } else {
                    Console.WriteLine("No response received from SNMP agent.");
                }
                target.Close();
            } catch (Exception ex) {
                if (target != null) target.Close();
                SystemHelper.log("getValues_v1 1", host + " " + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Dispatches a subtree walk by version string. Exactly "3" uses the SNMPv3 walker with
        /// sa_param. Exactly "2" returns the literal ERROR without contacting the host. Anything
        /// else, for example "1" or "2c", walks with SNMPv1 and the community string. The walkers
        /// call back through here when they restart, so every retry makes the same version choice.
        /// ret carries the text already collected and comes back with new lines appended.
        /// </summary>
        public static string getValues(string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout, int retry, string oid_root, string ret, int deep) {
            if (snmp_version.Equals("3")) {
                return getValues_v3(host, snmp_version, sa_param, community_name, port, timeout, retry, oid_root, ret, deep);
            }
            if (snmp_version.Equals("2")) {
                return "ERROR";
            }
            return getValues_v1(host, snmp_version, sa_param, community_name, port, timeout, retry, oid_root, ret, deep);
        }
        /// <summary>
        /// Walks the subtree under oid_root with repeated GetNext requests using SNMPv3 security
        /// and appends an 'oid typeName value' line for each variable found. deep limits restarts
        /// because it is decremented before any work. A call with deep 3 walks, may restart once
        /// with 2, and a restart arriving with 1 returns ret unchanged.
        /// </summary>
        public static string getValues_v3(string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout, int retry, string oid_root, string ret, int deep) {
            deep--;
            if (deep <= 0) {
                return ret;
            }
            try {
                // The last character is removed whatever it is, so '1.3.6.1.2.1.43.' becomes
                // '1.3.6.1.2.1.43'. Restarts pass tempOid plus '.', so they arrive in the same
                // shape.
                if (oid_root.Length > 1) {
                    oid_root = oid_root.Remove(oid_root.Length - 1);
                }
                // One target is created per walk and reused for every GetNext; the per-request
                // catch closes it before restarting.
                UdpTarget target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);
                Oid rootOid = new Oid(oid_root);
                // lastOid is the OID to request next, and tempOid trails one step behind it; after
                // a failed request the walk resumes from tempOid.
                Oid lastOid = (Oid)rootOid.Clone();
                Oid tempOid = (Oid)rootOid.Clone();
                Pdu pdu = new Pdu(PduType.GetNext);
                // rep_count counts consecutive Counter32 values; a long unbroken run is logged as
                // failed v3 authentication and ends the walk.
                int rep_count = 0;
                while (lastOid != null) {
                    // The request id is bumped only once it is non-zero, so the first request goes
                    // out with the id the Pdu was constructed with.
                    if (pdu.RequestId != 0) {
                        pdu.RequestId += 1;
                    }
                    // Each GetNext carries a single varbind, the last OID returned, which asks the
                    // agent for the variable after it.
                    pdu.VbList.Clear();
                    pdu.VbList.Add(lastOid);
                    SnmpV3Packet result = null;
                    try {
                        result = (SnmpV3Packet)target.Request(pdu, sa_param);
                    } catch (Exception) {
                        target.Close();
                        result = null;
                        lastOid = null;
                        SystemHelper.log(host + " " + deep.ToString(), "result = (SnmpV1Packet)target.Request(pdu, param);");
                        ret = getValues(host, snmp_version, sa_param, community_name, port, timeout, retry, tempOid.ToString() + ".", ret, deep);
                    }
                    if (result != null) {
                        // Any agent error ends the whole walk and keeps the lines collected so
                        // far.
                        if (result.Pdu.ErrorStatus != 0) {
                            lastOid = null;
                            break;
                        } else {
                            foreach (Vb v in result.Pdu.VbList) {

                                // IsRootOf keeps the walk inside the requested subtree. The first
                                // OID outside it clears lastOid, and the loop exits after this
                                // reply.
                                if (rootOid.IsRootOf(v.Oid)) {
                                    // The end of the agent's MIB is detected by the value's text
                                    // rather than by its type.
                                    if (v.Value.ToString() == "SNMP End-of-MIB-View") {
                                        lastOid = null;
                                        break;
                                    } else {
                                        // For example, ten Counter32 values in a row leave
                                        // rep_count at 10 and the walk continues. The eleventh
                                        // makes it 11, which is over the limit, so the walk closes
                                        // the target and returns without appending that line. Any
                                        // other type resets the count to 0.
                                        if (v.Value.Type == SnmpConstants.SMI_COUNTER32) {
                                            rep_count++;
                                        } else {
                                            rep_count = 0;
                                        }
                                        if (rep_count > 10) {
                                            lastOid = null;
                                            SystemHelper.log("getValues_v3", "Wrong autentication for snmp v3 on host " + host + result.MsgFlags.ToString());
                                            target.Close();
                                            return ret;
                                        }
                                        ret = ret + v.Oid.ToString() + " " + SnmpConstants.GetTypeName(v.Value.Type) + " " + v.Value.ToString() + Environment.NewLine;
                                        // tempOid takes the OID that was just requested, then
                                        // lastOid advances to the OID the agent returned.
                                        tempOid = lastOid;
                                        lastOid = v.Oid;
                                    }
                                } else {
                                    // there is no more variable in the requested sub-tree
                                    lastOid = null;
                                }
                            }
                        }
                    } else {
                        // A null reply does not clear lastOid, so the next loop pass sends the
                        // same request again with a bumped request id.
                        Console.WriteLine("No response received from SNMP agent.");
                        SystemHelper.log("No response received from SNMP agent.", host + " deep " + deep.ToString());

                    }
                }
                if (target != null) {
                    target.Close();
                }
                return ret;
            } catch (Exception ex) {
                // Exceptions outside the per-request try, such as an unparsable oid_root or host
                // address, are logged, and the text collected so far is returned.
                SystemHelper.log("getValues_v3 2", host + " " + ex.ToString());
            }
            return ret;
        }
        /// <summary>
        /// SNMPv1 counterpart of getValues_v3, with the same deep countdown, root trimming and
        /// restart through getValues, but using the community string instead of sa_param. It has no
        /// Counter32 run check and no End-of-MIB-View test. The walk ends on an agent error, an OID
        /// outside the root or a failed request.
        /// </summary>
        public static string getValues_v1(string host, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout, int retry, string oid_root, string ret, int deep) {
            deep--;
            if (deep <= 0) {
                return ret;
            }
            try {
                if (oid_root.Length > 1) {
                    oid_root = oid_root.Remove(oid_root.Length - 1);
                }
                OctetString community = new OctetString(community_name);
                AgentParameters param = new AgentParameters(community);
                param.Version = SnmpVersion.Ver1; // Set the SNMP version to 1

                UdpTarget target = new UdpTarget((IPAddress)new IpAddress(host), port, timeout, retry);

                Oid rootOid = new Oid(oid_root);
                Oid lastOid = (Oid)rootOid.Clone();
                Oid tempOid = (Oid)rootOid.Clone();
                Pdu pdu = new Pdu(PduType.GetNext);
                while (lastOid != null) {
                    if (pdu.RequestId != 0) {
                        pdu.RequestId += 1; // This is what NextPDU call does.
                    }
                    pdu.VbList.Clear();
                    pdu.VbList.Add(lastOid);
                    SnmpV1Packet result = null;
                    try {
                        result = (SnmpV1Packet)target.Request(pdu, param);
                    } catch (Exception) {
                        target.Close();
                        result = null;
                        lastOid = null;
                        SystemHelper.log(host + " " + deep.ToString(), "result = (SnmpV1Packet)target.Request(pdu, param);");
                        ret = getValues(host, snmp_version, sa_param, community_name, port, timeout, retry, tempOid.ToString() + ".", ret, deep);
                    }
                    if (result != null) {
                        if (result.Pdu.ErrorStatus != 0) {
                            // agent reported an error with the request
                            lastOid = null;
                            break;
                        } else {
                            foreach (Vb v in result.Pdu.VbList) {
                                // Each in-subtree varbind is appended and advances the walk; the
                                // first OID outside the subtree ends it.
                                if (rootOid.IsRootOf(v.Oid)) {
                                    ret = ret + v.Oid.ToString() + " " + SnmpConstants.GetTypeName(v.Value.Type) + " " + v.Value.ToString() + Environment.NewLine;
                                    tempOid = lastOid;
                                    lastOid = v.Oid;
                                } else {
                                    // there is no more variable in the requested sub-tree
                                    lastOid = null;
                                }
                            } // foreach
                        }
                    } else // if(result != null)
                    {
                        Console.WriteLine("No response received from SNMP agent.");
                        SystemHelper.log("No response received from SNMP agent.", host + " deep " + deep.ToString());
                    }
                }
                if (target != null) {
                    target.Close();
                }
                return ret;
            } catch (Exception ex) {
                SystemHelper.log("getValues 2", host + " " + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Collects one data scope (the data argument, such as error, other or toner) for a host
        /// and stores it as tag and value lists on the device's common record. It returns "" when
        /// checkip gets no answer and "New device" after a full walk for an unknown device. It
        /// returns a "NO CHANGE" variant when nothing changed, "ABORT" when the abort flag is set
        /// and "OK" when data was stored. In every other case, including after an exception, it
        /// returns "ERROR".
        /// </summary>
        public static string fetch_dataOffline(string thread_name, string unique_tick_id, string host, string cloud_host_mac, string snmp_version, SecureAgentParameters sa_param, string community_name, int port, int timeout_ms, int retry, DCAData configuration, FenviTo.PPSPrinterServerData dca_data, List<string> is_printer_oids, List<string> oid_scopes, string host_hostname, string host_description, string host_ip, string host_mac, string host_total, string data, string ip_addresses_dt_id) {

            if (!checkip(host, port, snmp_version, sa_param, community_name, is_printer_oids)) {
                Console.WriteLine(host_ip + " No response on host");
                SystemHelper.log(host_ip + " No response on host", host_ip);
                return "";
            }

            DeviceCommonData d1 = getCommonValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry);
            // Both send timestamps are set to now before update merges d1 into any stored record.
            d1.last_send_offline = DateTime.Now;
            d1.last_send_all = DateTime.Now;
            // The stored record is looked up by the freshly read MAC; when one exists, update
            // merges the new readings into it and its result replaces d1.
            DeviceCommonData org_device_data = searchDeviceCommonData(d1.host_mac);
            if (org_device_data != null) {
                d1 = org_device_data.update(d1, data);
            }
            if (d1 != null && d1.host_mac != null) {
                // Three cases run a full walk from configuration.starting_oid instead of a scope
                // fetch, each returning "New device". The first is a different MAC now reported on
                // this IP. The second is no stored record while defaults are disabled. The third
                // is a stored device type in ExtraField7 that is blank or a placeholder such as
                // NF, NA or false while defaults are disabled.
                if (checkifnewdevice(host_ip, thread_name, d1.host_mac, configuration.ip_addresses_mac)) {
                    SystemHelper.log("checkifnewdeviceOffline", "New mac address found on this ip address:" + host_ip);
                    fetch_full_walkOffline(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, configuration.starting_oid, "", 0, Global_deep, "", "", "", "", "", "", "", "", "", 1, DateTime.Now, "all0");
                    return "New device";
                }
                if (org_device_data == null && !use_default_when_devicetype_not_found) {
                    SystemHelper.log("checkifnewdeviceOffline", "Unknown/New device type found on this ip address:" + host_ip);
                    fetch_full_walkOffline(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, configuration.starting_oid, "", 0, Global_deep, "", "", "", "", "", "", "", "", "", 1, DateTime.Now, "all0");
                    return "New device";
                }
                if (org_device_data != null) {
                    string dtype = org_device_data.ExtraField7.Trim();
                    if(dtype == "" || dtype == "NF" || dtype == "NA" || dtype == " " || dtype == "false") {
                        if(!use_default_when_devicetype_not_found) {
                            SystemHelper.log("checkifnewdeviceOffline", "Unrecognized device type found on this ip address:" + host_ip);
                            fetch_full_walkOffline(thread_name, unique_tick_id, host, snmp_version, sa_param, community_name, port, timeout_ms, retry, dca_data, is_printer_oids, configuration.starting_oid, "", 0, Global_deep, "", "", "", "", "", "", "", "", "", 1, DateTime.Now, "all0");
                            return "New device";
                        }
                    }
                }
            }
            SystemHelper.log(host_ip + " Started thread", thread_name + " host: " + host + " mac: " + d1.host_mac + " hostname: " + d1.host_hostname + " did: " + d1.id.ToString() + " ext7: " + d1.ExtraField7 + " dtid: " + ip_addresses_dt_id + " data: " + data);

            // With enable_nosend_if_no_change on and OFFLINE_MODE off, Compare checks the stored
            // record and tick to decide whether this scope is unchanged; if it is, nothing is
            // queried.
            if (d1 != null && enable_nosend_if_no_change && d1.Compare(data, searchDeviceCommonData(d1.host_mac), tick) && !OFFLINE_MODE) {
                return "NO CHANGE";
            }

            // scope_oids collects subtree entries for walking, while plain OIDs are fetched one at
            // a time into val_ret as they are met.
            List<string> scope_oids = new List<string>();
            int val_cnt = 0;
            string val_ret = "";
            try {
                //Adding oid's by host   
                for (int i = 0; i < oid_scopes.Count; i++) {
                    if (!oid_scopes[i].Equals("")) {
                        // An entry ending in '.' names a subtree and is walked later; any other
                        // entry is sent as a single Get. The test reads the untrimmed string, so
                        // '1.3.6.1. ' with a trailing space goes down the Get path.
                        if (oid_scopes[i][oid_scopes[i].Length - 1] == '.') {
                            scope_oids.Add(oid_scopes[i].Trim());
                        } else {
                            Pdu pdu = new Pdu(PduType.Get);
                            pdu.VbList.Add(oid_scopes[i].Trim());
                            val_ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, pdu);
                        }
                        // abort is checked after every non-empty entry, so a stop request ends the
                        // fetch between SNMP calls.
                        if (abort) {
                            return "ABORT";
                        }
                    }
                }
                for (int i = 0; i < scope_oids.Count; i++) {
                    if (abort) {
                        return "ABORT";
                    }
                    // Each subtree walk starts with an empty ret and the full Global_deep restart
                    // budget, and its lines are appended to val_ret.
                    val_ret += getValues(host, snmp_version, sa_param, community_name, port, timeout_ms, retry, scope_oids[i], "", Global_deep);
                }

                // Nothing is stored unless some SNMP text came back and a scope name was given.
                if (val_ret != "" && data != "") {
                    // The scope decides which extra field receives the comma-joined result of
                    // getValuesFromRet; for error, that result also becomes general_alerts.
                    if (data == "error") {
                        d1.ExtraField1 = String.Join(",", getValuesFromRet(val_ret));
                        d1.general_alerts = getValuesFromRet(val_ret);
                    }
                    if (data == "other") {
                        d1.ExtraField2 = String.Join(",", getValuesFromRet(val_ret));
                    }
                    if (data == "toner") {
                        d1.ExtraField3 = String.Join(",", getValuesFromRet(val_ret));
                    }
                    if (enable_nosend_if_no_change) {
                        // Second change check: for error and other, the method returns before
                        // storing if the joined values equal what the stored record already holds
                        // in ExtraField1 or ExtraField2 and Compare agrees. Error passes the
                        // error2 key to Compare, and toner has no such check here.
                        if (data == "error" && org_device_data != null && org_device_data.ExtraField1 == String.Join(",", getValuesFromRet(val_ret).ToArray()) && d1.Compare("error2", org_device_data, tick)) {
                            SystemHelper.log("fetch_dataOffline", thread_name + " host " + host_ip + " mac " + host_mac + " " + data + " not changed 2");
                            return "NO CHANGE 2";
                        }
                        if (data == "other" && org_device_data != null && org_device_data.ExtraField2 == String.Join(",", getValuesFromRet(val_ret).ToArray()) && d1.Compare(data, org_device_data, tick)) {
                            SystemHelper.log("fetch_dataOffline", thread_name + " host " + host_ip + " mac " + host_mac + " " + data + " not changed 3");
                            return "NO CHANGE 3";
                        }
                    }
                    // storing data
                    FenviTo.PPSMultiData request_data = new FenviTo.PPSMultiData();
                    FenviTo.PPSAdditional credentials = new FenviTo.PPSAdditional();
                    request_data.Id = "";
                    request_data.ppSerial_number = dca_data.ppSerial_number;
                    request_data.ppDevice_ID = dca_data.ppDevice_ID;
                    request_data.ppAction = "Send_data";
                    request_data.ppArgs = "";
                    request_data.ppData_tag = "device_mac;device_ip;device_desctiption;device_hostname;device_location;device_total;data";
                    // Semicolons inside each field are replaced with commas because ';' separates
                    // the seven positions named in ppData_tag.
                    request_data.ppData_value = d1.host_mac.Replace(";", ",") + ";" + d1.host_ip.Replace(";", ",") + ";" + d1.host_description.Replace(";", ",") + ";" + d1.host_hostname.Replace(";", ",") + ";" + d1.host_location.Replace(";", ",") + ";" + d1.host_total.ToString().Replace(";", ",") + ";" + data.Replace(";", ",");

                    if (abort) {
                        return "ABORT";
                    }
                    Console.WriteLine("Store data (" + data + ") for host: " + host + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID);
                    SystemHelper.log(unique_tick_id + " " + host_ip + " Store (" + data + ") Data", "host: " + host + " mac: " + d1.host_mac + " in thread " + thread_name + " device_id:" + dca_data.ppDevice_ID + " cnt: " + val_cnt.ToString());

                    List<string> oidsv = new List<string>();
                    List<string> valsv = new List<string>();
                    // Parses the walker text back into parallel OID and value lists. Split(' ', 3)
                    // keeps spaces inside the value, and Trim drops the '\r' left by splitting a
                    // Windows NewLine on '\n'. For example, '1.3.6.1.2.1.1.5.0 <type> lab
                    // printer\r' gives OID '1.3.6.1.2.1.1.5.0' and value 'lab printer'. Lines with
                    // fewer than three parts, such as the trailing empty one, are skipped.
                    List<string> lines = val_ret.Split('\n').ToList<string>();
                    for (int i = 0; i < lines.Count; i++) {
                        List<string> line_parts = lines[i].Split(' ', 3).ToList<string>();
                        if (line_parts.Count == 3) {
                            oidsv.Add(line_parts[0].Trim());
                            valsv.Add(line_parts[2].Trim());
                        }
                    }
                    List<string> tags_v = new List<string>();
                    List<string> ret_v = new List<string>();
                    List<string> values_v = new List<string>();
                    string ip_addresses_dt_id_v = ip_addresses_dt_id;
                    string dt_v = "";
                    // A missing or placeholder device-type id uses the nf_ default definitions
                    // when use_default_when_devicetype_not_found is set. Otherwise the per-type
                    // definitions are read, with an empty id replaced by "nf". Tags are read
                    // first, and their count is passed to the values read.
                    if ((ip_addresses_dt_id_v == null || ip_addresses_dt_id_v == "" || ip_addresses_dt_id_v == "NF" || ip_addresses_dt_id_v == "NA" || ip_addresses_dt_id_v == " " || ip_addresses_dt_id_v == "false") && use_default_when_devicetype_not_found) {
                        tags_v = readDefaultDeviceTypeTags(data, "PPTags", ret_v.Count);
                        ret_v = readDefaultDeviceTypeTags(data, "PPValues", tags_v.Count);
                    } else {
                        if(ip_addresses_dt_id == null || ip_addresses_dt_id == "") {
                            ip_addresses_dt_id = "nf";
                        }
                        tags_v = readDeviceTypeTags(data, ip_addresses_dt_id, "PPTags", ret_v.Count);
                        ret_v = readDeviceTypeTags(data, ip_addresses_dt_id, "PPValues", tags_v.Count);
                    }

                    // A count mismatch is only logged; mapping continues with both lists as they
                    // are.
                    if (tags_v.Count != ret_v.Count) {
                        SystemHelper.log("TAGS and values ERROR", "tags and ext1 counts are not same: " + tags_v.Count.ToString() + " " + ret_v.Count.ToString());
                        SystemHelper.log("TAGS and values ERROR", String.Join(", ", tags_v) + " " + String.Join(", ", ret_v));
                    }
                    data_fetch_code dfc = new data_fetch_code();
                    // getDataPPSV1 receives the tag and value definitions together with the parsed
                    // oidsv and valsv, and its result replaces values_v.
                    values_v = dfc.getDataPPSV1(tags_v, ret_v, values_v, oidsv, valsv);
                    // Identity tags left empty or holding a placeholder (empty, 'false', a single
                    // space or 'NA') fall back to the matching field of d1. Indexing values_v by j
                    // needs at least one value per tag. A shorter list throws, the catch logs it
                    // and the method returns ERROR.
                    for (int j = 0; j < tags_v.Count; j++) {
                        if (tags_v[j].Equals("PPMac")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.host_mac;
                            }
                        }
                        if (tags_v[j].Equals("PPDescription")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.host_description;
                            }
                        }
                        if (tags_v[j].Equals("PPName")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.host_hostname;
                            }
                        }
                        if (tags_v[j].Equals("PPLocation")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.host_location;
                            }
                        }
                        if (tags_v[j].Equals("PP101")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.host_total.ToString();
                            }
                        }
                        if (tags_v[j].Equals("PPDevice")) {
                            if (values_v[j] == "" || values_v[j] == "false" || values_v[j] == " " || values_v[j] == "NA") {
                                values_v[j] = d1.device_name;
                            }
                        }
                    }
                    // The bookkeeping tags are appended and the record saved only when
                    // checkifPPShasdata accepts the lists; otherwise control falls through to
                    // return ERROR.
                    if (checkifPPShasdata(tags_v, values_v, data)) {
                        tags_v.Add("PPLastUpdate");
                        values_v.Add(DateTime.Now.ToString());
                        tags_v.Add("PPServerID");
                        values_v.Add(configuration.dca_config.Id);
                        tags_v.Add("PPDataScope");
                        values_v.Add(data);
                        tags_v.Add("PPDeviceType");
                        values_v.Add(dt_v);
                        tags_v.Add("PPDeviceTypeID");
                        values_v.Add(ip_addresses_dt_id_v);
                        tags_v.Add("PPIp");
                        values_v.Add(host_ip);
                        // Tags and values are joined with ';D;', the same separator
                        // readDefaultDeviceTypeTags splits definitions on, so position i in one
                        // list matches position i in the other.
                        d1.PpTagList = String.Join(";D;", tags_v.ToArray());
                        d1.PpValueList = String.Join(";D;", values_v.ToArray());
                        SystemHelper.log("tags for ip: " + d1.host_ip + " data: " + d1.host_mac, d1.PpTagList);
                        SystemHelper.log("values for ip: " + d1.host_ip + " data: " + d1.host_mac, d1.PpValueList);
                        // update2 merges d1 into the stored record when one exists, or into a
                        // fresh DeviceCommonData, before setDeviceCommonData saves it.
                        if (org_device_data != null) {
                            setDeviceCommonData(org_device_data.update2(d1, data));
                        } else {
                            setDeviceCommonData(new DeviceCommonData().update2(d1, data));
                        }
                        return "OK";
                    }
                } else {
                    SystemHelper.log("fetch_dataOffline", unique_tick_id + " no retrived data from host " + host + " for data: " + data + " oids: " + String.Join(", ", oid_scopes.ToArray()));
                }
            } catch (Exception ex) {
                SystemHelper.log(unique_tick_id + " fetch_data " + data, host_ip + " " + ex.ToString());
            }
            return "ERROR";
        }
        /// <summary>
        /// Reads a default tag or value definition from the DeviceTypes section of license.lic in
        /// MAIN_FOLDER_PATH. Type 'tags' or 'PPTags' reads key nf_&lt;scope&gt;_tags and falls back
        /// to nf_default_scope_tags; 'values' or 'PPValues' reads nf_&lt;scope&gt;_values and falls
        /// back to nf_default_scope_values. For example, scope toner with nf_toner_tags set to
        /// 'PPMac;D;PPName' returns ['PPMac', 'PPName']. An empty key value splits into a list
        /// holding one empty string.
        /// </summary>
        private static List<string> readDefaultDeviceTypeTags(string data_scope, string type, int tags_size) {
            string license_path = SystemHelper.adddirifnot(DeviceWalker.MAIN_FOLDER_PATH) + "license.lic";
            var MyIni = new IniFile(license_path);
            if (MyIni.SectionExists("DeviceTypes")) {
                if (type.Equals("tags") || type.Equals("PPTags")) {
                    if (MyIni.KeyExists("nf_" + data_scope + "_tags", "DeviceTypes")) {
                        return MyIni.Read("nf_" + data_scope + "_tags", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList<string>();
                    } else {
                        if (MyIni.KeyExists("nf_default_scope_tags", "DeviceTypes")) {
                            SystemHelper.log("readDefaultDeviceTypeTags tags", "nf_default_scope_tags");
                            return MyIni.Read("nf_default_scope_tags", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList<string>();
                        }
                    }
                } else if (type.Equals("values") || type.Equals("PPValues")) {
                    if (MyIni.KeyExists("nf_" + data_scope + "_values", "DeviceTypes")) {
                        return MyIni.Read("nf_" + data_scope + "_values", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList<string>();
                    } else {
                        if (MyIni.KeyExists("nf_default_scope_values", "DeviceTypes")) {
                            SystemHelper.log("readDefaultDeviceTypeTags values", "nf_default_scope_values");
                            return MyIni.Read("nf_default_scope_values", "DeviceTypes").Split(new[] { ";D;" }, StringSplitOptions.None).ToList<string>();
                        }
                    }
                }
            }
            // A missing section or key, or any other type string, yields an empty list, which
            // leaves the caller with no tags to map.
            return new List<string>();
        }
        #endregion
    }
}
