/*
 * Adds four things to the device walker: handling of RTC commands, mail over SMTP, the HTTP upload
 * of a third-party file, and the download and scheduling of updates. Settings come from the INI
 * file through getIniFileValue and readJobAccountingSettings, and from the DCAData configuration
 * passed in. command_callback borrows the shared static action_trigger and action_data_scope
 * fields for one run of OnTimedEvent and then restores them. Update support saves files under
 * MAIN_FOLDER_PATH and registers a one-shot scheduled task under a fixed name to run a batch file.
 * deleteUpdater removes both the files and that task.
 */
using System;
using System.IO;
using System.Net.Http;
using FenviTo;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Win32.TaskScheduler;
using MimeKit;
using MimeKit.Text;
using RestSharp;

namespace dca_lib
{
    public partial class DeviceWalker
    {
        /// <summary>
        /// One fixed name ties the task that createUpdaterTask registers to the one deleteUpdater
        /// removes.
        /// </summary>
        static String updater_task_name = "PATDCA_Updater";

        //to run the discovery job to find not mapped devices on server
        private static bool command_part(PPSReply command, DCAData configuration, bool forced_discovery, bool online, bool returned, bool returned_counter, string unique_tick_id)
        {
            // A forced discovery runs printerDiscoveryProcess and reports true; otherwise the
            // caller's returned flag comes back unchanged.
            if (forced_discovery)
            {
                SystemHelper.log("command_part", "discovery " + unique_tick_id);
                printerDiscoveryProcess(configuration, unique_tick_id);
                return true;
            }
            return returned;
        }

        private static bool rtc_client_config_status()
        {
            // Only the value "true", in any letter case, disables it; any other value leaves the
            // RTC client config enabled.
            return !getIniFileValue("rtc_client_config_disabled", "PATDCA").ToLower().Equals("true");
        }

        //RTC command: runs the actions it names as manual ones, then the schedule goes on as before
        private static void command_callback(string command)
        {
            SystemHelper.log("RTC command", command);
            // The scheduled trigger and scope are saved here so they can be put back after the
            // one-off run.
            String trigger = action_trigger;
            String[] data_scope = action_data_scope;
            try
            {
                action_trigger = "manual";
                // A command such as "counters, toner,," gives the scope ["counters", "toner"],
                // because empty pieces are dropped and spaces trimmed.
                action_data_scope = command.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Runs the timed handler at once, with null sender and arguments, while the manual
                // trigger and the command's scope are in place.
                OnTimedEvent(null, null);
            }
            catch (Exception ex)
            {
                SystemHelper.log("RTC command", ex.ToString());
            }
            // Restoring after the try/catch means a failing run still leaves the schedule's
            // trigger and scope as they were.
            action_trigger = trigger;
            action_data_scope = data_scope;
            tick--; //the command's run is not a tick of the schedule
        }

        /// <summary>
        /// Same behaviour as command_callback, under another name.
        /// </summary>
        private static void command_callback2(string command)
        {
            command_callback(command);
        }

        private static void command_callback3(string command)
        {
            command_callback(command);
        }

        private static void command_callback4(string command)
        {
            command_callback(command);
        }

        /// <summary>
        /// All mail settings come from the SMTPServer section of the INI file.
        /// </summary>
        public static string getSmtpServer()
        {
            return getIniFileValue("server", "SMTPServer");
        }

        public static string getMailSender()
        {
            return getIniFileValue("sender", "SMTPServer");
        }

        public static string getDestinationMail()
        {
            return getIniFileValue("destination", "SMTPServer");
        }

        public static void send_mail(string server, string sender, string destination, string subject, string body)
        {
            // Sends a plain-text body; connecting, logging in and error handling are left to
            // send_message.
            send_message(server, sender, destination, subject, new TextPart(TextFormat.Plain) { Text = body });
        }

        public static void send_csv_mail(string server, string sender, string destination, string csv_path)
        {
            // A missing CSV is only logged, and no mail is sent.
            if (!File.Exists(csv_path))
            {
                SystemHelper.log("send_csv_mail", "no file " + csv_path);
                return;
            }
            BodyBuilder builder = new BodyBuilder();
            // The subject and the body text both name the file, e.g. "PAT DCA counters.csv" for
            // /data/counters.csv.
            builder.TextBody = "PAT DCA " + Path.GetFileName(csv_path);
            builder.Attachments.Add(csv_path);
            send_message(server, sender, destination, "PAT DCA " + Path.GetFileName(csv_path), builder.ToMessageBody());
        }

        static void send_message(string server, string sender, string destination, string subject, MimeEntity body)
        {
            try
            {
                MimeMessage message = new MimeMessage();
                // MailboxAddress.Parse throws on a malformed address; the catch below logs it, and
                // no mail goes out.
                message.From.Add(MailboxAddress.Parse(sender));
                message.To.Add(MailboxAddress.Parse(destination));
                message.Subject = subject;
                message.Body = body;
                int port;
                // A missing or unparsable port leaves port at 0, which picks port 25 below.
                int.TryParse(getIniFileValue("port", "SMTPServer"), out port);
                using (SmtpClient client = new SmtpClient())
                {
                    // With SecureSocketOptions.Auto, MailKit uses SSL on port 465 and STARTTLS
                    // where the server offers it.
                    client.Connect(server, port == 0 ? 25 : port, SecureSocketOptions.Auto);
                    string username = getIniFileValue("username", "SMTPServer");
                    // The client logs in only when a username is set; an empty username sends
                    // without logging in.
                    if (username != "")
                    {
                        client.Authenticate(username, getIniFileValue("password", "SMTPServer"));
                    }
                    client.Send(message);
                    client.Disconnect(true);
                }
                SystemHelper.log("send mail", subject + " to " + destination);
            }
            catch (Exception ex)
            {
                // Any failure, from address parsing to sending, is logged and not passed on to the
                // caller.
                SystemHelper.log("send mail", ex.ToString());
            }
        }

