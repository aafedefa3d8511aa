/*
 * Holds one monitored device's identity, status, toner, counter and custom tag data, plus a
 * last-sent time for each data category. Compare_t decides per category whether a second record
 * still matches this one: same id, same category fields, and send times not too far apart. update
 * and update2 copy this record's timestamps into another record for every category except the
 * named one, and update2 copies that data too, so only the named category keeps the target's own
 * values. clone makes a copy with its own alert list. getPPSList and getValue read the
 * ";D;"-joined tag and value strings, and getJson serializes the whole record.
 */
using System.Text.Json;

namespace dca_lib
{

    [Serializable()]
    public class DeviceCommonData
    {
        /// <summary>
        /// Leaves every field at its initializer; clone starts from this and then copies each value
        /// in.
        /// </summary>
        public DeviceCommonData()
        {
        }

        /// <summary>
        /// Parsed from text by the constructors and left at 0 when the text is not an integer;
        /// Compare_t checks it for equality under "counters".
        /// </summary>
        public int host_total = 0;

        public int walk_lines;

        /// <summary>
        /// The constructors strip control characters from these; Compare_t checks host_location and
        /// host_hostname under "other".
        /// </summary>
        public string host_hostname = "", host_mac = "", host_description = "", host_ip = "", host_location = "";
        /// <summary>
        /// Compared for equality by Compare_t under "error" and "error2", together with
        /// general_alerts.
        /// </summary>
        public string host_state = "", host_error_state = "";
        /// <summary>
        /// Compared one by one under "toner"; update2 carries them over for any category except
        /// "toner".
        /// </summary>
        public string host_toner1 = "", host_toner2 = "", host_toner3 = "", host_toner4 = "";
        /// <summary>
        /// Compared by Compare_t as a multiset, so order does not matter but repeated entries must
        /// match in number.
        /// </summary>
        public List<string> general_alerts = new List<string> { };

        /// <summary>
        /// Per-category send times. Compare_t measures the gap in hours between two records'
        /// values, and update and update2 carry them from one record to another.
        /// </summary>
        public DateTime last_send_toner;
        public DateTime last_send_counters;
        public DateTime last_send_other;
        public DateTime last_send_error;
        public DateTime last_send_discovery;

        /// <summary>
        /// PpTagList and PpValueList are parallel lists joined with ";D;", where the n-th tag names
        /// the n-th value. In this class the other fields are copied by clone, and fields 1 to 3
        /// also by update2.
        /// </summary>
        public string ExtraField1 = "", ExtraField2 = "", ExtraField3 = "", PpTagList = "", PpValueList = "", ExtraField6 = "", ExtraField7 = "", ExtraField8 = "", ExtraField9 = "", ExtraField10 = "", ExtraField11 = "";
        /// <summary>
        /// update and update2 leave these on the target record for "all", "counters1" and
        /// "all_meters" and overwrite them for every other category.
        /// </summary>
        public DateTime last_send_all;
        public DateTime last_send_offline;

        /// <summary>
        /// Compare_t treats records with different ids as changed; setFenviToID sets this together
        /// with server_id.
        /// </summary>
        public int id;
        public int server_id;

        public string device_name = "";

        /// <summary>
        /// Drops every character for which char.IsControl is true, such as tab, CR, LF and NUL, and
        /// keeps all the others in order; input must be non-null.
        /// </summary>
        private static string RemoveUnwantedCharacters(string input)
        {
            return new string(input.Where(c => !char.IsControl(c)).ToArray());
        }

        /// <summary>
        /// Builds a record from discovery text. Each identity string is cleaned, host_total1 is
        /// parsed, and every send time stays at DateTime.MinValue.
        /// </summary>
        public DeviceCommonData(string host_mac1, string host_ip1, string host_description1, string host_hostname1, string host_location1, string host_total1, int walk_lines_1)
        {


            host_mac = RemoveUnwantedCharacters(host_mac1);
            host_ip = RemoveUnwantedCharacters(host_ip1);
            host_description = RemoveUnwantedCharacters(host_description1);
            host_hostname = RemoveUnwantedCharacters(host_hostname1);
            host_location = RemoveUnwantedCharacters(host_location1);
            // TryParse writes 0 on failure, so text such as "12a" or "" leaves host_total at 0
            // instead of throwing.
            int.TryParse(host_total1, out host_total);
            this.walk_lines = walk_lines_1;
        }

