/*
 * Runs dca_console actions for mail, third-party file upload and updates, then checks what reached
 * the outside receivers and what dca.log records. The mail test starts Python's aiosmtpd as a
 * child process and waits for its port to open. The upload and update tests each start a Cloud
 * object on their own port, which serves the configuration and files and records the calls it
 * gets. Each test makes its own folder and writes settings through DeviceWalker before running
 * actions, so the class joins the "static" collection.
 */
using System.Diagnostics;
using dca_lib;
using Xunit;

namespace DCA.Tests;

// mail (aiosmtpd on 127.0.0.1:18250), third-party file upload and update downloads (PAT Cloud stand-in) as dca_console runs them
[Collection("static")]
public class MailUploadUpdateTests
{
    /// <summary>
    /// This is an offline license with a single SNMP target, a 1000 ms timeout and no retries. Both
    /// URLs are set to "skip".
    /// </summary>
    const string Offline = "[PATDCA]\nhttp_url=skip\nhttps_url=skip\nrtc_client_config_disabled=true\n[OfflinePPSConfig]\n"
        + "PPData_tags=range;port;community;snmp_version;timeout;retry\nPPData_values=127.0.0.7;16100;public;2;1000;0\n";

    /// <summary>
    /// This reads the run log, which records failed sends and missing files.
    /// </summary>
    static string Log(string folder) => File.ReadAllText(Path.Combine(folder, "dca.log"));

    [Fact]
    public void Offline_mail_actions_send_the_test_mail_and_the_csv_and_log_a_missing_csv_or_server()
    {
        string folder = Dca.Folder(Offline);
        new DeviceWalker().setMainFolderPath(folder);
        // The SMTP server, port, sender and destination are written as four separate keys.
        foreach (var (key, value) in new[] { ("server", "127.0.0.1"), ("port", "18250"), ("sender", "dca@example.com"), ("destination", "office@example.com") })
            DeviceWalker.writeSMTPSetting(key, value);
        // Only temp1.csv is created. temp2.csv is left missing on purpose, so send_csv2_mail has
        // no file to send.
        File.WriteAllText(Path.Combine(folder, "temp1.csv"), "PPIp;PPName\n127.0.0.1;printer-1\n");
        // The -u flag makes Python write each received message unbuffered. Without it, output
        // still buffered when the process is killed would never reach the stream read below.
        ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:18250") { RedirectStandardOutput = true, UseShellExecute = false };
        string received;
        using (Process smtp = Process.Start(info))
        {
            // This polls up to 100 times, 100 ms apart, until the port accepts a connection. If it
            // never does, the loop simply ends and the mail assertions fail.
            for (int i = 0; i < 100; i++)
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", 18250).Dispose(); break; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(100); }
            }
            Dca.Run(folder, "offline", "send_test_mail", "send_csv_mail", "send_csv2_mail");
            // The server never exits by itself, so it is killed before ReadToEnd; otherwise
            // ReadToEnd would wait forever.
            smtp.Kill();
            received = smtp.StandardOutput.ReadToEnd();
        }

        Assert.Contains("Subject: Test mail from Offline PAT DCA", received);
        Assert.Contains("To: office@example.com", received);
        Assert.Contains("Content-Disposition: attachment; filename=temp1.csv", received);
        Assert.Contains("127.0.0.1;printer-1", received);
        Assert.DoesNotContain("temp2.csv", received);
        // The missing CSV is recorded in dca.log under the full path the run looked for.
        Assert.Contains("send_csv_mail  no file " + folder + "/temp2.csv", Log(folder));

