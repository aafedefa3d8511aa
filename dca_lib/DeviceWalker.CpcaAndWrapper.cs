/*
 * Collects printer data over two paths and reports it through the service client. The CPCA path
 * reads counters, component durability and marker levels from devices flagged as CPCA-capable. The
 * wrapper path fetches device web pages according to numbered command lists. doCPCAStuff filters
 * the parallel per-device lists, probes each host with an echo, and sends up to three Send_data
 * payloads whose fields are ";D;"-joined strings. doWrapperStuff walks a command list from the
 * service and posts each page fetched by wrappWebPage back, while offline_doWrapperStuff runs a
 * similar walk on offline_wrapper commands and stores results locally. Per-device failures are
 * caught and logged so the loop moves on to the next host.
 */
using System.Net.NetworkInformation;
using System.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using FenviTo;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections;
using RestSharp;
using SnmpSharpNet;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        /// <summary>
        /// cpca_support, ip_addresses, mac_addresses, devicetypes and dca_device_ids are parallel
        /// lists: index j describes one device in all five. server_id and tick are not read here.
        /// </summary>
        private static void doCPCAStuff(PPSPrinterServerData pPSPrinterServerData, Service2Client service2Client, int server_id, List<string> cpca_support, List<string> ip_addresses, List<string> mac_addresses, List<string> devicetypes, List<string> dca_device_ids, int tick)
        {
            SystemHelper.log("doCPCAStuff start", "");
            try
            {
                // These four lists stay parallel. Index i in each refers to the same CPCA-capable
                // device, so later code can use cpca_macs[i] and cpca_device_ids[i] alongside
                // cpca_ips[i].
                List<string> cpca_ips = new List<string>();
                List<string> cpca_macs = new List<string>();
                List<string> cpca_types = new List<string>();
                List<string> cpca_device_ids = new List<string>();
                // The bound is the shorter of cpca_support and ip_addresses. mac_addresses,
                // devicetypes and dca_device_ids must be at least that long, or the indexing below
                // throws and the outer catch ends the whole run.
                for (int j = 0; j < cpca_support.Count() && j < ip_addresses.Count(); j++)
                {
                    // The flag is compared case-insensitively, so "True" and "TRUE" both select
                    // the device. Any other text, including empty, skips it.
                    if (cpca_support[j].ToLower().Equals("true"))
                    {
                        cpca_ips.Add(ip_addresses[j]);
                        cpca_macs.Add(mac_addresses[j]);
                        cpca_types.Add(devicetypes[j]);
                        cpca_device_ids.Add(dca_device_ids[j]);
                    }
                }
                SystemHelper.log("doCPCAStuff list", String.Join(",", cpca_ips));
                for (int i = 0; i < cpca_ips.Count; i++)
                {
                    try
                    {
                        // A fresh Cpca object is built per host. All later calls for this device
                        // (serial number, fetches, markers) read state held on this instance.
                        CPCALib.Cpca cpca = new CPCALib.Cpca(cpca_ips[i], 47545, 5000);
                        CPCALib.OperationResult echo_result;
                        // The echo is the reachability probe. If it throws, the host is reported
                        // on the console and skipped with continue, so no other CPCA calls are
                        // made for it.
                        try
                        {
                            echo_result = cpca.getEcho(1, "Support CPCA v2 Operations?");
                        }
                        catch (Exception x)
                        {
                            Console.WriteLine("cpca not available on host:" + cpca_ips[i]);
                            continue;
                        }
                        // Only an exact reply text (case and punctuation included) lets the device
                        // through. Any other reply skips the host silently.
                        if (echo_result.outparam.reply.ToString().Equals("Support CPCA v2 Operations"))
                        {
                            string sn = cpca.getSerialNumber();
                            // An empty serial number skips all three payloads, because every
                            // payload carries sn as ppSerial_number.
                            if (!sn.Equals(""))
                            {
                                try
                                {
                                    // The counters, durability and marker sections each have their
                                    // own try. A failure in one is logged and the next section
                                    // still runs for the same device.
                                    if (cpca.fetchData() > 0)
                                    {
                                        // ppAction "701" is shared by all three payloads. ppArgs
                                        // and the Send_data label tell counters, durability and
                                        // markers apart.
                                        PPSMultiData multidata = new PPSMultiData();
                                        multidata.ppAction = "701";
                                        multidata.ppArgs = "counters_v1";
                                        // Tags and values come from two passes over the same list
                                        // and skip the same null entries. Position k of the tag
                                        // string therefore matches position k of the value string.
                                        multidata.ppData_tag = getCounterSendData(cpca.serviceModeCounterList, "tag");
                                        multidata.ppData_value = getCounterSendData(cpca.serviceModeCounterList, "value");
                                        multidata.ppSerial_number = sn;
                                        multidata.Id = pPSPrinterServerData.Id;
                                        multidata.ppDevice_ID = cpca_device_ids[i];
                                        multidata.ppData_ext1 = "";
                                        multidata.ppData_ext2 = "";

                                        // The same address, MAC, type and serial block is built
                                        // for each of the three payloads, from the same index i.
                                        PPSAdditional pPSAdditional = new PPSAdditional();
                                        pPSAdditional.ppIP_Address = cpca_ips[i];
                                        pPSAdditional.ppMac_Address = cpca_macs[i];
                                        pPSAdditional.ppDevice_Type = cpca_types[i];
                                        pPSAdditional.ppUnique_ID = pPSPrinterServerData.Id;
                                        pPSAdditional.ppSerial_number = sn;

                                        try
                                        {
                                            // getUUID is called per send, with the server Id as
                                            // input. The reply's action, args and message are only
                                            // logged and never acted on.
                                            PPSReply ppsreply = service2Client.Send_data(pPSPrinterServerData, multidata, pPSAdditional, "Cpca_counters_v1", null, getUUID(pPSPrinterServerData.Id));
                                            Console.WriteLine("send data (Cpca_counters_v1) for host: " + cpca_ips[i] + "(" + sn + ") action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                            SystemHelper.log(i.ToString() + " " + cpca_ips[i] + " Send (Cpca_counters_v1) Data", "sn: " + sn + " host: " + cpca_ips[i] + " mac: " + cpca_macs[i] + " action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                        }
                                        catch (Exception x)
                                        {
                                            SystemHelper.log("doCPCAStuff Send_data counters error " + i.ToString() + " " + cpca_ips[i].ToString(), x.ToString());
                                        }
                                    }
                                }
                                catch (Exception x)
                                {
                                    SystemHelper.log("doCPCAStuff counters error", x.ToString());
                                }

                                try
                                {
                                    // fetchCPData must return a positive count before
                                    // serviceModeListComPart is read. With zero, no durability
                                    // payload is sent at all.
                                    if (cpca.fetchCPData() > 0)
                                    {
                                        List<string> tag = new List<string>();
                                        List<string> value = new List<string>();
                                        List<string> value2 = new List<string>();
                                        // tag, value and value2 gain exactly one entry per
                                        // non-null component, even when a field throws. Each catch
                                        // adds a placeholder ("|" or "||||"), so the three
                                        // ";D;"-joined strings keep matching positions.
                                        for (int k = 0; k < cpca.serviceModeListComPart.Count; k++)
                                        {
                                            if (cpca.serviceModeListComPart[k] != null)
                                            {
                                                // The cast back from the untyped list throws if an
                                                // entry is not a ComponentPart. That exception
                                                // escapes to the section catch and drops the whole
                                                // durability payload.
                                                CPCALib.ComponentPart cp = (CPCALib.ComponentPart)cpca.serviceModeListComPart[k];
                                                if (cp != null)
                                                {
                                                    try
                                                    {
                                                        // Tag format is "key|partId", with partId cast to
                                                        // int. For example, key 12 and partId 3 gives
                                                        // "12|3".
                                                        tag.Add(cp.key.ToString() + "|" + ((int)cp.partId).ToString());
                                                    }
                                                    catch (Exception x) { tag.Add("|"); }
                                                    try
                                                    {
                                                        string replDate = "";
                                                        if (cp.replacementDate != null)
                                                        {
                                                            // The date is built from getDate, getMonth and
                                                            // getYear joined by slashes, with a fixed "
                                                            // 01:00:00" appended. If replacementDate is null,
                                                            // the date part stays empty.
                                                            replDate = cp.replacementDate.getDate().ToString() + "/" + cp.replacementDate.getMonth().ToString() + "/" + cp.replacementDate.getYear().ToString() + " 01:00:00";
                                                        }
                                                        // Value format is "date|counterAtReplacement". With
                                                        // no date this becomes "|" followed by the number.
                                                        value.Add(replDate + "|" + ((int)cp.totalCounterValueOnReplacement).ToString());
                                                    }
                                                    catch (Exception x) { value.Add("|"); }
                                                    try
                                                    {
                                                        // Only the first counter/durability entry is
                                                        // reported. A null or empty list yields the "||||"
                                                        // placeholder with the same five-slot shape.
                                                        if (cp.counterAndDurabilityList != null && cp.counterAndDurabilityList.Length > 0)
                                                        {
                                                            int percentage = -1;

                                                            // The percentage stays -1 when durability is zero or
                                                            // negative, or when the counter is negative. The
                                                            // durability check avoids dividing by zero.
                                                            if (cp.counterAndDurabilityList[0].durability > 0 && cp.counterAndDurabilityList[0].counterValue >= 0)
                                                            {
                                                                // The percentage is used/limit × 100, truncated
                                                                // toward zero by the int cast. For example,
                                                                // counterValue 4500 and durability 6000 give 0.75 ×
                                                                // 100 = 75. Counters above durability give more than
                                                                // 100.
                                                                percentage = (int)(((double)cp.counterAndDurabilityList[0].counterValue / (double)cp.counterAndDurabilityList[0].durability) * 100.0d);
                                                            }

                                                            // The five slots are
                                                            // counterValue|durability|percentage|counterValueOnReplacement|unit,
                                                            // e.g. "4500|6000|75|0|unit".
                                                            value2.Add(cp.counterAndDurabilityList[0].counterValue.ToString() + "|" + cp.counterAndDurabilityList[0].durability.ToString() + "|" + percentage.ToString() + "|" + cp.counterAndDurabilityList[0].counterValueOnReplacement.ToString() + "|" + cp.counterAndDurabilityList[0].unit.ToString());
                                                        }
                                                        else
                                                        {
                                                            value2.Add("||||");
                                                        }

                                                    }
                                                    catch (Exception x) { value2.Add("||||"); }
                                                }
                                            }
                                        }
                                        PPSMultiData multidata = new PPSMultiData();
                                        multidata.ppAction = "701";
                                        multidata.ppArgs = "durability_v1";
                                        // string.Join is used here instead of getSendData. Empty
                                        // leading entries keep their separators, so positions are
                                        // never shifted.
                                        multidata.ppData_tag = string.Join(";D;", tag.ToArray());
                                        multidata.ppData_value = string.Join(";D;", value.ToArray());
                                        multidata.ppSerial_number = sn;
                                        multidata.Id = pPSPrinterServerData.Id;
                                        multidata.ppDevice_ID = cpca_device_ids[i];
                                        // The per-component counter details travel in ppData_ext1,
                                        // parallel to the tag and value strings.
                                        multidata.ppData_ext1 = string.Join(";D;", value2.ToArray());
                                        multidata.ppData_ext2 = "";

                                        PPSAdditional pPSAdditional = new PPSAdditional();
                                        pPSAdditional.ppIP_Address = cpca_ips[i];
                                        pPSAdditional.ppMac_Address = cpca_macs[i];
                                        pPSAdditional.ppDevice_Type = cpca_types[i];
                                        pPSAdditional.ppUnique_ID = pPSPrinterServerData.Id;
                                        pPSAdditional.ppSerial_number = sn;

                                        try
                                        {
                                            PPSReply ppsreply = service2Client.Send_data(pPSPrinterServerData, multidata, pPSAdditional, "Cpca_durability_v1", null, getUUID(pPSPrinterServerData.Id));
                                            Console.WriteLine("send data (Cpca_durability_v1) for host: " + cpca_ips[i] + "(" + sn + ") action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                            SystemHelper.log(i.ToString() + " " + cpca_ips[i] + " Send (Cpca_durability_v1) Data", "sn: " + sn + " host: " + cpca_ips[i] + " mac: " + cpca_macs[i] + " action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                        }
                                        catch (Exception x)
                                        {
                                            SystemHelper.log("doCPCAStuff Send_data durability error " + i.ToString() + " " + cpca_ips[i].ToString(), x.ToString());
                                        }
                                    }
                                }
                                catch (Exception x)
                                {
                                    SystemHelper.log("doCPCAStuff serviceparts error", x.ToString());
                                }
                                // The marker section runs even if both previous sections failed,
                                // as long as the serial number was read.
                                try
                                {
                                    // If MultipleMarkerCInfo returns null, markers.Length throws
                                    // and the markers section catch logs it.
                                    CPCALib.MarkerColorantInfo[] markers = cpca.MultipleMarkerCInfo();
                                    PPSMultiData multidata = new PPSMultiData();
                                    multidata.ppAction = "701";
                                    multidata.ppArgs = "marker_v1";
                                    List<string> tag = new List<string>();
                                    List<string> value = new List<string>();
                                    List<string> value2 = new List<string>();
                                    // color, linger and detectLevel from the same marker share
                                    // index j across the three lists.
                                    for (int j = 0; j < markers.Length; j++)
                                    {
                                        tag.Add(markers[j].color.ToString());
                                        value.Add(markers[j].linger.ToString());
                                        value2.Add(markers[j].detectLevel.ToString());
                                    }
                                    // getSendData skips the separator while the result is still
                                    // empty. An empty first marker value can therefore shift later
                                    // positions, unlike string.Join.
                                    multidata.ppData_tag = getSendData(tag);
                                    multidata.ppData_value = getSendData(value);
                                    multidata.ppData_ext1 = getSendData(value2);
                                    multidata.ppSerial_number = sn;
                                    multidata.Id = pPSPrinterServerData.Id;
                                    multidata.ppDevice_ID = cpca_device_ids[i];
                                    multidata.ppData_ext2 = "";

                                    PPSAdditional pPSAdditional = new PPSAdditional();
                                    pPSAdditional.ppIP_Address = cpca_ips[i];
                                    pPSAdditional.ppMac_Address = cpca_macs[i];
                                    pPSAdditional.ppDevice_Type = cpca_types[i];
                                    pPSAdditional.ppUnique_ID = pPSPrinterServerData.Id;
                                    pPSAdditional.ppSerial_number = sn;

                                    try
                                    {
                                        PPSReply ppsreply = service2Client.Send_data(pPSPrinterServerData, multidata, pPSAdditional, "Cpca_markers_v1", null, getUUID(pPSPrinterServerData.Id));
                                        Console.WriteLine("send data (Cpca_markers_v1) for host: " + cpca_ips[i] + "(" + sn + ") action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                        SystemHelper.log(i.ToString() + " " + cpca_ips[i] + " Send (Cpca_markers_v1) Data", "sn: " + sn + " host: " + cpca_ips[i] + " mac: " + cpca_macs[i] + " action:" + ppsreply.ppAction + " args:" + ppsreply.ppArgs + " message:" + ppsreply.ppMessage);
                                    }
                                    catch (Exception x)
                                    {
                                        SystemHelper.log("doCPCAStuff Send_data markers error " + i.ToString() + " " + cpca_ips[i].ToString(), x.ToString());
                                    }
                                }
                                catch (Exception x)
                                {
                                    SystemHelper.log("doCPCAStuff markers error", x.ToString());
                                }


                            }
                        }

                    }
                    catch (Exception x)
                    {
                        // Reached when something outside the inner tries fails for this host, such
                        // as getSerialNumber. The message names counters whichever step failed.
                        Console.WriteLine("error occured when fetching Cpca_counters_v1 for host: " + cpca_ips[i]);
                        SystemHelper.log("doCPCAStuff ERROR " + i.ToString() + " " + cpca_ips[i].ToString(), x.ToString());
                    }
                }
            }
            catch (Exception x)
            {
                // Reached for failures outside the per-host loop, such as the list-filtering step.
                // It ends the whole run.
                SystemHelper.log("doCPCAStuff ERROR", x.ToString());
            }
            SystemHelper.log("doCPCAStuff", "end");
        }

        /// <summary>
        /// Joins the items with ";D;". A separator is added only once send_data is non-empty, so
        /// ["a","b"] gives "a;D;b". ["", "x"] gives "x", and an empty list gives "".
        /// </summary>
        private static string getSendData(List<string> list)
        {
            string send_data = "";
            for (int i = 0; i < list.Count; i++)
            {
                // Checking the accumulated string rather than the index means empty items at the
                // start produce no separators.
                if (!send_data.Equals(""))
                {
                    send_data += ";D;";
                }
                send_data += list[i].ToString();
            }
            return send_data;
        }

        /// <summary>
        /// Builds one ";D;"-joined string from a list of PPIdUlong entries. type "tag" takes each
        /// id and "value" takes each value, both cast to int. A null list gives "".
        /// </summary>
        private static string getCounterSendData(ArrayList arrayList, string type)
        {
            string send_data = "";
            if (arrayList != null)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    // The cast throws if an entry is not a PPIdUlong. Null entries are skipped
                    // entirely, with no separator.
                    CPCALib.PPIdUlong ppIdUlong = (CPCALib.PPIdUlong)arrayList[i];
                    if (ppIdUlong != null)
                    {
                        if (!send_data.Equals(""))
                        {
                            send_data += ";D;";
                        }
                        // With a type other than "tag" or "value", only separators are appended.
                        // For example, two entries give ";D;".
                        if (type.Equals("tag"))
                        {
                            send_data += ((int)ppIdUlong.id).ToString();
                        }
                        else if (type.Equals("value"))
                        {
                            send_data += ((int)ppIdUlong.value).ToString();
                        }
                    }
                }
            }
            return send_data;
        }
        /// <summary>
        /// Joins one field of every device with ";DD;", where field is "mac", "ip", "id" or
        /// "state". For example, two devices with ids 5 and 7 give "5;DD;7".
        /// </summary>
        private static string getDeviceIds(DeviceCommonData[] devices, string field)
        {
            string ids = "";
            for (int i = 0; i < devices.Length; i++)
            {
                if (!ids.Equals(""))
                {
                    ids += ";DD;";
                }
                // An unknown field name adds nothing per device, so only separators appear after
                // the first device.
                if (field.Equals("mac"))
                {
                    ids += devices[i].host_mac;
                }
                else if (field.Equals("ip"))
                {
                    ids += devices[i].host_ip;
                }
                else if (field.Equals("id"))
                {
                    // A non-positive id becomes an empty slot. Once ids is non-empty, the
                    // separator is still added for that device, which keeps later positions.
                    if (devices[i].id > 0)
                    {
                        ids += devices[i].id.ToString();
                    }
                    else
                    {
                        ids += "";
                    }
                }
                else if (field.Equals("state"))
                {
                    ids += devices[i].host_state;
                }
                else
                {
                    ids += "";
                }
            }
            return ids;
        }

        /// <summary>
        /// Runs the wrapper command walk without the service client. Commands come from
        /// offline_wrapper, and results are written back through setDeviceCommonData.
        /// configuration.ip_addresses and wrapper_model_ids are parallel by index.
        /// </summary>
        private static void offline_doWrapperStuff(DCAData configuration, int tick)
        {
            List<string> ip_addresses = configuration.ip_addresses;
            List<string> model_ids = configuration.wrapper_model_ids;
            // offline_wrapper must get the folder path before any of its command lookups below.
            offline_wrapper.MAIN_FOLDER_PATH = MAIN_FOLDER_PATH;

            SystemHelper.log("offline_doWrapperStuff start", ip_addresses.ToString() + " " + model_ids.ToString() + " " + tick.ToString());
            try
            {
                for (int i = 0; i < ip_addresses.Count(); i++)
                {
                    // SecurityProtocol is a process-wide static. Setting it here affects every
                    // later HTTPS connection in the process, not only this client.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                    // A new client and cookie container are created per device, so cookies set by
                    // one command's response carry over to later commands for the same device
                    // only.
                    RestClient wclient = new RestClient();
                    wclient.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => true;
                    wclient.CookieContainer = new System.Net.CookieContainer();
                    try
                    {
                        int model_id = 0;
                        // A model id that does not parse skips the device without any log entry.
                        if (Int32.TryParse(model_ids[i], out model_id))
                        {
                            // The host must pass checkip with the configured SNMP settings.
                            // getSAParam runs here, so a bad digest or privacy name throws into
                            // the per-device catch.
                            if (!checkip(ip_addresses[i], configuration.port, configuration.snmp_version, getSAParam(configuration), configuration.community_name, configuration.is_printer_oids))
                            {
                                continue;
                            }
                            DeviceCommonData d = getCommonValues(ip_addresses[i], configuration.snmp_version, getSAParam(configuration), configuration.community_name, configuration.port, configuration.timeout, configuration.retry);
                            if (d == null)
                            {
                                continue;
                            }
                            // The stored record is found by the MAC read over SNMP. It is then
                            // used only if its stored IP equals the current address, so a device
                            // whose address changed is logged as not found.
                            DeviceCommonData data = searchDeviceCommonData(d.host_mac);
                            if (data != null)
                            {
                                if (data.host_ip == ip_addresses[i])
                                {
                                    // The command string is a comma-separated list of command ids.
                                    // An empty string splits into one empty item, which parses to
                                    // 0 and runs nothing.
                                    string commands = offline_wrapper.getOfflineCommandWrapper(model_id);
                                    SystemHelper.log("offline_wrappercommandsdeom", ip_addresses[i].ToString() + " " + commands.ToString());
                                    List<string> commandlist = commands.Split(',').ToList<string>();
                                    // A single id takes this path only when it is positive. For
                                    // example, "42" runs command 42 once, while "0" or "abc" do
                                    // nothing.
                                    if (commandlist.Count == 1)
                                    {
                                        int command_id_0 = 0;
                                        Int32.TryParse(commandlist[0], out command_id_0);
                                        if (command_id_0 > 0)
                                        {
                                            PPSReply getCommand = offline_wrapper.getOfflineWrapperCommand(command_id_0);
                                            // fillValues rewrites the parse/values string with
                                            // this device's IP before the request is built.
                                            getCommand.ppPPData_ext2 = offline_wrapper.fillValues(getCommand.ppPPData_ext2, ip_addresses[i]);
                                            string r = wrappWebPage(wclient, getCommand.ppPPData_ext1, getCommand.ppPPData_ext2);
                                            // Only responses shorter than 300 characters are
                                            // echoed to the console. The length is always logged.
                                            if (r.Length < 300)
                                            {
                                                Console.WriteLine(r);
                                            }
                                            SystemHelper.log("offline_wrappercommand result", ip_addresses[i].ToString() + " len" + r.Length.ToString());
                                            // processWrapperData returns the updated record. It is
                                            // stored right away, so each command sees the result
                                            // of the previous one.
                                            data = offline_wrapper.processWrapperData(data, command_id_0, r);
                                            setDeviceCommonData(data);
                                        }
                                    }

                                    string web = "";
                                    string parse = "";
                                    // With several ids, each is looked up on its own. A lookup
                                    // without ppAction "OK" clears web, so that command is skipped
                                    // and the walk goes on.
                                    if (commandlist.Count > 1)
                                    {
                                        for (int j = 0; j < commandlist.Count; j++)
                                        {
                                            int command_id = 0;
                                            int next_command_id = 0;
                                            Int32.TryParse(commandlist[j], out command_id);
                                            if (j < (commandlist.Count - 1))
                                            {
                                                Int32.TryParse(commandlist[j + 1], out next_command_id);
                                            }

                                            // A non-numeric id parses to 0 and is still looked up.
                                            // Its reply decides whether anything runs.
                                            PPSReply getCommand = offline_wrapper.getOfflineWrapperCommand(command_id);
                                            if (getCommand.ppAction == "OK")
                                            {
                                                web = getCommand.ppPPData_ext1;
                                                parse = offline_wrapper.fillValues(getCommand.ppPPData_ext2, ip_addresses[i]);
                                            }
                                            else
                                            {
                                                SystemHelper.log("offline_wrapper3", "ERROR " + ip_addresses[i] + " " + command_id.ToString() + " " + getCommand.ppMessage);
                                                web = "";
                                            }

                                            if (!web.Equals(""))
                                            {
                                                string r = wrappWebPage(wclient, web, parse);
                                                data = offline_wrapper.processWrapperData(data, command_id, r);
                                                setDeviceCommonData(data);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    SystemHelper.log("offline_doWrapperStuff", "DeviceCommonData not found 1 " + d.host_mac + " " + ip_addresses[i]);
                                }
                            }
                            else
                            {
                                SystemHelper.log("offline_doWrapperStuff", "DeviceCommonData not found 2 " + d.host_mac);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        SystemHelper.log("offline_wrapperstuff ERROR " + i.ToString() + " " + ip_addresses[i].ToString(), x.ToString());
                    }
                }
            }
            catch (Exception x)
            {
                SystemHelper.log("offline_wrapperstuff ERROR", x.ToString());
            }
            SystemHelper.log("offline_doWrapperStuff", "end");
        }

        /// <summary>
        /// ids, ip_addresses and model_ids are parallel by index. The loop is bounded by model_ids,
        /// so the other two must be at least as long.
        /// </summary>
        private static void doWrapperStuff(PPSPrinterServerData data, Service2Client stub, int server_id, List<string> ids, List<string> ip_addresses, List<string> model_ids, int tick)
        {
            SystemHelper.log("doWrapperStuff start", ip_addresses.ToString() + " " + model_ids.ToString() + " " + tick.ToString());
            try
            {
                for (int i = 0; i < model_ids.Count; i++)
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                    RestClient wclient = new RestClient();
                    wclient.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => true;
                    wclient.CookieContainer = new System.Net.CookieContainer();
                    try
                    {
                        int model_id = 0;
                        int device_id = 0;
                        // Both the model id and the device id must parse, or the device is skipped
                        // without a log entry.
                        if (Int32.TryParse(model_ids[i], out model_id) && Int32.TryParse(ids[i], out device_id))
                        {
                            // The service returns the command list for this device and model in
                            // ppPPData_ext1 as comma-separated ids. ppArgs "OK" marks success.
                            PPSReply getWrapperModel = stub.getWrapperModel(data, device_id, model_id);
                            SystemHelper.log("wrappercommandsdeomfenvitoserver", ip_addresses[i].ToString() + " " + getWrapperModel.ppArgs.ToString() + " " + getWrapperModel.ppPPData_ext1.ToString());
                            if (getWrapperModel.ppArgs == "OK")
                            {
                                List<string> commandlist = getWrapperModel.ppPPData_ext1.Split(',').ToList<string>();
                                if (commandlist.Count == 1)
                                {
                                    int command_id_0 = 0;
                                    Int32.TryParse(commandlist[0], out command_id_0);
                                    if (command_id_0 > 0)
                                    {
                                        // The single-command path fetches the request description,
                                        // runs it, and sends the page back with 0 as the next
                                        // command id.
                                        PPSReply getCommandResult = stub.getWrapperCommand(data, device_id, command_id_0);
                                        if (getCommandResult.ppArgs == "OK")
                                        {
                                            string r = wrappWebPage(wclient, getCommandResult.ppPPData_ext1, getCommandResult.ppPPData_ext2);
                                            PPSReply sendCommand = stub.sendWrapperData(data, device_id, model_id, command_id_0, 0, r);
                                        }
                                    }
                                }

                                // web and parse carry the request for the current command across
                                // iterations. After the first step, they usually come from the
                                // reply to sendWrapperData rather than from a new lookup.
                                string web = "";
                                string parse = "";
                                if (commandlist.Count > 1)
                                {
                                    for (int j = 0; j < commandlist.Count; j++)
                                    {
                                        int command_id = 0;
                                        int next_command_id = 0;
                                        Int32.TryParse(commandlist[j], out command_id);
                                        if (j < (commandlist.Count - 1))
                                        {
                                            Int32.TryParse(commandlist[j + 1], out next_command_id);
                                        }

                                        // A new lookup happens only when no request is pending: on
                                        // the first command, or after a failed send cleared web.
                                        if (web.Equals(""))
                                        {
                                            // If this lookup fails, web stays empty, so this
                                            // command is skipped and the next iteration tries a
                                            // lookup again.
                                            PPSReply getCommand = stub.getWrapperCommand(data, device_id, command_id);
                                            if (getCommand.ppArgs == "OK")
                                            {
                                                web = getCommand.ppPPData_ext1;
                                                parse = getCommand.ppPPData_ext2;
                                            }
                                            else
                                            {
                                                SystemHelper.log("wrapper3", "ERROR " + ip_addresses[i] + " " + command_id.ToString() + " " + getCommand.ppMessage);
                                            }
                                        }

                                        if (!web.Equals(""))
                                        {
                                            string r = wrappWebPage(wclient, web, parse);
                                            // The page is sent with both the current and the next
                                            // command id. The last command sends 0 as next,
                                            // because next_command_id is only parsed when another
                                            // id follows.
                                            PPSReply sendCommand = stub.sendWrapperData(data, device_id, model_id, command_id, next_command_id, r);
                                            // An "OK" reply supplies the next command's request in
                                            // ppPPData_ext1 and ppPPData_ext2. For a list "3,4",
                                            // command 3 is looked up, its page is sent, and the
                                            // reply describes command 4's request.
                                            if (sendCommand.ppArgs == "OK")
                                            {
                                                web = sendCommand.ppPPData_ext1;
                                                parse = sendCommand.ppPPData_ext2;
                                            }
                                            else
                                            {
                                                // Clearing web and parse forces the next iteration
                                                // to look up its command itself instead of reusing
                                                // this request.
                                                SystemHelper.log("wrapper2", "ERROR " + ip_addresses[i] + " " + next_command_id.ToString() + " " + sendCommand.ppMessage);
                                                web = ""; parse = "";
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                SystemHelper.log("wrapper1", "ERROR " + ip_addresses[i] + " " + getWrapperModel.ppMessage);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        SystemHelper.log("wrapperstuff ERROR " + i.ToString() + " " + ids[i].ToString() + " " + ip_addresses[i].ToString(), x.ToString());
                    }
                }
            }
            catch (Exception x)
            {
                SystemHelper.log("wrapperstuff ERROR", x.ToString());
            }
            SystemHelper.log("doWrapperStuff", "end");
        }

        /// <summary>
        /// Builds and sends one HTTP request from two parallel ";DD;" strings, tags naming the
        /// slots and values holding them. It returns the response body, a fixed message for an
        /// unknown method, or the exception text on failure.
        /// </summary>
        private static string wrappWebPage(RestClient client, string tags, string values)
        {
            string content = "";
            string method = "";
            string url = "";
            string paramters = "";
            string header = "";
            // tags and values must split into lists of matching length. A values string with fewer
            // parts throws here, outside the try, and the exception reaches the caller.
            List<string> tagsList = tags.Split(new[] { ";DD;" }, StringSplitOptions.None).ToList<string>();
            List<string> valList = values.Split(new[] { ";DD;" }, StringSplitOptions.None).ToList<string>();
            // Recognized tags are url, method, parameters (also spelled paramters) and header. A
            // later duplicate tag overwrites an earlier one, and unknown tags are ignored.
            for (int i = 0; i < tagsList.Count; i++)
            {
                if (tagsList[i].ToString().Equals("url"))
                {
                    url = valList[i].ToString();
                    // The literal value "false" in any letter case means "not set" and becomes
                    // empty.
                    if (url.ToLower().Equals("false"))
                        url = "";
                }
                if (tagsList[i].ToString().Equals("method"))
                {
                    method = valList[i].ToString();
                    if (method.ToLower().Equals("false"))
                        method = "";
                }

                if (tagsList[i].ToString().Equals("parameters") || tagsList[i].ToString().Equals("paramters"))
                {
                    paramters = valList[i].ToString();
                    if (paramters.ToLower().Equals("false"))
                        paramters = "";
                }

                if (tagsList[i].ToString().Equals("header"))
                {
                    header = valList[i].ToString();
                    if (header.ToLower().Equals("false")) // nicncs header
                        header = "";
                }
            }

            // An empty or malformed url makes new Uri throw. The catch then returns the exception
            // text instead of page content.
            try {
                SystemHelper.log("start web parsing", url + " " + method);
                // The BaseUrl and Timeout set here stay on the shared client, so later commands
                // for the same device reuse the last values unless they set their own.
                client.BaseUrl = new Uri(url);
                client.Timeout = 60000;

                RestRequest request = new RestRequest();
                // Parameters are always sent as multipart form data, whether the method is GET or
                // POST.
                request.AlwaysMultipartFormData = true;
                if (!paramters.Equals(""))
                {
                    // Parameters are ";PP;"-separated pairs, each split on ";TV;" into name and
                    // value. For example, "a;TV;1;PP;b;TV;2" adds a=1 and b=2. Pieces without
                    // ";TV;" are skipped, and any part after a second ";TV;" is ignored.
                    List<string> parameterslist = paramters.Split(new[] { ";PP;" }, StringSplitOptions.None).ToList<string>();
                    for (int i = 0; i < parameterslist.Count; i++)
                    {
                        List<string> parlist = parameterslist[i].Split(new[] { ";TV;" }, StringSplitOptions.None).ToList<string>();
                        if (parlist.Count > 1)
                        {
                            request.AddParameter(parlist[0], parlist[1]);
                            SystemHelper.log("paramter " + url, "tag:" + parlist[0]);

                        }
                    }
                }

                if (!header.Equals(""))
                {
                    // Headers use the same pair format, separated by ";HH;" between headers and
                    // ";TV;" inside each one.
                    List<string> headerlist = header.Split(new[] { ";HH;" }, StringSplitOptions.None).ToList<string>();
                    for (int i = 0; i < headerlist.Count; i++)
                    {
                        List<string> hedlist = headerlist[i].Split(new[] { ";TV;" }, StringSplitOptions.None).ToList<string>();
                        if (hedlist.Count > 1)
                        {
                            request.AddHeader(hedlist[0], hedlist[1]);
                            SystemHelper.log("header " + url, "tag:" + hedlist[0]);

                        }
                    }
                }

                SystemHelper.log("wrapperwebpage method: url: " + method, url);
                // The method is matched case-insensitively against get and post only.
                if (method.ToLower().Equals("get"))
                {
                    IRestResponse response = client.Get(request);
                    SystemHelper.log(response.ResponseStatus.ToString(), url);
                    content = response.Content;
                }
                else if (method.ToLower().Equals("post"))
                {
                    IRestResponse response = client.Post(request);
                    SystemHelper.log(response.ResponseStatus.ToString(), url);
                    content = response.Content;
                }
                else
                {
                    // Any other method, including an empty one, returns this fixed text without
                    // sending a request. Callers pass it on like a page body.
                    return "no result, no method!";
                }

                // The response body is returned even for an unsuccessful status. The status is
                // only logged.
                return content;
            }
            catch (Exception x)
            {
                // On an exception, the full exception text becomes the result, so callers treat it
                // like a response body.
                content = x.ToString();
                SystemHelper.log("getCommand web request error " + url, x.ToString());
            }



            return content;
        }

        /// <summary>
        /// Maps configuration.security_level to SNMP v3 agent parameters. The exact names
        /// "noAuthNoPriv", "AuthNoPriv" and "AuthPriv" are recognized, and any other level returns
        /// the parameters unconfigured.
        /// </summary>
        private static SecureAgentParameters getSAParam(DCAData configuration)
        {
            SecureAgentParameters saparam = new SecureAgentParameters();
            if (configuration.security_level.Equals("noAuthNoPriv"))
            {
                saparam.noAuthNoPriv(configuration.security_name); //initialize as noAuthNoPriv
            }
            else if (configuration.security_level.Equals("AuthNoPriv"))
            {
                // Enum.Parse is case-sensitive here. An unknown digest name throws
                // ArgumentException to the caller.
                SnmpSharpNet.AuthenticationDigests am = (SnmpSharpNet.AuthenticationDigests)Enum.Parse(typeof(SnmpSharpNet.AuthenticationDigests), configuration.auth_digest);
                saparam.authNoPriv(configuration.security_name, am, configuration.auth_secret);
            }

            // This is a separate if rather than an else-if. It cannot match together with the
            // earlier branches, because the level strings differ.
            if (configuration.security_level.Equals("AuthPriv"))
            {
                SnmpSharpNet.AuthenticationDigests am = (SnmpSharpNet.AuthenticationDigests)Enum.Parse(typeof(SnmpSharpNet.AuthenticationDigests), configuration.auth_digest);
                SnmpSharpNet.PrivacyProtocols pm = (SnmpSharpNet.PrivacyProtocols)Enum.Parse(typeof(SnmpSharpNet.PrivacyProtocols), configuration.privacy_protocol);
                saparam.authPriv(configuration.security_name, am, configuration.auth_secret, pm, configuration.priv_secret);
            }

            // The returned object is new on each call. The offline path builds it again for every
            // device it checks.
            return saparam;
        }
    }
}