        /// <summary>
        /// Same as the other constructor, but also stamps last_send_discovery with the given time.
        /// </summary>
        public DeviceCommonData(string host_mac1, string host_ip1, string host_description1, string host_hostname1, string host_location1, string host_total1, DateTime discovery_datetime, int walk_lines_1)
        {


            host_mac = RemoveUnwantedCharacters(host_mac1);
            host_ip = RemoveUnwantedCharacters(host_ip1);
            host_description = RemoveUnwantedCharacters(host_description1);
            host_hostname = RemoveUnwantedCharacters(host_hostname1);
            host_location = RemoveUnwantedCharacters(host_location1);
            last_send_discovery = discovery_datetime;
            int.TryParse(host_total1, out host_total);
            this.walk_lines = walk_lines_1;
        }

        public void setFenviToID(int id, int server_id)
        {
            this.id = id;
            this.server_id = server_id;
        }


        /// <summary>
        /// Delegates unchanged to Compare_t.
        /// </summary>
        public Boolean Compare(string data, DeviceCommonData device_data, int time_tick)
        {
            return Compare_t(data, device_data, time_tick);
        }

        /// <summary>
        /// Returns false when device_data is null, has another id, differs in the fields of
        /// category data, has a send time too far from this one, or makes a check throw. A category
        /// name not tested below falls through to true once the ids match.
        /// </summary>
        public Boolean Compare_t(string data, DeviceCommonData device_data, int time_tick)
        {
            // Every category except "error", including "error2", works with a sixth of time_tick;
            // the division is integer, so 143 becomes 23.
            if (data != "error") time_tick = time_tick / 6;

            if (device_data == null)
                return false;

            if (device_data.id != this.id)
                return false;

            // "all4" always counts as changed.
            if (data == "all4")
            {
                return false;
            }

            if (data == "toner")//1day
            {
                try
                {
                    if (this.host_toner1 != device_data.host_toner1)
                        return false;
                    if (this.host_toner2 != device_data.host_toner2)
                        return false;
                    if (this.host_toner3 != device_data.host_toner3)
                        return false;
                    if (this.host_toner4 != device_data.host_toner4)
                        return false;

                    // The gap is this record's time minus the other's, so a negative gap never
                    // fails. It fails only above both time_tick and 24. Example: time_tick 60
                    // becomes 10; a gap of 30 h fails and a gap of 20 h passes.
                    var hoursDifference = (this.last_send_toner - device_data.last_send_toner).TotalHours;
                    if (hoursDifference > time_tick && hoursDifference > 24)
                        return false;
                }
                catch (Exception e1)
                {
                    return false;
                }
            }
            else if (data == "counters")//1day
            {
                try
                {
                    if (this.host_total != device_data.host_total)
                        return false;
                    var hoursDifference = (this.last_send_counters - device_data.last_send_counters).TotalHours;
                    if (hoursDifference > time_tick && hoursDifference > 24)
                        return false;
                }
                catch (Exception e1)
                {
                    return false;
                }
            }
            else if (data == "error2" || data == "error")//1day
            {

                try
                {
                    if (this.host_error_state != device_data.host_error_state)
                        return false;
                    if (this.host_state != device_data.host_state)
                        return false;


                    // A null list on either side throws here, and the catch turns that into false.
                    if (this.general_alerts.Count != device_data.general_alerts.Count)
                        return false;

                    // Works on copies so that removing matched pairs leaves both records' lists
                    // untouched.
                    var arr1 = new List<string>(device_data.general_alerts);
                    var arr2 = new List<string>(this.general_alerts);

                    // Pairs equal strings across the two copies and removes each pair, so
                    // duplicates are matched one for one. After RemoveAt(i), the i-- makes the
                    // loop recheck the element that moved into slot i.
                    for (int i = 0; i < arr2.Count; i++)
                    {
                        // Iterate through arr1 backwards to safely remove items
                        for (int j = arr1.Count - 1; j >= 0; j--)
                        {
                            if (arr2[i].Equals(arr1[j]))
                            {
                                arr2.RemoveAt(i);
                                arr1.RemoveAt(j);
                                i--;
                                break;
                            }

                        }
                    }



                    // Check if both lists are empty
                    if (arr1.Count > 0 || arr2.Count > 0)
                    {
                        // Unpaired leftovers still pass when their concatenations match after
                        // trimming; for example ["x "] against ["x"] both give "x".
                        string r1 = string.Join("", arr1.ToArray()).Trim();
                        string r2 = string.Join("", arr2.ToArray()).Trim();

                        if (!r1.Equals(r2))
                            return false;
                    }
                    // Same window as toner and counters, except that "error" uses the undivided
                    // time_tick.
                    var hoursDifference = (this.last_send_error - device_data.last_send_error).TotalHours;
                    if (hoursDifference > time_tick && hoursDifference > 24)
                        return false;
                }
                catch (Exception e1)
                {
                    return false;
                }
            }
            else if (data == "other")//2day
            {
                try
                {
                    if (this.host_location != device_data.host_location)
                        return false;
                    if (this.host_hostname != device_data.host_hostname)
                        return false;
                    var hoursDifference = (this.last_send_other - device_data.last_send_other).TotalHours;
                    // "other" allows a 48-hour floor instead of 24.
                    if (hoursDifference > time_tick && hoursDifference > 48)
                        return false;
                }
                catch (Exception e1)
                {
                    return false;
                }
            }



            // Reached when every check of the chosen category passed, or when data names none of
            // them.
            return true;

        }




