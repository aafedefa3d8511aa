/*
 * Runs one scheduled collection pass per timer event and keeps the shared device cache on disk.
 * OnTimedEvent advances the static tick, takes the thread limit from license.lic and loads the
 * configuration from the server or, offline, locally. It then runs either the actions in
 * action_data_scope (manual trigger) or every job whose tick interval matches the current tick.
 * setDeviceCommonData first loads the static devices array from temp.dat so jobs work on the
 * cached list. If a data job ran, storeDeviceCommonData writes that array back to temp.dat and CSV
 * files; CSV mails and, online, a Tick_Done report follow.
 */
using System;
using System.IO;
using System.Linq;
using System.Timers;
using Microsoft.Win32.TaskScheduler;
using MimeKit;
using MimeKit.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using MailKit.Net.Smtp;
using System.Runtime.Serialization.Formatters.Binary;

using System.Xml.Serialization;


using rtc_client;


namespace dca_lib
{
    public partial class DeviceWalker
    {

        /// <summary>
        /// Timer handler that does all of a tick's work in order. The static tick counter is the
        /// only clock: every interval below is a count of ticks, compared with tick by a modulo
        /// test. Any exception that escapes the inner try blocks lands in the outer catch, which
        /// logs it and sets running to false.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Incremented before anything else, so the first event sees tick 1. The "tick == 1"
            // block below relies on that.
            tick++;

            SystemHelper.log("action trigger", action_trigger);

            // Starts at 0 so that a missing license file, a missing key or an unparsable value all
            // end in the default branch below.
            int max_threads = 0;
            try
            {
                string licencefile = SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic";
                if (File.Exists(licencefile))
                {
                    IniFile licenceini = new IniFile(licencefile);
                    // int.Parse throws on an empty or non-numeric value; the catch turns that into
                    // 0, which then selects the default of 130.
                    max_threads = int.Parse(licenceini.Read("max_threads", "PATDCA"));
                }
            }
            catch (Exception)
            {
                max_threads = 0;
            }

            // Only limits from 1 to 299 are taken from the license. For example, 50 becomes
            // MAX_THREADS, while 0, a negative value or 300 falls back to 130.
            if (max_threads > 0 && max_threads < 300)
            {
                MAX_THREADS = max_threads;
                SystemHelper.log("MAX THREADS", MAX_THREADS.ToString());
            }
            else
            {
                MAX_THREADS = 130;
            }


            Console.WriteLine("tick " + tick.ToString());
            SystemHelper.log("OnTimedEvent", "start " + tick.ToString());

