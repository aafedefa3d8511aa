/*
 * End-to-end offline runs of the console against the SNMP responders on port 16100. Discovery
 * writes the hosts it found back into the offline section, and the counters actions fill temp.dat,
 * the CSV files and a daily file. license() builds each test's license from the tags and values
 * plus CSV headers and the default scope, and offline_value reads a key back out of it. The second
 * test covers SNMPv3 credentials, a wrong password and a wrong community.
 */
using Xunit;

namespace DCA.Tests
{
    [Collection("printers")]
    public class OfflineTests
    {
        /// <summary>
        /// The scope that applies to devices with no device type. Tags and values pair by position,
        /// and PPBkp uses a c expression that divides one oid by another and multiplies the result
        /// by 100.
        /// </summary>
        const string scope = "[DeviceTypes]\ntype=2\n" +
            "nf_default_scope_tags=PPName;D;PPSerialNumber;D;PP101;D;PPBkp\n" +
            "nf_default_scope_values=1.3.6.1.2.1.1.5.0;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.10.2.1.4.1.1;D;c1.3.6.1.2.1.43.11.1.1.9.1.1/1.3.6.1.2.1.43.11.1.1.8.1.1*100\n";

        /// <summary>
        /// csv_header sets the columns of temp1.csv and csv_header3 those of temp3.csv. Both sets
        /// of columns appear in the rows checked below.
        /// </summary>
        static string license(string tags, string values) =>
            "[OfflinePPSConfig]\nPPData_tags=" + tags + "\nPPData_values=" + values +
            "\ncsv_header=PPIp;PPName;PPMac;PPSerialNumber;PP101;PPBkp\ncsv_header3=PPIp;PPSerialNumber;PP101\n" + scope;

        static string offline_value(string folder, string key)
        {
            return new dca_lib.IniFile(Path.Combine(folder, "license.lic")).Read(key, "OfflinePPSConfig");
        }

        [Fact]
        public void Discovery_then_counters_fill_the_config_temp_dat_and_the_csv_files()
        {
            // The range covers four hosts, and the fourth does not answer.
            string folder = Dca.Folder(license("range;port;community;snmp_version;timeout;retry", "127.0.0.1-4;16100;public;1;2000;1"));
            string output = Dca.Run(folder, "offline", "discovery");

            Assert.Contains("No response from host 127.0.0.4", output);
            string values = offline_value(folder, "PPData_values");
            // lookup_ip and lookup_mac, in the order the discovery threads ended
            string[] found = values.Split(';');
            // The tags after discovery put lookup_ip at index 6 and lookup_mac at index 11. Both
            // lists are sorted before comparing.
            Assert.Equal("127.0.0.1,127.0.0.2,127.0.0.3", string.Join(",", found[6].Split(',').Order()));
            Assert.Equal("00005e005301,00005e005302,00005e005303", string.Join(",", found[11].Split(',').Order()));

            // an administrator puts the first printer on device type 50, the others keep the default scope
            dca_lib.IniFile ini = new dca_lib.IniFile(Path.Combine(folder, "license.lic"));
            // ";NF,NF,NF;" is the lookup_dt_id list, where each of the three printers has no type.
            // Only its first entry becomes 50.
            ini.Write("PPData_values", values.Replace(";NF,NF,NF;", ";50,NF,NF;"), "OfflinePPSConfig");
            // Type 50 lists its tags in a different order from the default scope. The columns
            // still come from csv_header, so the first printer's row has the same layout as the
            // others.
            string type50 = "PP101;D;PPSerialNumber;D;PPBkp;D;PPName";
            ini.Write("50_tags", type50, "DeviceTypes");
            ini.Write("50_values", "1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.5.1.1.17.1;D;c1.3.6.1.2.1.43.11.1.1.9.1.1/1.3.6.1.2.1.43.11.1.1.8.1.1*100;D;1.3.6.1.2.1.1.5.0", "DeviceTypes");
            ini.Write("device_type_id_50", "1.3.6.1.2.1.43.10.2.1.4.1.1;D;1.3.6.1.2.1.43.5.1.1.17.1;D;1.3.6.1.2.1.43.11.1.;D;1.3.6.1.2.1.1.5.0", "DeviceTypes");

            Dca.Run(folder, "offline", "counters1");
            string csv = Dca.Csv(folder, "temp1.csv");
            Assert.Contains("127.0.0.1;canon-c5535;00005e005301;XKM01234;116947;62", csv);
            Assert.Contains("127.0.0.2;NPI530002;00005e005302;PHBLM12345;42108;37", csv);
            Assert.Contains("127.0.0.3;KM5526-sales;00005e005303;VCF9Z01234;30800;39", csv);
            Assert.Contains("127.0.0.2;PHBLM12345;42108", Dca.Csv(folder, "temp3.csv"));
            // The daily file is named after today's date, and its header starts with type columns
            // separated by ";D;".
            string daily = Dca.Csv(folder, Path.Combine("daily", DateTime.Now.ToString("yyyy-MM-dd") + ".csv"));
            Assert.StartsWith("PPIp;D;PPTypeName;D;", daily);
            Assert.Contains("XKM01234", daily);

            // temp.dat carries the devices into the next runs
            foreach (string action in new[] { "all_meters", "canon_info" })
            {
                // Neither action runs discovery. The third printer's row in temp1.csv still comes
                // from what was kept.
                Dca.Run(folder, "offline", action);
                Assert.Contains("127.0.0.3;KM5526-sales;00005e005303;VCF9Z01234;30800;39", Dca.Csv(folder, "temp1.csv"));
            }
        }