        /// <summary>
        /// Copies into device, and returns that same instance, every send time of this record
        /// except the one for category data, so only that category's time on device survives.
        /// Example: "toner" keeps device.last_send_toner and takes this record's counter, error,
        /// other and discovery times.
        /// </summary>
        public DeviceCommonData update(DeviceCommonData device, string data)
        {
            if (data != "counters")
                device.last_send_counters = this.last_send_counters;
            if (data != "toner")
                device.last_send_toner = this.last_send_toner;
            if (data != "error")
                device.last_send_error = this.last_send_error;
            if (data != "other")
                device.last_send_other = this.last_send_other;
            if (data != "discovery")
                device.last_send_discovery = this.last_send_discovery;


            if (data != "all" && data != "counters1" && data != "all_meters")
            {
                device.last_send_all = this.last_send_all;
                device.last_send_offline = this.last_send_offline;
            }
            return device;
        }

        /// <summary>
        /// Works like update, but each carried category also brings its data fields with it. A null
        /// data returns device unchanged.
        /// </summary>
        public DeviceCommonData update2(DeviceCommonData device, string data)
        {
            if (data == null)
                return device;
            if (!data.Equals("counters"))
                device.last_send_counters = this.last_send_counters;
            if (!data.Equals("toner"))
            {
                device.last_send_toner = this.last_send_toner;
                device.host_toner1 = this.host_toner1;
                device.host_toner2 = this.host_toner2;
                device.host_toner3 = this.host_toner3;
                device.host_toner4 = this.host_toner4;
                device.ExtraField3 = ExtraField3;
            }
            if (!data.Equals("error"))
            {
                device.last_send_error = this.last_send_error;
                device.ExtraField1 = this.ExtraField1;
                // Assigned, not copied, so after any non-"error" call both records refer to the
                // same list object.
                device.general_alerts = this.general_alerts;
                device.host_error_state = this.host_error_state;
                device.host_state = this.host_state;
            }
            if (!data.Equals("other"))
            {
                device.last_send_other = this.last_send_other;
                device.ExtraField2 = ExtraField2;
            }
            if (!data.Equals("discovery"))
                device.last_send_discovery = this.last_send_discovery;


            if (!data.Equals("all") && !data.Equals("counters1") && !data.Equals("all_meters"))
            {
                device.last_send_all = this.last_send_all;
                device.last_send_offline = this.last_send_offline;
            }
            return device;
        }