            try
            {

                // Stays null if the loader returns null; that case is checked only after the
                // restart block, whose catch absorbs the NullReferenceException it would raise.
                DCAData configuration = null;
                if (!OFFLINE_MODE)
                {
                    configuration = getConfigurationData();
                }
                else
                {

                    configuration = getConfigurationDataOffline();
                }

                //when restart to run everything
                if (tick == 1)
                {
                    try
                    {
                        SystemHelper.log("OnTimedEvent", "start start " + tick.ToString());
                        // int.Parse throws for "now", "disable", "" or null; the catch only logs
                        // it, so tick stays 1 in those cases.
                        int interval = int.Parse(configuration.discovery_tick);
                        if (interval > 2)
                        {
                            // Moves a fresh start near the end of a discovery period. With
                            // discovery_tick "5", tick becomes 24; discovery's own interval is 5*6
                            // = 30, so it fires on tick 30, six events after the restart, instead
                            // of after a full period. Values of 1 or 2 leave tick at 1. The jumped
                            // tick is also what the periodic jobs below test in this same pass.
                            tick = interval * 6 - 6;
                        }
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("tick==1", ex.ToString());
                    }
                }

                if (configuration == null)
                {
                    SystemHelper.log("getConfiguration", "null");
                    Console.WriteLine("ERROR Configuration is null!");
                    return;
                }

                bool rtc_trigger = false;
                // The client is started only when its configuration is enabled, the process is
                // online, not started as a console, and the client is not already running.
                // Starting on a later tick instead of the first lets a client that stopped be
                // restarted.
                if (rtc_client_config_status())
                {
                    if ((!rtc_client.client.started && !OFFLINE_MODE && !started_as_console) | rtc_trigger)
                    {
                        SystemHelper.log("RTC", "Starting...");
                        rtc_client.client.MAIN_FOLDER_PATH = SystemHelper.adddirifnot(MAIN_FOLDER_PATH);
                        rtc_client.client.log_name = SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + SystemHelper.getRTCLogFileName();
                        rtc_client.client.patlog = SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + SystemHelper.getLogFileName();
                        rtc_client.client.start(configuration.rtc_server_url, configuration.rtc_server_port, configuration.dca_data.ppSerial_number);
                        // Handlers are attached only on the start path, so a running client does
                        // not get them added again on each tick.
                        rtc_client.client.command_event += new Notify(command_callback);
                        rtc_client.client.command_event2 += new Notify(command_callback2);
                        rtc_client.client.command_event3 += new Notify(command_callback3);
                        rtc_client.client.command_event4 += new Notify(command_callback4);
                    }
                }
                else
                {
                    SystemHelper.log("RTC", "rtc_client_config_disabled true");
                }

                Console.WriteLine("Server ID: " + configuration.dca_data.Id);
                Random random = new Random();
                // Builds a per-pass identifier: tick, an underscore, the server Id, an underscore,
                // six random characters drawn from A–Z and 0–9, then the local time as
                // yyMMddHHmmss. For tick 7 and Id "42" it starts with "7_42_". The same value is
                // handed to every job in this pass.
                string server_id_with_time = tick.ToString() + "_" + configuration.dca_data.Id + "_"
                    + new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 6).Select(s => s[random.Next(s.Length)]).ToArray())
                    + DateTime.Now.ToString("yyMMddHHmmss");
                // Set to true whenever a data-producing job runs; at the end it decides whether
                // the device list is saved. command_part receives it and returns the value that
                // replaces it.
                bool returned = false;
                bool returned_counter = false;
                // Reloads the static devices array from temp.dat so every job in this pass starts
                // from the saved list.
                setDeviceCommonData();
                bool forced_discovery = false;

                try
                {
                    /* when will use Data here but after updated data then can run Discovery if it has to be run*/
                    if (configuration.discovery_tick != null)
                    {
                        if (configuration.discovery_tick == "now")
                        {
                            forced_discovery = true;
                        }
                        else if (configuration.discovery_tick != "disable" && configuration.discovery_tick != "")
                        {
                            // Unlike the other tick settings, a leading '0' gets no special
                            // handling here: "05" parses as 5 and gives an interval of 30.
                            double interval = int.Parse(configuration.discovery_tick);
                            interval = interval * 6;
                            // The tick >= interval test keeps discovery from firing at tick 0.
                            // With "5", discovery runs on ticks 30, 60 and 90.
                            if (tick % interval == 0 && tick >= interval)
                            {
                                forced_discovery = true;
                            }
                        }
                    }

                    if (!OFFLINE_MODE)
                    {
                        //to run teh discovery job to find not mapped devices on server and need to be mapped by sending in response to server ID to DCA
                        returned = command_part(null, configuration, forced_discovery, true, returned, returned_counter, server_id_with_time);
                    }
                }
                catch (Exception ex)
                {
                    SystemHelper.log("OnTimedEvent command_part", ex.Message);
                }