        // The SMTP server is gone for this second run, and the refused connection is recorded in
        // the log.
        Dca.Run(folder, "offline", "send_test_mail");
        Assert.Contains("send mail  System.Net.Sockets.SocketException (111): Connection refused", Log(folder));
    }

    [Fact]
    public void Upload_sends_the_file_from_the_config_or_the_job_accounting_settings_and_logs_a_missing_file()
    {
        // The upload files live in their own temporary folder, and both runs below upload to the
        // same cloud URL.
        string files = Directory.CreateTempSubdirectory("jobs").FullName, server = "http://127.0.0.1:18201/upload";
        using Cloud cloud = new Cloud(18201, "[Config]\nPPData_tags=id;range;port;discovery_tick;cpca_tick;third_party_file_upload;third_party_file_upload_server;third_party_file_upload_delete\n"
            + "PPData_values=1;127.0.0.7;16100;disable;disable;" + files + "/online.csv;" + server + ";true\n");
        File.WriteAllText(files + "/online.csv", "job;pages\nj1;3\n");
        File.WriteAllText(files + "/offline.csv", "job;pages\nj2;4\n");

        // In console mode, the file path, server and delete flag come from the cloud's config.
        // There the delete flag is true, so online.csv is removed after its upload.
        Dca.Run(Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n"), "console", "upload_file");
        string folder = Dca.Folder(Offline);
        new DeviceWalker().setMainFolderPath(folder);
        // The offline run takes the same values from the job accounting settings instead, with
        // delete set to false, so offline.csv stays.
        DeviceWalker.writeJobAccountingSettings(files + "/offline.csv", server, false);
        Dca.Run(folder, "offline", "thirdpartyfile_upload1");

        // The cloud stores each upload under its upload folder by file name.
        Assert.Equal("job;pages\nj1;3\n", File.ReadAllText(cloud.Folder + "/upload/online.csv"));
        Assert.Equal("job;pages\nj2;4\n", File.ReadAllText(cloud.Folder + "/upload/offline.csv"));
        Assert.False(File.Exists(files + "/online.csv"));
        Assert.True(File.Exists(files + "/offline.csv"));

        // With offline.csv gone, the next run logs the missing path. The cloud's upload count
        // stays at 2, so no upload was attempted.
        File.Delete(files + "/offline.csv");
        Dca.Run(folder, "offline", "thirdpartyfile_upload1");
        Assert.Contains("upload_third_party_file  no file " + files + "/offline.csv", Log(folder));
        Assert.Equal(2, cloud.Calls("upload").Count);
    }

    [Fact]
    public void Auto_update_replaces_the_downloads_and_registers_the_updater_and_manual_update_registers_only()
    {
        using Cloud cloud = new Cloud(18202, "[Config]\nPPData_tags=id;range;port;discovery_tick;cpca_tick\nPPData_values=1;127.0.0.7;16100;disable;disable\n");
        // The cloud serves update.exe and update.bat from its update folder. The tests then
        // compare the file contents.
        Directory.CreateDirectory(cloud.Folder + "/update");
        File.WriteAllText(cloud.Folder + "/update/update.exe", "build 2");
        File.WriteAllText(cloud.Folder + "/update/update.bat", "latest.exe /update");
        string folder = Dca.Folder(cloud.License + "rtc_client_config_disabled=true\n"), tasks = Path.Combine(folder, "tasks.txt");
        // TASK_SCHEDULER_FILE points the runs at tasks.txt. The tests read each scheduled task
        // back from it as one line.
        var env = new Dictionary<string, string> { ["TASK_SCHEDULER_FILE"] = tasks };
        string Run(string action) => Dca.Start(Path.Combine(AppContext.BaseDirectory, "dca_console.dll"), new[] { folder, "console", action }, 300, env);
        // The updater task line must end with '|' followed by the folder's update.bat, then '|'
        // followed by the folder itself.
        string updater = "|" + folder + "/update.bat|" + folder + "/";

        // manual_update only registers the task. It does not download update.bat.
        Run("manual_update");
        Assert.EndsWith(updater, Assert.Single(File.ReadAllLines(tasks)));
        Assert.False(File.Exists(folder + "/update.bat"));

        // A first build is put in place so the test can see auto_update overwrite it with the
        // downloaded update.exe content.
        File.WriteAllText(folder + "/latest.exe", "build 1");
        Run("auto_update");
        Assert.Equal("build 2", File.ReadAllText(folder + "/latest.exe"));
        Assert.Equal("latest.exe /update", File.ReadAllText(folder + "/update.bat"));
        // After auto_update, tasks.txt still holds a single line, now starting with
        // PATDCA_Updater.
        Assert.StartsWith("PATDCA_Updater|", Assert.Single(File.ReadAllLines(tasks)));

        // Without the update folder, the download fails with a 404. latest.exe is then gone, and
        // the log names the URL that failed.
        Directory.Delete(cloud.Folder + "/update", true);
        Run("auto_update");
        Assert.False(File.Exists(folder + "/latest.exe"));
        Assert.Contains("/update/update.exe  System.Net.Http.HttpRequestException: Response status code does not indicate success: 404", Log(folder));
    }
}