        public static void upload_third_party_file(DCAData configuration, string file)
        {
            try
            {
                // The configuration's delete flag holds unless the file name has to come from the
                // job-accounting settings.
                bool delete_after = configuration.third_party_file_upload_delete;
                // The file name is looked for in three places in turn: the argument, the
                // configuration, then the job-accounting upload_statistics_file setting. Only that
                // last source replaces the delete flag with delete_after_update.
                if (String.IsNullOrEmpty(file))
                {
                    file = configuration.third_party_file_upload;
                }
                if (String.IsNullOrEmpty(file))
                {
                    file = readJobAccountingSettings("upload_statistics_file");
                    // This is an exact, case-sensitive match, so only "true" turns deletion on.
                    delete_after = readJobAccountingSettings("delete_after_update").Equals("true");
                }
                string server = configuration.third_party_file_upload_server;
                // The server falls back to the job-accounting setting on its own, whatever the
                // source of the file name.
                if (String.IsNullOrEmpty(server))
                {
                    server = readJobAccountingSettings("upload_statistics_server");
                }
                if (String.IsNullOrEmpty(file) || String.IsNullOrEmpty(server))
                {
                    SystemHelper.log("upload_third_party_file", "no file or server set");
                    return;
                }
                if (!File.Exists(file))
                {
                    SystemHelper.log("upload_third_party_file", "no file " + file);
                    return;
                }
                RestClient client = new RestClient(server);
                // Sends one multipart POST to the server URL itself, with the file in a form field
                // named file.
                RestRequest request = new RestRequest(Method.POST);
                request.AddFile("file", file);
                IRestResponse response = client.Execute(request);
                SystemHelper.log("upload_third_party_file", file + " to " + server + ": " + response.StatusCode + " " + response.Content);
                // The file is deleted only after a successful response and with deletion enabled;
                // a failed upload leaves it in place.
                if (response.IsSuccessful && delete_after)
                {
                    File.Delete(file);
                    SystemHelper.log("upload_third_party_file", "deleted " + file);
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log("upload_third_party_file", ex.ToString());
            }
        }

        //the update files are served beside the PAT Cloud service
        static string getUpdateBaseURL()
        {
            getURL();
            return HTTP_URL.Substring(0, HTTP_URL.LastIndexOf('/') + 1) + "update/";
        }

        public static string getDefaultUpdateExeURL(string name)
        {
            // For example, the name "latest" gives the update base URL followed by latest.exe.
            return getUpdateBaseURL() + name + ".exe";
        }

        public static string getDefaultUpdateBatURL()
        {
            return getUpdateBaseURL() + "update.bat";
        }

        public static bool downloadFile(string url, string filename)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The async calls are waited on synchronously. A network error or a
                    // non-success status throws, is logged, and makes the method return false.
                    HttpResponseMessage response = client.GetAsync(url).Result;
                    response.EnsureSuccessStatusCode();
                    // The file is written under MAIN_FOLDER_PATH as prefixed by
                    // SystemHelper.adddirifnot, and WriteAllBytes overwrites any file of the same
                    // name.
                    File.WriteAllBytes(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + filename, response.Content.ReadAsByteArrayAsync().Result);
                }
                SystemHelper.log("downloadFile", url + " to " + filename);
                return true;
            }
            catch (Exception ex)
            {
                SystemHelper.log("downloadFile " + url, ex.ToString());
                return false;
            }
        }

        public static void deleteUpdater()
        {
            try
            {
                // File.Delete does nothing for a missing file. Any other failure here skips the
                // task removal, because both steps share one try.
                foreach (string filename in new string[] { "latest.exe", "update.bat" })
                {
                    File.Delete(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + filename);
                }
                using (TaskService ts = new TaskService())
                {
                    // Passing false means a task that does not exist is not treated as an error.
                    ts.RootFolder.DeleteTask(updater_task_name, false);
                }
            }
            catch (Exception ex)
            {
                SystemHelper.log("deleteUpdater", ex.ToString());
            }
        }

        public static void createUpdaterTask(string bat)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = "PAT DCA update";
                    // A single time trigger, one minute after registration, makes the task run the
                    // batch file once.
                    td.Triggers.Add(new TimeTrigger(DateTime.Now.AddMinutes(1)));
                    // The batch file runs without arguments, with MAIN_FOLDER_PATH as its working
                    // directory.
                    td.Actions.Add(new ExecAction(SystemHelper.adddirifnot(MAIN_FOLDER_PATH) + bat, null, SystemHelper.adddirifnot(MAIN_FOLDER_PATH)));
                    ts.RootFolder.RegisterTaskDefinition(updater_task_name, td);
                }
                SystemHelper.log("createUpdaterTask", bat);
            }
            catch (Exception ex)
            {
                SystemHelper.log("createUpdaterTask", ex.ToString());
            }
        }
    }
}