        [Fact]
        public void A_v3_printer_answers_its_user_and_a_wrong_password_or_community_gives_no_data()
        {
            // The SNMPv3 user name, security level, digest, secrets and privacy protocol are all
            // set as offline tags.
            string tags = "range;port;snmp_version;security_name;security_level;auth_digest;auth_secret;privacy_protocol;priv_secret;timeout;retry";
            // an older config that has lookup_ip but none of the other lookup tags
            string folder = Dca.Folder(license(tags + ";lookup_ip", "127.0.0.2-3;16100;3;dcauser;AuthPriv;SHA1;dcaauth123;AES128;dcapriv123;2000;1;127.0.0.2"));
            Dca.Run(folder, "offline", "discovery");
            // lookup_ip is the twelfth tag here, at index 11. Its single starting host becomes
            // both hosts after discovery.
            Assert.Equal("127.0.0.2,127.0.0.3", offline_value(folder, "PPData_values").Split(';')[11]);
            Dca.Run(folder, "offline", "counters1");
            Assert.Contains("127.0.0.3;KM5526-sales;00005e005303;VCF9Z01234;30800;39", Dca.Csv(folder, "temp1.csv"));

            // Only the auth secret is wrong, so discovery finds nothing and dca.log reports the
            // authentication problem.
            string wrong = Dca.Folder(license(tags, "127.0.0.3;16100;3;dcauser;AuthPriv;SHA1;wrongpass1;AES128;dcapriv123;2000;1"));
            Assert.Contains("no new devices found", Dca.Run(wrong, "offline", "discovery"));
            Assert.Contains("Authenitication problem for SNMP v3 on host: 127.0.0.3", File.ReadAllText(Path.Combine(wrong, "dca.log")));

            // A wrong v1 community gets no response. With nothing found, no lookup_ip is written
            // into the license.
            string community = Dca.Folder(license("range;port;community;snmp_version;timeout;retry", "127.0.0.1;16100;private;1;1000;1"));
            Assert.Contains("No response from host 127.0.0.1", Dca.Run(community, "offline", "discovery"));
            Assert.DoesNotContain("lookup_ip", File.ReadAllText(Path.Combine(community, "license.lic")));
        }
    }
}
