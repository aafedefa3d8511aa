/*
 * Reads wrapper command settings from the "Wrapper" section of a license.lic INI file. It merges
 * tags parsed from a wrapper command's output into a device record's ";D;"-joined tag and value
 * strings. The INI file is opened anew on each call, at MAIN_FOLDER_PATH plus its name.
 */
using FenviTo;

namespace dca_lib
{
    public class offline_wrapper
    {
        public offline_wrapper()
        {


        }
 
        /// <summary>
        /// Empty by default and separate from SystemHelper's path, so license.lic resolves against
        /// the working directory until a caller assigns a folder ending in a separator.
        /// </summary>
        public static string MAIN_FOLDER_PATH = "";
        /// <summary>
        /// Reads key "wrapper_" plus the id; an exception is logged and gives "".
        /// </summary>
        public static string getOfflineCommandWrapper(int command_id)
        {
            try
            {
                IniFile licenseFileIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
                return licenseFileIni.Read("wrapper_" + command_id, "Wrapper");
            }
            catch (Exception e2)
            {
                SystemHelper.log("getOfflineCommandWrapper", e2.ToString());
                Console.WriteLine(e2.StackTrace);
            }
            return "";

        }

        /// <summary>
        /// Fills both extra fields from "wrapper_ext1_" and "wrapper_ext2_" keys and marks the
        /// reply "OK", or "ERROR" when reading throws.
        /// </summary>
        public static PPSReply getOfflineWrapperCommand(int command_id)
        {
            PPSReply reply = new PPSReply();
            try
            {
                IniFile licenseFileIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
                reply.ppPPData_ext1 = licenseFileIni.Read("wrapper_ext1_" + command_id, "Wrapper");
                reply.ppPPData_ext2 = licenseFileIni.Read("wrapper_ext2_" + command_id, "Wrapper");
                reply.ppAction = "OK";
            }
            catch (Exception e2)
            {
                reply.ppAction = "ERROR";
                SystemHelper.log("getOfflineWrapperCommand", e2.ToString());
                Console.WriteLine(e2.StackTrace);
            }
            return reply;

        }

        /// <summary>
        /// Mutates and returns the same device. A null parse result or one with no tags leaves it
        /// untouched, including its timestamps.
        /// </summary>
        public static DeviceCommonData processWrapperData(DeviceCommonData device, int command_id, string result)
        {
            Console.WriteLine("host:" + device.host_ip.ToString() + " command:" + command_id.ToString() + " cnt:" + result.Count().ToString());
            var ps = wc_parser.parse_command(command_id, result);
            if (ps == null)
                return device;

            if (ps.newTags.Count == 0)
                return device;

            var pp_tags = device.getPPSList("PPTags");
            var pp_values = device.getPPSList("PPValues");

            // Overwrites the value at every position holding an equal tag and appends tags not yet
            // present. This relies on newValues having an entry for each new tag and the stored
            // lists staying parallel.
            for (int i = 0; i < ps.newTags.Count; i++)
            {
                var found = false;
                for (int j = 0; j < pp_tags.Count; j++)
                {
                    if (ps.newTags[i].Equals(pp_tags[j]))
                    {
                        pp_values[j] = ps.newValues[i];
                        found = true;
                    }
                }
                if (!found)
                {
                    pp_tags.Add(ps.newTags[i]);
                    pp_values.Add(ps.newValues[i]);
                }
            }

            // The two times come from separate DateTime.Now calls, so they can differ slightly.
            device.last_send_counters = DateTime.Now;
            device.last_send_offline = DateTime.Now;
            // Adds the reading-date tag once if missing, then always sets it to the offline time
            // in day-first format.
            if (!pp_tags.Contains("PPOReadingDateOffline"))
            {
                pp_tags.Add("PPOReadingDateOffline");
                pp_values.Add("");
            }
            pp_values[pp_tags.IndexOf("PPOReadingDateOffline")] = device.last_send_offline.ToString("dd/MM/yyyy HH:mm:ss");

            // Re-joins with the same separator that getPPSList and getValue split on.
            device.PpTagList = String.Join(";D;", pp_tags.ToArray());
            device.PpValueList = String.Join(";D;", pp_values.ToArray());

            return device;
        }

        /// <summary>
        /// Substitutes the device address for every "#ip_address#" placeholder.
        /// </summary>
        internal static string fillValues(string ppPPData_ext2, string ip_address)
        {
            return ppPPData_ext2.Replace("#ip_address#", ip_address);
        }

        /// <summary>
        /// null or blank ids return true and non-integer text returns false. Otherwise it returns
        /// true only when "wrapper_" plus the id exists with a non-empty value.
        /// </summary>
        public static bool checkifexist(string wrapper_id)
        {
            if (wrapper_id == null)
                return true;
            if (wrapper_id.Trim().Equals(""))
                return true;
            int i = 0;
            if (!int.TryParse(wrapper_id, out i))
                return false;
            IniFile licenseFileIni = new IniFile(MAIN_FOLDER_PATH + "license.lic");
            if (licenseFileIni.KeyExists("wrapper_" + i, "Wrapper") && !licenseFileIni.Read("wrapper_" + i, "Wrapper").Equals(""))
                return true;

            return false;
        }
    }
}