        /// <summary>
        /// Copies every field into a new record. Strings are shared, which is harmless because they
        /// are immutable, and the alert list is rebuilt.
        /// </summary>
        public DeviceCommonData clone()
        {
            var dev = new DeviceCommonData();
            dev.ExtraField1 = ExtraField1;
            dev.ExtraField2 = ExtraField2;
            dev.ExtraField3 = ExtraField3;
            dev.PpTagList = PpTagList;
            dev.PpValueList = PpValueList;
            dev.ExtraField6 = ExtraField6;
            dev.ExtraField7 = ExtraField7;
            dev.ExtraField8 = ExtraField8;
            dev.ExtraField9 = ExtraField9;
            dev.ExtraField10 = ExtraField10;
            dev.ExtraField11 = ExtraField11;


            // When this list is null, the copy keeps the empty list from its field initializer.
            if (general_alerts != null)
            {
                dev.general_alerts = new List<String>();
                for (int j = 0; j < general_alerts.Count; j++)
                {
                    dev.general_alerts.Add(general_alerts[j]);
                }
            }

            dev.host_description = host_description;
            dev.host_error_state = host_error_state;
            dev.host_hostname = host_hostname;
            dev.host_ip = host_ip;
            dev.host_location = host_location;
            dev.host_mac = host_mac;
            dev.host_state = host_state;
            dev.host_toner1 = host_toner1;
            dev.host_toner2 = host_toner2;
            dev.host_toner3 = host_toner3;
            dev.host_toner4 = host_toner4;
            dev.host_total = host_total;
            dev.id = id;
            dev.last_send_counters = last_send_counters;

            dev.last_send_discovery = last_send_discovery;
            dev.last_send_error = last_send_error;
            dev.last_send_other = last_send_other;
            dev.last_send_toner = last_send_toner;
            dev.last_send_all = last_send_all;
            dev.last_send_offline = last_send_offline;
            dev.device_name = device_name;
            dev.server_id = server_id;
            dev.walk_lines = walk_lines;

            return dev;
        }

        /// <summary>
        /// Returns the split tag list for "PPTags" or the split value list for "PPValues". Any
        /// other type, or a field holding a placeholder, gives a new empty list that the caller may
        /// freely extend.
        /// </summary>
        public List<string> getPPSList(string type)
        {
            List<string> out_list = new List<string>();
            // "", " ", "NA", "false" and "NF" all count as no data.
            if (PpTagList != "" && PpTagList != " " && PpTagList != "NA" && PpTagList != "false" && PpTagList != "NF")
            {
                if (type.Equals("PPTags"))
                {
                    return PpTagList.Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                }
            }
            if (PpValueList != "" && PpValueList != " " && PpValueList != "NA" && PpValueList != "false" && PpValueList != "NF")
            {
                if (type.Equals("PPValues"))
                {
                    return PpValueList.Split(new[] { ";D;" }, StringSplitOptions.None).ToList();
                }
            }
            return out_list;
        }

        /// <summary>
        /// IncludeFields is needed because the data lives in public fields, which System.Text.Json
        /// skips by default.
        /// </summary>
        public string getJson()
        {
            return JsonSerializer.Serialize(this, new JsonSerializerOptions { IncludeFields = true });
        }

        /// <summary>
        /// Looks up a tag by exact match and returns the value at the same position, e.g. tags
        /// "A;D;B" with values "1;D;2" give "2" for "B". A missing tag, a null list, or lists of
        /// different lengths give "".
        /// </summary>
        public string getValue(string type)
        {
            try
            {
                if (PpTagList != null && PpValueList != null)
                {
                    List<string> list1 = PpTagList.Split(";D;").ToList();
                    List<string> list2 = PpValueList.Split(";D;").ToList();
                    if (list1.Count == list2.Count)
                    {
                        for (int j = 0; j < list1.Count; j++)
                        {
                            if (list1[j].Equals(type))
                            {
                                return list2[j];
                            }
                        }
                    }

                }
            }
            catch (Exception e1) { }
            return "";
        }


    }
}