                /* Offline Mode and Job Types Manual*/
                if (action_trigger.Equals("manual"))
                {
                    // A null scope is replaced by an empty array so the Length checks below cannot
                    // throw.
                    if (action_data_scope == null)
                    {
                        action_data_scope = new string[0];
                    }
                    //new config file overrides
                    if (configuration.manual_action_data_scope.Count > 0)
                    {
                        // param chose one of action so not to all
                        if (action_data_scope.Length >= 1)
                        {
                            // If the caller already chose actions, the configuration replaces them
                            // only when its first entry is "override". That "override" entry is
                            // copied as well, but it matches no action in the loop, so it does
                            // nothing.
                            if (configuration.manual_action_data_scope[0].Equals("override"))
                            {
                                action_data_scope = new string[configuration.manual_action_data_scope.Count];
                                for (int i = 0; i < configuration.manual_action_data_scope.Count; i++)
                                {
                                    action_data_scope[i] = configuration.manual_action_data_scope[i];
                                }
                                SystemHelper.log("manual datascope 02", action_data_scope.ToString());
                            }
                            else
                            {
                                SystemHelper.log("manual datascope 01", action_data_scope.ToString());
                            }
                        }
                        else
                        {
                            // With no actions chosen by the caller, the configured list is used as
                            // it is.
                            action_data_scope = new string[configuration.manual_action_data_scope.Count];
                            for (int i = 0; i < configuration.manual_action_data_scope.Count; i++)
                            {
                                action_data_scope[i] = configuration.manual_action_data_scope[i];
                            }
                            SystemHelper.log("manual datascope 12", action_data_scope.ToString());
                        }

                    }
                    else if (action_data_scope.Length == 0)
                    {
                        // Default when neither the caller nor the configuration names an action: a
                        // full walk followed by discovery.
                        action_data_scope = new string[2] { "all2", "discovery" };
                        SystemHelper.log("manual datascope 21", action_data_scope.ToString());
                    }
                    else
                    {
                        SystemHelper.log("manual datascope 22", action_data_scope.ToString());
                    }

                    Console.WriteLine("Actions: " + String.Join(",", action_data_scope));
                    SystemHelper.log("Actions", String.Join(",", action_data_scope));

                    // Actions run one by one in list order. Names are compared in lower case, so
                    // "Counters" and "counters" match alike.
                    foreach (string one_action in action_data_scope)
                    {
                        Console.WriteLine("Action start " + one_action);
                        SystemHelper.log("Action start", one_action);

                        // create_registry is skipped completely in this loop.
                        if(!one_action.ToLower().Equals("create_registry"))
                        {
                            if (one_action.ToLower().Equals("auto_update"))
                            {
                                // Removes the old updater, downloads the new executable and batch
                                // file, then schedules the batch as a task; the downloads must
                                // finish before the task is created.
                                deleteUpdater();
                                downloadFile(getDefaultUpdateExeURL("update"), "latest.exe");
                                downloadFile(getDefaultUpdateBatURL(), "update.bat");
                                createUpdaterTask("update.bat");
                            }
                            else if (one_action.ToLower().Equals("manual_update"))
                            {
                                createUpdaterTask("update.bat");
                            }
                            else if (!OFFLINE_MODE) /* only in other mode but not Offline*/
                            {
                                // all, all1, all3 and all4 are aliases and all run the same "all4"
                                // data job.
                                if (one_action.ToLower().Equals("all") || one_action.ToLower().Equals("all1") || one_action.ToLower().Equals("all3") || one_action.ToLower().Equals("all4"))
                                {
                                    dataProcess(configuration, "all4", tick, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("all2"))
                                {
                                    printerFullWallkProcess(configuration, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("counters") || one_action.ToLower().Equals("counter")
                                    || one_action.ToLower().Equals("meter") || one_action.ToLower().Equals("meters")
                                    || one_action.ToLower().Equals("reading"))
                                {
                                    dataProcess(configuration, "counters", tick, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("toner") || one_action.ToLower().Equals("toners"))
                                {
                                    dataProcess(configuration, "toner", tick, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("error") || one_action.ToLower().Equals("errors")
                                    || one_action.ToLower().Equals("alert") || one_action.ToLower().Equals("alerts")
                                    || one_action.ToLower().Equals("jam") || one_action.ToLower().Equals("jams"))
                                {
                                    dataProcess(configuration, "error", tick, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("other") || one_action.ToLower().Equals("general")
                                    || one_action.ToLower().Equals("device"))
                                {
                                    dataProcess(configuration, "other", tick, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("web1"))
                                {
                                    // The web1, cpca and upload actions do not set returned, so on
                                    // their own they do not cause the device list to be saved.
                                    doWrapperStuff(configuration.dca_data, configuration.stub, configuration.server_id, configuration.dca_device_ids, configuration.ip_addresses, configuration.wrapper_model_ids, tick);
                                }
                                else if (one_action.ToLower().Equals("discovery") || one_action.ToLower().Equals("search"))
                                {
                                    printerDiscoveryProcess(configuration, server_id_with_time);
                                    returned = true;
                                }
                                else if (one_action.ToLower().Equals("cpca") || one_action.ToLower().Equals("cpca1")
                                    || one_action.ToLower().Equals("cpca_counters"))
                                {
                                    doCPCAStuff(configuration.dca_data, configuration.stub, configuration.server_id, configuration.cpca_support, configuration.ip_addresses, configuration.ip_addresses_mac, configuration.ip_addresses_dt_id, configuration.dca_device_ids, tick);
                                }
                                else if (one_action.ToLower().Equals("upload_third_party_file")
                                    || one_action.ToLower().Equals("utpf") || one_action.ToLower().Equals("upload_file"))
                                {
                                    upload_third_party_file(configuration, "");

                                }
                            }
                            else
                            {

                                // Offline names are tested with separate ifs rather than else-if,
                                // so each action is checked against every group. Only the last two
                                // names form an else-if pair.
                                if (one_action.ToLower().Equals("canon_info"))
                                {
                                    dataProcessOffline(configuration, "canon_info", tick, server_id_with_time);
                                    returned = true;
                                }
                                if (one_action.ToLower().Equals("counters1") || one_action.ToLower().Equals("all_meters"))
                                {
                                    dataProcessOffline(configuration, one_action.ToLower(), tick, server_id_with_time);
                                    returned = true;
                                }


                                if (one_action.ToLower().Equals("wrapper1") || one_action.ToLower().Equals("wrapper"))
                                {
                                    offline_doWrapperStuff(configuration, tick);
                                    returned = true;
                                }


                                if (one_action.ToLower().Equals("thirdpartyfile_upload1"))
                                {
                                    upload_third_party_file(configuration, "");
                                }
                                else if (one_action.ToLower().Equals("discovery"))
                                {
                                    // When offline discovery reports true, the configuration is
                                    // read again. The later actions in this loop and the final
                                    // save then use the reloaded configuration.
                                    if (printerDiscoveryProcessOffline(configuration, configuration.discovery_ip_addresses, configuration.range) && OFFLINE_MODE)
                                    {
                                        SystemHelper.log("config changed in offline mode after discovery", "Read new configuration");
                                        configuration = getConfigurationDataOffline();
                                    }
                                    returned = true;
                                }

                            }


                        }

                    }
                }
                else
                {


                    // Automatic mode: each job is gated by its own tick setting and wrapped in its
                    // own try, so a bad setting only skips and logs that one job.
                    try
                    {
                        if (configuration.fullwalk_tick != null)
                        {
                            if (configuration.fullwalk_tick == "now")
                            {
                                dataProcess(configuration, "all4", tick, server_id_with_time);
                                returned = true;
                            }
                            else if (configuration.fullwalk_tick != "disable" && configuration.fullwalk_tick != "" && configuration.fullwalk_tick.Length >= 1)
                            {
                                double interval = int.Parse(configuration.fullwalk_tick);
                                // A leading '0' makes the value tenths of a tick instead of sixths
                                // of an interval. "05" gives 0.5, and every whole tick % 0.5 is 0,
                                // so the job runs on every tick. "010" gives 1, also every tick.
                                // "4" gives 24, so ticks 24, 48 and 72.
                                if (configuration.fullwalk_tick[0] == '0')
                                {
                                    interval = interval / 10;
                                }
                                else
                                {
                                    interval = interval * 6;
                                }
                                if (tick % interval == 0 && tick > 0)
                                {
                                    dataProcess(configuration, "all4", tick, server_id_with_time);
                                    returned = true;
                                }

                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent fullwalk", ex.Message);
                    }

                    

                    try
                    {
                        // A null counters_tick throws here and is caught, which disables the job.
                        // An empty string fails in int.Parse with the same result.
                        if(configuration.counters_tick.Length >= 1)
                        {
                            double interval = int.Parse(configuration.counters_tick);
                            if (configuration.counters_tick[0] == '0')
                            {
                                interval = interval / 10;
                            }
                            else
                            {
                                interval = interval * 6;
                            }
                            // Offset by 2 so counters do not run on the same ticks as jobs that
                            // fire at multiples of the interval. With "2" the interval is 12 and
                            // counters run on ticks 2, 14 and 26. With "05", 2 % 0.5 is 0, so they
                            // run every tick.
                            if (tick % interval == 2 % interval && tick > 0)
                            {
                                dataProcess(configuration, "counters", tick, server_id_with_time);
                                returned = true;
                            }

                        }                        
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent counters", ex.Message);
                    }


                    try
                    {
                        if (configuration.toner_tick.Length >= 1)
                        {
                            double interval = int.Parse(configuration.toner_tick);
                            if (configuration.toner_tick[0] == '0')
                            {
                                interval = interval / 10;
                            }
                            else
                            {
                                interval = interval * 6;
                            }
                            // Offset by 4 for the same staggering. With "2", toner runs on ticks
                            // 4, 16 and 28.
                            if (tick % interval == 4 % interval && tick > 0)
                            {
                                dataProcess(configuration, "toner", tick, server_id_with_time);
                                returned = true;
                            }

                        }                        
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent toner", ex.Message);
                    }

                    try
                    {
                        // No leading-'0' form and no length check here. Null, empty or "disable"
                        // throw and are logged, so the job is skipped. With "3", it runs on ticks
                        // 18 and 36.
                        double interval = int.Parse(configuration.other_tick);
                        interval = interval * 6;
                        if (tick % interval == 0 && tick >= interval)
                        {
                            dataProcess(configuration, "other", tick, server_id_with_time);
                            returned = true;
                        }

                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent other", ex.Message);
                    }

   
                    try
                    {
                        if (configuration.error_tick.Length >= 1)
                        {
                            double interval = int.Parse(configuration.error_tick);
                            if (configuration.error_tick[0] == '0')
                            {
                                interval = interval / 10;
                            }
                            else
                            {
                                interval = interval * 6;
                            }
                            if (tick % interval == 0 && tick > 0)
                            {
                                dataProcess(configuration, "error", tick, server_id_with_time);
                                returned = true;
                            }
                        }                        
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent error", ex.Message);
                    }

                    /* For these two will integrate active regims now and not wait for next tick*/


                    try
                    {
                        if (configuration.cpca_tick != null)
                        {
                            if (configuration.cpca_tick == "now")
                            {
                                // "now" runs the job on every tick while the setting stays "now",
                                // as fullwalk does with "now".
                                doCPCAStuff(configuration.dca_data, configuration.stub, configuration.server_id, configuration.cpca_support, configuration.ip_addresses, configuration.ip_addresses_mac, configuration.ip_addresses_dt_id, configuration.dca_device_ids, tick);
                            }
                            else if (configuration.cpca_tick != "disable" && configuration.cpca_tick != "" && configuration.cpca_tick.Length >= 1)
                            {
                                double interval = int.Parse(configuration.cpca_tick);
                                if (configuration.cpca_tick[0] == '0')
                                {
                                    interval = interval / 10;
                                }
                                else
                                {
                                    interval = interval * 6;
                                }
                                if (tick % interval == 0 && tick > 0)
                                {
                                    doCPCAStuff(configuration.dca_data, configuration.stub, configuration.server_id, configuration.cpca_support, configuration.ip_addresses, configuration.ip_addresses_mac, configuration.ip_addresses_dt_id, configuration.dca_device_ids, tick);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent cpca", ex.Message);
                    }

                    

                    try
                    {
                        if (configuration.wrapper_tick.Length >= 1)
                        {
                            double interval = int.Parse(configuration.wrapper_tick);
                            if (configuration.wrapper_tick[0] == '0')
                            {
                                interval = interval / 10;
                            }
                            else
                            {
                                interval = interval * 6;
                            }
                            if (tick % interval == 0 && tick > 0)
                            {
                                doWrapperStuff(configuration.dca_data, configuration.stub, configuration.server_id, configuration.dca_device_ids, configuration.ip_addresses, configuration.wrapper_model_ids, tick);
                            }

                        }                        
                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent wrapper", ex.Message);
                    }

                    try
                    {
                        // The interval is fixed at 24 ticks, with offset 4: uploads run on ticks
                        // 4, 28 and 52 whatever the configuration says.
                        double interval = 4;
                        interval = interval * 6;
                        if (tick % interval == 4 && tick > 0)
                        {
                            upload_third_party_file(configuration, "");
                        }

                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("OnTimedEvent upload_third_party_file", ex.Message);
                    }

                }



                // The save happens only when a data job ran, so a pass that only did CPCA, wrapper
                // or upload work leaves temp.dat and the CSV files as they were.
                if (returned)
                {
                    //try stores devices only on dca_device_ids and mac     
                    storeDeviceCommonData(configuration, devices);
                    if(OFFLINE_MODE)
                    {
                        try
                        {
                            // Kept in its own try so that a failure here is logged without
                            // skipping the mail and Tick_Done steps that follow.
                            updateOfflineIPAddresses();
                        }
                        catch (Exception ex)
                        {
                            SystemHelper.log("devices_update OFFLINE_MODE updateOfflineIPAddresses", ex.ToString());
                        }

                    }
                }

                try
                {
                    // Mail actions match case-sensitively, unlike the action loop. They run after
                    // the save above, so when returned is true the mailed temp1/2/3.csv files hold
                    // this pass's data.
                    for (int i = 0; i < action_data_scope.Length; i++)
                    {
                        if (action_data_scope[i].Equals("send_csv_mail"))
                        {
                            send_csv_mail(getSmtpServer(), getMailSender(), getDestinationMail(), SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp1.csv");
                        }
                        if (action_data_scope[i].Equals("send_csv2_mail"))
                        {
                            send_csv_mail(getSmtpServer(), getMailSender(), getDestinationMail(), SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp2.csv");
                        }
                        if (action_data_scope[i].Equals("send_csv3_mail"))
                        {
                            send_csv_mail(getSmtpServer(), getMailSender(), getDestinationMail(), SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp3.csv");
                        }
                        if (action_data_scope[i].Equals("send_test_mail") || action_data_scope[i].Equals("test_mail"))
                        {
                            sendTestMail();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SystemHelper.log("OFFLINE_MODE send mail", ex.ToString());
                }


                if (!OFFLINE_MODE)
                {
                    try
                    {

                        // Tick_Done tells the server the pass finished. It carries the server_id
                        // as its argument, and the cached devices' MACs, IPs, ids and states, each
                        // gathered by getDeviceIds, in the four data fields.
                        FenviTo.PPSMultiData ppsMultiData = new FenviTo.PPSMultiData();
                        FenviTo.PPSAdditional ppsAdditional = new FenviTo.PPSAdditional();

                        ppsMultiData.Id = "";
                        ppsMultiData.ppSerial_number = configuration.dca_data.ppSerial_number;
                        ppsMultiData.ppDevice_ID = configuration.dca_data.ppDevice_ID;
                        ppsMultiData.ppAction = "Tick_Done";
                        ppsMultiData.ppArgs = configuration.server_id.ToString();
                        ppsMultiData.ppData_tag = getDeviceIds(devices, "mac");
                        ppsMultiData.ppData_value = getDeviceIds(devices, "ip");
                        ppsMultiData.ppData_ext1 = getDeviceIds(devices, "id");
                        ppsMultiData.ppData_ext2 = getDeviceIds(devices, "state");

                        // Send failures are only logged; they do not change running.
                        configuration.stub.Send_data(configuration.dca_data, ppsMultiData, ppsAdditional, "", null, getUUID(configuration.dca_data.Id));

                    }
                    catch (Exception ex)
                    {
                        SystemHelper.log("Tick_Done", ex.ToString());
                    }


                }

            }
            catch (Exception ex)
            {
                SystemHelper.log("OnTimedEvent", ex.ToString());
                // Clearing running is the only effect of an unexpected failure besides the log
                // line. The end line is still logged after it.
                running = false;
            }
            SystemHelper.log("OnTimedEvent", "end " + tick.ToString());

        }

        public static void sendTestMail()
        {
            // Uses the same SMTP server, sender and recipient getters as the CSV mails, so it can
            // check those settings without sending data.
            send_mail(getSmtpServer(), getMailSender(), getDestinationMail(), "Test mail from Offline PAT DCA", "This is test mail");
        }



        public static string getResellerID()
        {
            // Reads the "key" value from the PATDCA section of the same license.lic that supplies
            // max_threads.
            IniFile licenceini = new IniFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "license.lic");
            return licenceini.Read("key", "PATDCA");
        }

        //this is used to hold data of multiple ip address ranges dcas in temp.dat and then other code use filter to chose the right dca data
        //is mixes data of multiple dcas in tem.dat
        public static void setDeviceCommonData()
        {
            // Empty before the read, so a failed read or a null result still leaves devices as an
            // empty, non-null array. Later loops over devices depend on that.
            devices = new DeviceCommonData[0];
            try
            {
                // temp.dat can hold devices found for several address ranges, so it is read whole
                // and later code filters what it needs.
                devices = ReadFromBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp.dat");
                if(devices == null)
                {
                    devices = new DeviceCommonData[0];
                }
            }
            catch (Exception)
            {
                SystemHelper.log("DeviceCommonData", "new temp.dat file");
                devices = new DeviceCommonData[0];
            }
        }

        /*when new ip adress range for this server is in config file new discovery is being made and this adds more device to temp.dat*/
        /* uses unknown to to sequentialy discover devices using them so can be mute in multiple dca OFFLINE MODE*/
        public static void addDeviceCommonData(DCAData dca_configuration, DeviceCommonData[] new_discovery_devices)
        {
            // Reloads from disk first, so the new devices are merged into the saved list and not
            // into whatever this pass holds in memory.
            setDeviceCommonData();
            for (int i = 0; i < new_discovery_devices.Length; i++)
            {                
                // Null entries are skipped. Each other device goes to the single-device overload
                // of setDeviceCommonData.
                if (new_discovery_devices[i] != null)
                {
                    setDeviceCommonData(new_discovery_devices[i]);
                }
            }
            // Writes the merged list out at once. With an empty input this still rewrites temp.dat
            // and the CSVs from the reloaded list.
            storeDeviceCommonData(dca_configuration, devices);
        }


        /// <summary>
        /// The devices parameter hides the static field of the same name, which is why the catch
        /// qualifies DeviceWalker.devices. OnTimedEvent passes the static field itself.
        /// </summary>
        private static void storeDeviceCommonData(DCAData dca_configuration, DeviceCommonData[] devices)
        {
            try
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    // dca_device_ids and ip_addresses_mac are read as parallel lists with the same
                    // index: the device whose host_mac equals entry j gets id j. The loop is
                    // bounded by dca_device_ids.Count, so the MAC list must be at least that long.
                    // Only the first matching MAC is used.
                    for (int j = 0; j < dca_configuration.dca_device_ids.Count; j++)
                    {
                        if (devices[i].host_mac.Equals(dca_configuration.ip_addresses_mac[j]))
                        {
                            // Devices whose MAC appears nowhere in the list keep whatever id they
                            // already had.
                            devices[i].setFenviToID(convert2int(dca_configuration.dca_device_ids[j]), dca_configuration.server_id);
                            break;
                        }
                    }
                }
                //To Save data of device in File in dca_console program folder is the file name temp.dat
                SystemHelper.log("save temp.dat", "");
                // temp.dat is written before the CSVs. If a later write throws, the files written
                // before it stay on disk, yet the static array is still emptied in the catch.
                WriteToBinaryFile(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp.dat", devices, false);
                // The first argument chooses the CSV layout; these three files are the ones the
                // send_csv_mail actions attach.
                writeToCsvFile(1, SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp1.csv", devices);
                writeToCsvFile(2, SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp2.csv", devices);
                writeToCsvFile(3, SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "temp3.csv", devices);
                if(OFFLINE_MODE)
                {
                    string folderpath = SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + "daily";
                    if (!Directory.Exists(folderpath))
                    {
                        Directory.CreateDirectory(folderpath);
                    }
                    // Offline runs also keep a per-day copy in layout 2, named by the local date
                    // as yyyy-MM-dd.csv inside the daily folder.
                    writeToCsvFile(2, folderpath + "/" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv", devices);
                }
            }
            catch (Exception e)
            {
                // On failure the in-memory cache is cleared. The Tick_Done report that follows in
                // the same pass then reads the emptied array.
                DeviceWalker.devices = new DeviceCommonData[0];
                SystemHelper.log("devices_update WriteToBinaryFile", e.ToString());
            }


        }


    }
}
