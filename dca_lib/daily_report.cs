/*
 * Loads daily snapshots of printer counters from delimited CSV files and turns them into report
 * data. A daily_report instance is built with a base folder and given a date range through
 * setPeriod or setStartEnd. It is then asked for one snapshot through generateCountersData, or for
 * a start-to-end difference over the range through generateReportData. The range lives in the
 * startDate and endDate fields, so it must be set before generateReportData or generateReport
 * runs. The resulting StorageData lists flow into generateReport and generateSubReport, which
 * build nested dictionaries of totals and rows, or into generateCSV1 and generateCSV2, whose text
 * getBase64 can encode. Counter values stay strings throughout and are parsed as int only where
 * they are summed, sorted or subtracted.
 */
using CsvHelper;
using CsvHelper.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace dca_lib
{
    /// <summary>
    /// Holds the selected date range and the folder paths for one report run. The static helpers
    /// work only on the lists passed to them, while the instance methods depend on the paths set by
    /// the constructor and on the range fields.
    /// </summary>
    public class daily_report
    {
        // storage data record
        public record StorageData
        {
            /// <summary>
            /// Every field is an init-only string that starts empty, so a column absent from the
            /// CSV, or never assigned, reads as an empty string rather than null. Because this is a
            /// record, instances compare by value, which Union and Distinct in
            /// AdjustDataForMissingIdentifiers use, and CalculateDifferences builds modified copies
            /// with with expressions.
            /// </summary>
            [JsonPropertyName("PPIp")] public string PPIp { get; init; } = string.Empty;
            [JsonPropertyName("PPName")] public string PPName { get; init; } = string.Empty;
            [JsonPropertyName("PPMac")] public string PPMac { get; init; } = string.Empty;
            [JsonPropertyName("PPDevice")] public string PPDevice { get; init; } = string.Empty;
            [JsonPropertyName("PPLocation")] public string PPLocation { get; init; } = string.Empty;
            [JsonPropertyName("PPVendor")] public string PPVendor { get; init; } = string.Empty;
            [JsonPropertyName("PPOptions")] public string PPOptions { get; init; } = string.Empty;
            [JsonPropertyName("PPPrinterLanguages")] public string PPPrinterLanguages { get; init; } = string.Empty;
            [JsonPropertyName("PPErrors")] public string PPErrors { get; init; } = string.Empty;
            [JsonPropertyName("PPExt1")] public string PPExt1 { get; init; } = string.Empty;
            [JsonPropertyName("PPExt2")] public string PPExt2 { get; init; } = string.Empty;
            [JsonPropertyName("PPExt3")] public string PPExt3 { get; init; } = string.Empty;
            [JsonPropertyName("PPSerialNumber")] public string PPSerialNumber { get; init; } = string.Empty;
            [JsonPropertyName("PPFirmware")] public string PPFirmware { get; init; } = string.Empty;
            [JsonPropertyName("PPDescription")] public string PPDescription { get; init; } = string.Empty;
            [JsonPropertyName("PPDNS1")] public string PPDNS1 { get; init; } = string.Empty;
            [JsonPropertyName("PPDNS2")] public string PPDNS2 { get; init; } = string.Empty;
            [JsonPropertyName("PPDomain")] public string PPDomain { get; init; } = string.Empty;
            [JsonPropertyName("PPPrintServices")] public string PPPrintServices { get; init; } = string.Empty;
            [JsonPropertyName("PPPorts")] public string PPPorts { get; init; } = string.Empty;
            /// <summary>
            /// These counter fields are kept as text. getTotal, SortAndLimitByPP102 and
            /// CalculateDifferenceAsString parse them to int only when needed, and they either skip
            /// text that does not parse or treat it as 0.
            /// </summary>
            [JsonPropertyName("PP101")] public string PP101 { get; init; } = string.Empty;
            [JsonPropertyName("PP102")] public string PP102 { get; init; } = string.Empty;
            [JsonPropertyName("PP109")] public string PP109 { get; init; } = string.Empty;
            [JsonPropertyName("PP112")] public string PP112 { get; init; } = string.Empty;
            [JsonPropertyName("PP113")] public string PP113 { get; init; } = string.Empty;
            [JsonPropertyName("PP122")] public string PP122 { get; init; } = string.Empty;
            [JsonPropertyName("PP123")] public string PP123 { get; init; } = string.Empty;
            [JsonPropertyName("PP124")] public string PP124 { get; init; } = string.Empty;
            [JsonPropertyName("PP222")] public string PP222 { get; init; } = string.Empty;
            [JsonPropertyName("PP231")] public string PP231 { get; init; } = string.Empty;
            [JsonPropertyName("PP501")] public string PP501 { get; init; } = string.Empty;
            [JsonPropertyName("PP114")] public string PP114 { get; init; } = string.Empty;
            [JsonPropertyName("PPBk")] public string PPBk { get; init; } = string.Empty;
            [JsonPropertyName("PPCy")] public string PPCy { get; init; } = string.Empty;
            [JsonPropertyName("PPMg")] public string PPMg { get; init; } = string.Empty;
            [JsonPropertyName("PPYl")] public string PPYl { get; init; } = string.Empty;
            [JsonPropertyName("PPWb")] public string PPWb { get; init; } = string.Empty;
            [JsonPropertyName("PPBkp")] public string PPBkp { get; init; } = string.Empty;
            [JsonPropertyName("PPCyp")] public string PPCyp { get; init; } = string.Empty;
            [JsonPropertyName("PPMgp")] public string PPMgp { get; init; } = string.Empty;
            [JsonPropertyName("PPYlp")] public string PPYlp { get; init; } = string.Empty;
            [JsonPropertyName("PPWbp")] public string PPWbp { get; init; } = string.Empty;
            [JsonPropertyName("PPTAGSCAN2")] public string PPTAGSCAN2 { get; init; } = string.Empty;
            [JsonPropertyName("PPTAGSCAN3")] public string PPTAGSCAN3 { get; init; } = string.Empty;
            [JsonPropertyName("PPDRUMUNITBLACKP")] public string PPDRUMUNITBLACKP { get; init; } = string.Empty;
            [JsonPropertyName("PPDRUMUNITCYANP")] public string PPDRUMUNITCYANP { get; init; } = string.Empty;
            [JsonPropertyName("PPDRUMUNITMAGENTAP")] public string PPDRUMUNITMAGENTAP { get; init; } = string.Empty;
            [JsonPropertyName("PPDRUMUNITYELLOWP")] public string PPDRUMUNITYELLOWP { get; init; } = string.Empty;
            [JsonPropertyName("PPFIXINGUNITP")] public string PPFIXINGUNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPITBUNITP")] public string PPITBUNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPEXT1UNITP")] public string PPEXT1UNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPEXT2UNITP")] public string PPEXT2UNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPEXT3UNITP")] public string PPEXT3UNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPEXT4UNITP")] public string PPEXT4UNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPEXT5UNITP")] public string PPEXT5UNITP { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERBLACKLOW")] public string PPTONERBLACKLOW { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERBLACKMEDIUM")] public string PPTONERBLACKMEDIUM { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERBLACKHIGH")] public string PPTONERBLACKHIGH { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERCOLORLOW")] public string PPTONERCOLORLOW { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERCOLORMEDIUM")] public string PPTONERCOLORMEDIUM { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERCOLORHIGH")] public string PPTONERCOLORHIGH { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERREPLACEMENTBLACK")] public string PPTONERREPLACEMENTBLACK { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERREPLACEMENTCYAN")] public string PPTONERREPLACEMENTCYAN { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERREPLACEMENTMAGENTA")] public string PPTONERREPLACEMENTMAGENTA { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERREPLACEMENTYELLOW")] public string PPTONERREPLACEMENTYELLOW { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERSERIALBLACK")] public string PPTONERSERIALBLACK { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERSERIALCYAN")] public string PPTONERSERIALCYAN { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERSERIALMAGENTA")] public string PPTONERSERIALMAGENTA { get; init; } = string.Empty;
            [JsonPropertyName("PPTONERSERIALYELLOW")] public string PPTONERSERIALYELLOW { get; init; } = string.Empty;
            [JsonPropertyName("PPOReadingDateOffline")] public string PPOReadingDateOffline { get; init; } = string.Empty;
            [JsonPropertyName("PPOReadingDateDiscovery")] public string PPOReadingDateDiscovery { get; init; } = string.Empty;
            /// <summary>
            /// PPStartReadingDate, PPEndReadingDate and the Start and End counter fields below are
            /// not listed in CsvStorageDataMap, so records read from files leave them empty. Only
            /// CalculateDifferences fills them, from the two snapshot records it pairs.
            /// </summary>
            [JsonPropertyName("PPStartReadingDate")] public string PPStartReadingDate { get; init; } = string.Empty;
            [JsonPropertyName("PPEndReadingDate")] public string PPEndReadingDate { get; init; } = string.Empty;
            [JsonPropertyName("StartPP101")] public string StartPP101 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP102")] public string StartPP102 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP109")] public string StartPP109 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP112")] public string StartPP112 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP113")] public string StartPP113 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP122")] public string StartPP122 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP123")] public string StartPP123 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP124")] public string StartPP124 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP222")] public string StartPP222 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP231")] public string StartPP231 { get; init; } = string.Empty;
            [JsonPropertyName("StartPP501")] public string StartPP501 { get; init; } = string.Empty;
            /// <summary>
            /// CalculateDifferences sets neither StartPP114 nor EndPP114, so on difference records
            /// these two stay empty even though PP114 itself gets a difference.
            /// </summary>
            [JsonPropertyName("StartPP114")] public string StartPP114 { get; init; } = string.Empty;

            [JsonPropertyName("EndPP101")] public string EndPP101 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP102")] public string EndPP102 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP109")] public string EndPP109 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP112")] public string EndPP112 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP113")] public string EndPP113 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP122")] public string EndPP122 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP123")] public string EndPP123 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP124")] public string EndPP124 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP222")] public string EndPP222 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP231")] public string EndPP231 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP501")] public string EndPP501 { get; init; } = string.Empty;
            [JsonPropertyName("EndPP114")] public string EndPP114 { get; init; } = string.Empty;
        }

        // map storage data
        public class CsvStorageDataMap : ClassMap<StorageData>
        {
            /// <summary>
            /// Each mapping is Optional, so a file whose header lacks a column still loads and
            /// leaves that field empty. Columns are bound by header name, which here equals the
            /// property name. Properties not listed here are not read from files at all.
            /// </summary>
            public CsvStorageDataMap()
            {
                Map(m => m.PPIp).Optional();
                Map(m => m.PPName).Optional();
                Map(m => m.PPMac).Optional();
                Map(m => m.PPDevice).Optional();
                Map(m => m.PPLocation).Optional();
                Map(m => m.PPVendor).Optional();
                Map(m => m.PPOptions).Optional();
                Map(m => m.PPPrinterLanguages).Optional();
                Map(m => m.PPErrors).Optional();
                Map(m => m.PPExt1).Optional();
                Map(m => m.PPExt2).Optional();
                Map(m => m.PPExt3).Optional();
                Map(m => m.PPSerialNumber).Name("PPSerialNumber").Optional();
                Map(m => m.PPFirmware).Optional();
                Map(m => m.PPDescription).Optional();
                Map(m => m.PPDNS1).Optional();
                Map(m => m.PPDNS2).Optional();
                Map(m => m.PPDomain).Optional();
                Map(m => m.PPPrintServices).Optional();
                Map(m => m.PPPorts).Optional();
                Map(m => m.PP101).Optional();
                Map(m => m.PP102).Optional();
                Map(m => m.PP109).Optional();
                Map(m => m.PP112).Optional();
                Map(m => m.PP113).Optional();
                Map(m => m.PP122).Optional();
                Map(m => m.PP123).Optional();
                Map(m => m.PP124).Optional();
                Map(m => m.PP222).Optional();
                Map(m => m.PP231).Optional();
                Map(m => m.PP501).Optional();
                Map(m => m.PP114).Optional();
                Map(m => m.PPBk).Optional();
                Map(m => m.PPCy).Optional();
                Map(m => m.PPMg).Optional();
                Map(m => m.PPYl).Optional();
                Map(m => m.PPWb).Optional();
                Map(m => m.PPBkp).Optional();
                Map(m => m.PPCyp).Optional();
                Map(m => m.PPMgp).Optional();
                Map(m => m.PPYlp).Optional();
                Map(m => m.PPWbp).Optional();
                Map(m => m.PPTAGSCAN2).Optional();
                Map(m => m.PPTAGSCAN3).Optional();
                Map(m => m.PPDRUMUNITBLACKP).Optional();
                Map(m => m.PPDRUMUNITCYANP).Optional();
                Map(m => m.PPDRUMUNITMAGENTAP).Optional();
                Map(m => m.PPDRUMUNITYELLOWP).Optional();
                Map(m => m.PPFIXINGUNITP).Optional();
                Map(m => m.PPITBUNITP).Optional();
                Map(m => m.PPEXT1UNITP).Optional();
                Map(m => m.PPEXT2UNITP).Optional();
                Map(m => m.PPEXT3UNITP).Optional();
                Map(m => m.PPEXT4UNITP).Optional();
                Map(m => m.PPEXT5UNITP).Optional();
                Map(m => m.PPTONERBLACKLOW).Optional();
                Map(m => m.PPTONERBLACKMEDIUM).Optional();
                Map(m => m.PPTONERBLACKHIGH).Optional();
                Map(m => m.PPTONERCOLORLOW).Optional();
                Map(m => m.PPTONERCOLORMEDIUM).Optional();
                Map(m => m.PPTONERCOLORHIGH).Optional();
                Map(m => m.PPTONERREPLACEMENTBLACK).Optional();
                Map(m => m.PPTONERREPLACEMENTCYAN).Optional();
                Map(m => m.PPTONERREPLACEMENTMAGENTA).Optional();
                Map(m => m.PPTONERREPLACEMENTYELLOW).Optional();
                Map(m => m.PPTONERSERIALBLACK).Optional();
                Map(m => m.PPTONERSERIALCYAN).Optional();
                Map(m => m.PPTONERSERIALMAGENTA).Optional();
                Map(m => m.PPTONERSERIALYELLOW).Optional();
                // CalculateDifferences carries the offline reading date into PPStartReadingDate
                // and PPEndReadingDate, and generateCSV1 writes it as the Reading Date column.
                Map(m => m.PPOReadingDateOffline).Optional();
                Map(m => m.PPOReadingDateDiscovery).Optional();
            }
        }

        // read csv helper
        public class CsvReaderHelper
        {
            // read storage data from csv
            public static List<StorageData> ReadStorageDataFromCsv(string filePath, string delimiter)
            {
              
                // Parsing uses the invariant culture and the caller's delimiter. Setting
                // MissingFieldFound and BadDataFound to null lets short rows and malformed quoting
                // pass without an exception, so a damaged line yields a record with empty or
                // partial fields instead of stopping the read.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = delimiter,
                    MissingFieldFound = null,
                    BadDataFound = null
                };

                // If the file does not exist, the StreamReader constructor throws, and that
                // exception reaches the caller; neither generateCountersData nor
                // generateReportData catches it.
                using (var reader = new StreamReader(filePath))
                using (var csv = new CsvReader(reader, config))
                {
                    // The map must be registered before GetRecords is called so that header
                    // columns bind through CsvStorageDataMap.
                    csv.Context.RegisterClassMap<CsvStorageDataMap>();
                    // GetRecords is lazy, so the rows are copied into a list here while the reader
                    // is still open. Returning the enumerable itself would fail once the using
                    // blocks dispose the reader.
                    return new List<StorageData>(csv.GetRecords<StorageData>());
                }

            }
        }

        /// <summary>
        /// These are the bounds of the report range. generateReportData uses them to select daily
        /// files, and getStartDate and getEndDate print them in the report header. They stay at
        /// DateTime.MinValue until setPeriod or setStartEnd runs, and in that state only a file
        /// named for that minimum date could fall in range.
        /// </summary>
        private DateTime startDate;
        private DateTime endDate;

        // get the directory path to store daily files
        public static string getDailyDirectory()
        {
            // The constructor joins this relative name directly onto the base folder, without
            // adding a separator.
            return "daily";
        }

        /// <summary>
        /// getTotal sums these counter fields, and generateReportData passes them to
        /// CalculateDifferences for subtraction. Each call returns a new list, so one caller
        /// changing it does not affect another.
        /// </summary>
        public static List<string> getCalcFileds()
        {
            return ["PP101", "PP102", "PP109", "PP124", "PP501", "PP112", "PP113", "PP122", "PP123", "PP114"];
        }

        /// <summary>
        /// These labels must match the case strings in setPeriod exactly, since any other text
        /// falls to its default branch.
        /// </summary>
        public static List<string> getPeriods()
        {
            return ["This Month", "Last Month", "Last 30 days","Custom"];
        }


        /// <summary>
        /// The constructor builds these paths from the base folder, and generateCountersData and
        /// generateReportData read files through them.
        /// </summary>
        private string daily_directory = "";
        private string period_selection = "";
        /// <summary>
        /// generateCountersData reads this snapshot file when it is given no date.
        /// </summary>
        private string latest_filename = "";
        /// <summary>
        /// Every CSV read in this class uses this field delimiter. It is a multi-character string,
        /// which CsvHelper accepts as a delimiter, so files must be written with the same sequence.
        /// </summary>
        private string delimiter = ";D;";

        // force inisitalization of the main folder path
        public daily_report(string mainfolder)
        {
            // The base folder is concatenated as it is, so it needs a trailing separator. A base
            // of "base/" gives "base/daily" and "base/temp2.csv", while "base" would give
            // "basedaily" and "basetemp2.csv".
            daily_directory = mainfolder + getDailyDirectory();
            latest_filename = mainfolder + "temp2.csv";
        }

        private void SetThisMonth()
        {
            // Both bounds fall at midnight. For a 30-day month, startDate is day 1 and endDate is
            // day 30. File dates parsed in generateReportData are also at midnight, so the last
            // day's file passes the test against endDate.
            startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            endDate = startDate.AddMonths(1).AddDays(-1);
        }
        private void SetLastMonth()
        {
            DateTime now = DateTime.Now;
            // Stepping back one month from the first of the current month handles the year
            // boundary: in January this gives the first of December of the previous year. The end
            // bound is the day before the current month's first day, which is the last day of the
            // previous month.
            startDate = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            endDate = new DateTime(now.Year, now.Month, 1).AddDays(-1);
        }
        private void SetLast30Days()
        {
            // Unlike the month options, these bounds keep the current time of day. At 10:00,
            // startDate is 30 days earlier at 10:00, so that day's file, dated at midnight, is
            // left out. The range then covers 30 daily files, ending with today's.
            endDate = DateTime.Now;
            startDate = endDate.AddDays(-30);
        }

        // Function to set the period and calculate corresponding start and end dates
        public void setPeriod(string selection)
        {
            // The selection is stored even when it is not one of the known labels.
            period_selection = selection;
            switch (selection)
            {
                case "This Month":
                    SetThisMonth();
                    break;
                case "Last Month":
                    SetLastMonth();
                    break;
                case "Last 30 days":
                    SetLast30Days();
                    break;
                // Custom leaves startDate and endDate unchanged, so setStartEnd can be called
                // before or after this with the same result.
                case "Custom":
                    break;
                default:
                    // An unknown label only writes a console message. The previous range stays in
                    // effect and no exception is raised.
                    Console.WriteLine("Invalid selection.");
                    break;
            }
        }

        // Function to set the custom date range
        public bool setStartEnd(string start, string end)
        {
            // Both parses run before either result is checked. On failure, DateTime.TryParse sets
            // its out value to DateTime.MinValue, so a bad string still overwrites the stored
            // bound. Parsing follows the current culture's date formats.
            bool startParsed=DateTime.TryParse(start, out startDate);
            bool endParsed=DateTime.TryParse(end, out endDate);
            
            if(!startParsed) 
            { 
                // Handle parse failure, for example:
                Console.WriteLine("Invalid format: startDate");
                // When both parses fail, only the start message is written. The method returns
                // false without restoring the earlier range.
                return false;
            }
            if (!endParsed)
            {
                // Handle parse failure, for example:
                Console.WriteLine("Invalid format: endDate");
                return false;
            }
            
            // Nothing checks that start comes before end; a reversed range selects no files in
            // generateReportData.
            return true;
        }

        // function to read csv file
        public Dictionary<string, string> readCSV(string filePath)
        {
            
            CsvReaderHelper.ReadStorageDataFromCsv(filePath, delimiter);
            return null;

        }



        // convert the form input type="date" to the file date format YYYY-MM-dd
        public static string ConvertFormInputDateFormat(string inputDate)
        {
            DateTime dateTime;
            // ParseExact accepts only a two-digit month, a two-digit day and a four-digit year
            // separated by slashes. Single-digit parts or another order throw FormatException, and
            // a null input throws ArgumentNullException. The output uses the same yyyy-MM-dd form
            // as the daily file names.
            string format = "MM/dd/yyyy";
            dateTime = DateTime.ParseExact(inputDate, format, CultureInfo.InvariantCulture);
            return dateTime.ToString("yyyy-MM-dd");
        }

        // filter Mac from data
        public static List<StorageData> filterByMac(List<StorageData> data, String mac_str)
        {

            // A null or empty filter returns the same list instance unfiltered; otherwise a new
            // list is built.
            if (mac_str != null && mac_str != "")
            {
                // Splitting on both commas and semicolons lets the selection mix separators. For
                // "aa, bb;cc" the pieces are "aa", " bb" and "cc", and trimming gives "aa", "bb"
                // and "cc". Empty pieces are dropped before trimming, so a piece made only of
                // spaces becomes an empty string and then matches records whose PPMac is empty.
                List<string> macAddresses = mac_str.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(mac => mac.Trim()) // Trim whitespace from each MAC address
                  .ToList();

                // Matching is exact and case-sensitive, and records keep their input order. A MAC
                // repeated in the filter does not repeat the record.
                return data.Where(d => macAddresses.Contains(d.PPMac)).ToList();
            }

            return data;
            
        }

        // generate counters data (Device Page)
        public List<StorageData> generateCountersData(String date_str, string mac_str)
        {
            // With no date, the latest snapshot file set by the constructor is read. A non-empty
            // date must be in the MM/dd/yyyy form that ConvertFormInputDateFormat accepts.
            if (date_str == null || date_str == "") {
                SystemHelper.log("generateCountersData", "Latest");
                return filterByMac(CsvReaderHelper.ReadStorageDataFromCsv(latest_filename, delimiter), mac_str);

           }            
            else
            {

                SystemHelper.log("generateCountersData", date_str.ToString());
                // The path is daily_directory, a slash, the converted date and ".csv", so the form
                // value selects the file named yyyy-MM-dd.csv. If that file does not exist, the
                // reader throws.
                return filterByMac(CsvReaderHelper.ReadStorageDataFromCsv(daily_directory + "/" + ConvertFormInputDateFormat(date_str) + ".csv", delimiter), mac_str);

            }
        }

        // generate report data that include difference 
        public List<StorageData> generateReportData(String mac_str)
        {

            // Get all file in the directory
            string[] files = Directory.GetFiles(daily_directory, "*.csv");

            // filter file name with date range and sort them
            List<string> sortedFiles = files
                .Where(file =>
                    DateTime.TryParseExact(
                        Path.GetFileNameWithoutExtension(file),
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var fileDate)
                    && fileDate >= startDate
                    && fileDate <= endDate)
                .OrderBy(file => file)
                .ToList();



            // Handle case where no files are found in the range
            if (sortedFiles.Count == 0)
            {
                // A range with no matching files ends here with an empty list instead of an error.
                // This includes a range that was never set or whose start is after its end.
                return new List<StorageData>();
            }

            // Get the first and last file dates
            var startFileName = sortedFiles.First();
            // The names are full paths in one folder with yyyy-MM-dd file names, so sorting the
            // strings also orders them by date. The first and last entries are therefore the
            // oldest and newest snapshots in the range. If only one file matches, both are the
            // same file and every difference comes out as 0. The filter above skips files whose
            // names do not parse as a date, and Directory.GetFiles throws if the daily folder is
            // missing.
            var endFileName = sortedFiles.Last();


            // Logs the two chosen file paths through SystemHelper.log.
            SystemHelper.log("generateReport", startFileName.ToString() + " " + endFileName.ToString());

            // Parse data from the first and last files
            var startData = CsvReaderHelper.ReadStorageDataFromCsv(startFileName, delimiter);
            // Both snapshots are read in full before any MAC filtering.
            var endData = CsvReaderHelper.ReadStorageDataFromCsv(endFileName, delimiter);


            // Parse the file name to date and  complete data 
            List<StorageData> startData2 = filterByMac(AdjustDataForMissingIdentifiers(startData, sortedFiles, true), mac_str);
            // Each adjustment call reads every file in the range again, so a range of n files
            // costs 2n + 2 reads. MAC filtering runs after the adjustment, so devices added from
            // intermediate files are filtered too.
            List<StorageData> endData2 = filterByMac(AdjustDataForMissingIdentifiers(endData, sortedFiles, false), mac_str);

            // Only end-side devices that find a start record by MAC or serial number produce a
            // row; see CalculateDifferences.
            return CalculateDifferences(startData2, endData2, getCalcFileds());
        }

        // Function to sort and limit the data by converting STR to INT

        public static List<StorageData> SortAndLimitByPP102(List<StorageData> data, string sortmode, int limit)
        {
            // All three branches first drop records whose PP102 does not parse as int, so blank or
            // non-numeric totals vanish from the result. Take returns an empty list for a limit of
            // zero or below. For PP102 values "30", "x", "5" and "12" with limit 2, "desc" gives
            // 30 and 12, "asc" gives 5 and 12, and any other mode gives 30 and 5 in input order.
            if (sortmode == "desc")
            {
                return data
                    .Where(d => int.TryParse(d.PP102, out _)) // Filter out invalid numeric values
                    .OrderByDescending(d => int.Parse(d.PP102)) // Sort by PP102 numerically descending
                    .Take(limit) // Apply limit
                    .ToList();
            }
            else if (sortmode == "asc")
            {
                return data
                    .Where(d => int.TryParse(d.PP102, out _)) // Filter out invalid numeric values
                    .OrderBy(d => int.Parse(d.PP102)) // Sort by PP102 numerically ascending
                    .Take(limit) // Apply limit
                    .ToList();
            }
            else
            {
                // Any other sortmode, including null, keeps the input order and only filters and
                // limits.
                return data
                    .Where(d => int.TryParse(d.PP102, out _)) // Filter out invalid numeric values
                    .Take(limit)
                    .ToList(); // Convert to List
            }
        }

        // Function to generate sub-report
        public Dictionary<string, object> generateSubReport(List<StorageData> data, string group_by, string sortmode, string limit)
        {
            // The keys written below use fixed names, and the TOTAL row and the subgroup rows
            // share the same counter key mapping.
            Dictionary<string, object> generatedReport = new Dictionary<string, object>();

            // function to group data (serial number, location, vendor, device modle ...etc)
            string Grouper(StorageData record)
            {
                // Grouper reads the captured group_by when it is called, so the renaming of
                // Location, Vendor and Device Model further down takes effect before GroupBy uses
                // it. A name that is not a StorageData property, or a property whose value is
                // null, puts the record into the "Not defined" group.
                var propertyInfo = typeof(StorageData).GetProperty(group_by);
                return propertyInfo?.GetValue(record)?.ToString() ?? "Not defined";
            }


            // && binds tighter than ||, so sorting and limiting run when either sortmode or limit
            // is non-empty. A limit that is not an integer becomes 100000, so a sort mode with no
            // limit is still capped at that many records. In both cases, records with a
            // non-numeric PP102 are dropped and are also missing from the totals.
            if (sortmode != null && sortmode != "" || limit != "" && limit != null)
            {
                int l = 0;

                if(!int.TryParse(limit, out l))
                    l=100000;               

                data= SortAndLimitByPP102(data, sortmode, l);
            }



            // getTotal always returns a list holding one record, even for empty data, so this
            // branch is taken on every call. Empty data produces a TOTAL row of zeros with an
            // empty subgroup list.
            var totals = getTotal(data);
            if (totals.Count > 0)
            {
                var total = totals[0];


                generatedReport["name"] = "TOTAL";
                // The TOTAL row renames the counters: PP501 to PPScan, PP102 to PPTotalOriginals,
                // PP109 to PPMONOTOTAL, PP124 to PPCOLORTOTAL and PP114 to PPSHEETSTOTAL. The
                // serial-number and grouped rows below use the same mapping.
                generatedReport["PPScan"] = total.PP501;
                generatedReport["PPTotalOriginals"] = total.PP102;
                generatedReport["PPMONOTOTAL"] = total.PP109;
                generatedReport["PPCOLORTOTAL"] = total.PP124;
                generatedReport["PPSHEETSTOTAL"] = total.PP114;
                // Price, the job-log list and the job count are written as constant values here
                // and in every row below.
                generatedReport["Price"] = "0.0";
                generatedReport["PPJOBDATAGROUP_JOBLOGS"] = new List<object>();
                generatedReport["PPJOBDATAGROUP_NUMBER"] = "0";

                // The tag decides which identifiers getDisplayName combines into each row's name.
                string displayTag = DeviceWalker.getDeviceDisplayNameTag();


                var stats = new List<Dictionary<string, object>>();


                // Counters mode keeps the raw counter keys for each device and adds four more
                // counter fields and the offline reading date. It produces one row per record,
                // without grouping.
                if (group_by == "Counters")
                {
                    foreach (var record in data)
                    {
                        var counterData = new Dictionary<string, object>
                {
                    { "name", getDisplayName(displayTag, record) },
                    { "PP501", record.PP501 },
                    { "PP102", record.PP102 },
                    { "PP109", record.PP109 },
                    { "PP124", record.PP124 },
                    { "PP114", record.PP114 },
                    { "PP112", record.PP112 },
                    { "PP113", record.PP113 },
                    { "PP122", record.PP122 },
                    { "PP123", record.PP123 },
                    { "PPOReadingDateOffline", record.PPOReadingDateOffline },
                    { "Price", "0.0" },
                    { "PPJOBDATAGROUP_JOBLOGS", new List<object>() },
                    { "PPJOBDATAGROUP_NUMBER", "0" },
                    { "PPJOBDATAGROUP_SUBGROUPS", new List<object>() }
                };
                        stats.Add(counterData);
                    }
                }
                else if (group_by == "Serial Number" || group_by == "" || group_by == null )
                {
                    // Serial Number, an empty group_by or a null group_by each give one row per
                    // record. Records that share a serial number are not merged.
                    foreach (var record in data)
                    {
                        var counterData = new Dictionary<string, object>
                {
                    { "name", getDisplayName(displayTag, record) },
                    { "PPScan", record.PP501 },
                    { "PPTotalOriginals", record.PP102 },
                    { "PPMONOTOTAL", record.PP109 },
                    { "PPCOLORTOTAL", record.PP124 },
                    { "PPSHEETSTOTAL", record.PP114 },
                    { "Price", "0.0" },
                    { "PPJOBDATAGROUP_JOBLOGS", new List<object>() },
                    { "PPJOBDATAGROUP_NUMBER", "0" },
                    { "PPJOBDATAGROUP_SUBGROUPS", new List<object>() }
                };
                        stats.Add(counterData);
                    }
                }
                else
                {

                    // These renames turn the form labels into StorageData property names; any
                    // other value is used directly as a property name.
                    if (group_by == "Location") group_by = "PPLocation";
                    if (group_by == "Vendor") group_by = "PPVendor";
                    if (group_by == "Device Model") group_by = "PPDevice";

                    // GroupBy keeps groups in order of first appearance, and getTotal sums each
                    // group. A group's counters therefore follow the same rules as the TOTAL row:
                    // non-numeric values are skipped and negatives count as 0.
                    foreach (var record in data.GroupBy(Grouper))
                    {
                        // getTotal always returns one record, so index 0 is always present.
                        var groupData = getTotal(record.ToList());
                        var Data = new Dictionary<string, object>
                {
                    { "name", record.Key.ToString() },
                    { "PPScan", groupData[0].PP501 },
                    { "PPTotalOriginals",  groupData[0].PP102 },
                    { "PPMONOTOTAL",  groupData[0].PP109 },
                    { "PPCOLORTOTAL",  groupData[0].PP124 },
                    { "PPSHEETSTOTAL",  groupData[0].PP114 },
                    { "Price", "0.0" },
                    { "PPJOBDATAGROUP_JOBLOGS", new List<object>() },
                    { "PPJOBDATAGROUP_NUMBER", "0" },
                    { "PPJOBDATAGROUP_SUBGROUPS", new List<object>() }
                };
                        stats.Add(Data);
                    }

                }




                // Add stats to the report
                generatedReport["PPJOBDATAGROUP_SUBGROUPS"] = stats;


            }

            return generatedReport;
        }

        // generate CSV file (report)
        public static string generateCSV1(List<StorageData> data)
        {
            // Create CSV header
            string[] columns = ["PPIp", "PPName", "PPMac", "PPDevice", "PPLocation", "PPVendor", "PPSerialNumber", "PP101", "PP102", "PP109", "PP124", "PP501", "PPOReadingDateOffline"];
            // Labels pair with columns by position, so both arrays must keep the same length and
            // order.
            string[] column_names = ["IP Address", "Hostname", "Mac", "Device", "Location", "Vendor", "Serial Number", " Total 1", "Total (Mono + Color)", "Total Mono", "Total Color", "Total Scan", "Reading Date"];
            return generateCSV(data, columns, column_names);
        }


        // generate CSV file (diff report)
        public static string generateCSV2(List<StorageData> data)
        {
            // Create CSV header
            string[] columns = ["PPIp", "PPName", "PPMac", "PPDevice", "PPLocation", "PPVendor", "PPSerialNumber", "StartPP101", "StartPP102", "StartPP109", "StartPP124", "StartPP501", "EndPP101", "EndPP102", "EndPP109", "EndPP124", "EndPP501", "PP101", "PP102", "PP109", "PP124", "PP501", "PPStartReadingDate", "PPEndReadingDate"];
            // Each of the five reported counters appears as start, end and difference, followed by
            // the two reading dates that CalculateDifferences copies from the offline reading date
            // fields.
            string[] column_names = ["IP Address", "Hostname", "Mac", "Device", "Location", "Vendor", "Serial Number", "Start Total 1", "Start Total (Mono + Color)", "Start Total Mono", "Start Total Color", "Start Total Scan", "End Total 1", "End Total (Mono + Color)", "End Total Mono", "End Total Color", "End Total Scan", "Diff Total 1", "Diff Total (Mono + Color)", "Diff Total Mono", "Diff Total Color", "Diff Total Scan", "Start Reading Date", "End Reading Date"];
            return generateCSV(data, columns, column_names);
        }


        // generate CSV file
        public static string generateCSV(List<StorageData> data, string[] columns, string[] column_names)
        {
             
            // Null or empty input gives an empty string, without even a header line.
            if (data == null || data.Count == 0)
                return string.Empty;

           

            // Create CSV headers from the specified columns
            var csvBuilder = new StringBuilder();
            // Header labels are joined without quoting, so a label must not contain a comma.
            csvBuilder.AppendLine(string.Join(",", column_names));

            // Write data rows
            foreach (var row in data)
            {
                var values = new List<string>();
                foreach (var column in columns)
                {
                    // A column name that is not a StorageData property is skipped, which leaves
                    // that row with fewer cells than the header. Every entry in columns must
                    // therefore be a property name.
                    var propertyInfo = typeof(StorageData).GetProperty(column);
                    if (propertyInfo != null)
                    {
                        var value = propertyInfo.GetValue(row);
                        var stringValue = value?.ToString() ?? "";

                        // Quote values that contain commas, quotes or line breaks
                        stringValue = stringValue.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                            ? $"\"{stringValue.Replace("\"", "\"\"")}\"" // Wrap in quotes, doubling the quotes inside
                            : stringValue;

                        // Values follow the usual CSV quoting rule: a,b is written as "a,b" inside
                        // quotes, and a value 5"x becomes "5""x" with its inner quote doubled.
                        values.Add(stringValue);
                    }
                }

                // AppendLine uses Environment.NewLine, so line endings follow the platform the
                // code runs on.
                csvBuilder.AppendLine(string.Join(",", values));
            }

            return csvBuilder.ToString();
        }

        // encode text to base64
        public static string getBase64(string csv_stre)
        {
            // The text is encoded as UTF-8 bytes first, so non-ASCII characters survive decoding.
            // A null argument makes GetBytes throw ArgumentNullException.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(csv_stre));

        }
        // Function to get a dynamic display name based on a property name
        public static string getDisplayName(string display_type, StorageData device)
        {
            // Tags are matched exactly and case-sensitively, and combined tags join the two fields
            // with a comma. Any other tag falls back to the MAC address, so "mac" and an unknown
            // tag give the same result.
            try
            {
                return display_type switch
                {
                    "mac" => device.PPMac,
                    "IP Address" => device.PPIp,
                    "Hostname" => device.PPName,
                    "Location" => device.PPLocation,
                    "Device" => device.PPDevice,
                    "Serial Number" => device.PPSerialNumber,
                    "IP Address,Device" => device.PPIp + "," + device.PPDevice,
                    "IP Address,Hostname" => device.PPIp + "," + device.PPName,
                    "IP Address,Location" => device.PPIp + "," + device.PPLocation,
                    "IP Address,Serial Number" => device.PPIp + "," + device.PPSerialNumber,

                    "Serial Number,Device" => device.PPSerialNumber + "," + device.PPDevice,
                    "Serial Number,Hostname" => device.PPSerialNumber + "," + device.PPName,
                    "Serial Number,Location" => device.PPSerialNumber + "," + device.PPLocation,

                    "Device,Hostname" => device.PPDevice + "," + device.PPName,
                    "Device,Location" => device.PPDevice + "," + device.PPLocation,
                    _ => device.PPMac
                };
            }
            catch (Exception)
            {
                return device.PPMac;
            }

        }

        // Function to get a dynamic display name based on a property name
        public static string getDisplayName(string display_type, DeviceCommonData device)
        {
            // This overload handles the same combinations of tags against DeviceCommonData
            // members, reading the serial number through getValue. Any exception raised while
            // building the name returns host_mac instead.
            try
            {
                return display_type switch
                {
                    "Mac" => device.host_mac,
                    "IP Address" => device.host_ip,
                    "Hostname" => device.host_hostname,
                    "Location" => device.host_location,
                    "Device" => device.device_name,
                    "Serial Number" => device.getValue("PPSerialNumber"),

                    "IP Address,Device" => device.host_ip + "," + device.device_name,
                    "IP Address,Hostname" => device.host_ip + "," + device.host_hostname,
                    "IP Address,Location" => device.host_ip + "," + device.host_location,
                    "IP Address,Serial Number" => device.host_ip + "," + device.getValue("PPSerialNumber"),

                    "Serial Number,Device" => device.getValue("PPSerialNumber") + "," + device.device_name,
                    "Serial Number,Hostname" => device.getValue("PPSerialNumber") + "," + device.host_hostname,
                    "Serial Number,Location" => device.getValue("PPSerialNumber") + "," + device.host_location,

                    "Device,Hostname" => device.device_name + "," + device.host_hostname,
                    "Device,Location" => device.device_name + "," + device.host_location,
                    _ => device.host_mac
                };
            }
            catch (Exception)
            {
                return device.host_mac;
            }
        }



        // generate report
        public Dictionary<string, object> generateReport(string report_type, string period_selection, string device_mac_selection, String date_from, String date_to, List<StorageData> data, String JobDetails, string sortmode, string limit)
        {





            // Generate the main report structure
            var generatedReport = new Dictionary<string, object>
            {
                ["PPDataReportGroupBy"] = report_type,
                ["PPDataReportPeriod"] = period_selection,
                ["PPDataReportFrom"] = getStartDate(),
                ["PPDataReportTo"] = getEndDate(),
                ["PPDataReportComaprePeriod"] = "",
                ["PPDataReportComapreFrom"] = "",
                ["PPDataReportComapreTo"] = "",
                ["PPDataReportDevices"] = getSerialNumbers(data),
                ["PPDataReportJobTypes"] = new List<object>(),
                ["PPDataReportUsers"] = new List<object>(),
                ["PPDataReportCounters"] = new List<object>(),
                ["PPDataReportJobDetails"] = JobDetails,
                ["PPDataReportPrinterSendDataTAG"] = "",
                ["PPDataReportGroupByPeriod"] = "",
                ["PPDataReportFilterTags"] = new List<object>()
            };

            // The header above reads the stored range through getStartDate and getEndDate. It
            // lists distinct serial numbers from the full data, so it can name devices that the
            // sub-report's sorting or limiting removes, or that have a non-numeric PP102.
            var subReport = generateSubReport(data,report_type,sortmode, limit);
            generatedReport["PPDataReportSub"] = subReport;

            return generatedReport;
        }





        private string getStartDate()
        {
            // The date is printed in the same yyyy-MM-dd form as the daily file names; a range
            // that was never set prints the date of DateTime.MinValue.
            return startDate.ToString("yyyy-MM-dd");
        }

        private string getEndDate()
        {
            return endDate.ToString("yyyy-MM-dd");
        }

        public static List<string> getSerialNumbers(List<StorageData> data)
        {
            // Distinct keeps the order of first occurrence, and serial numbers are compared
            // exactly.
            return data
            .Where(d => !string.IsNullOrEmpty(d.PPSerialNumber))
            .Select(d => d.PPSerialNumber)
            .Distinct() // Remove duplicate Serial Numbers
            .ToList(); // Convert to List

        }

        public static List<StorageData> getTotal(List<StorageData> data)
        {

            // Each of the ten calculation fields is summed over all records through reflection.
            // Values that do not parse as int, including empty strings, add nothing, negatives
            // count as 0, and a null value is read as "0". For PP102 values "10", "abc", "-5" and
            // "7" the total is "17". The returned record has only these ten fields set, all others
            // empty, and an empty input gives "0" in each.
            var calculationFields = getCalcFileds(); // Fields to calculate

            var totalRecord = new StorageData();


            foreach (var field in calculationFields)
            {
                int sum = 0;

                foreach (var record in data)
                {
                    var property = typeof(StorageData).GetProperty(field);
                    if (property != null)
                    {  
                        if (int.TryParse(property.GetValue(record)?.ToString() ?? "0", out int value))
                        {
                            if(value<0) 
                                value = 0;

                            sum = sum + value;
                        }
                    }
                }
                // Store the sum in the new record
                var propertyInfo2 = typeof(StorageData).GetProperty(field);
                if (propertyInfo2 != null)
                {
                    propertyInfo2.SetValue(totalRecord, sum.ToString());
                }
            }

            
            return new List<StorageData>{totalRecord};
        }


        /// <summary>
        /// Starts from one snapshot and adds devices missing from it, so a device that appears only
        /// partway through the range still gets a reading. A device counts as known if either its
        /// serial number or its MAC address has been seen. Empty identifiers are never stored as
        /// keys, so a record with both identifiers empty is never added.
        /// </summary>
        private List<StorageData> AdjustDataForMissingIdentifiers(List<StorageData> data, List<string> files, bool isStart)
        {
            // Collect all unique Serial Numbers and MAC addresses
            var serialNumbers = new Dictionary<string, StorageData>();
            // The result is the union of the values in both maps. A record stored under both its
            // serial number and its MAC address appears only once, because records compare by
            // value.
            var macAddresses = new Dictionary<string, StorageData>();

            // Process the initial data
            foreach (var record in data)
            {
                // TryAdd keeps the first record for a repeated key, so within the starting
                // snapshot the earliest row for an identifier wins.
                if (!string.IsNullOrEmpty(record.PPSerialNumber))
                    serialNumbers.TryAdd(record.PPSerialNumber, record);

                if (!string.IsNullOrEmpty(record.PPMac))
                    macAddresses.TryAdd(record.PPMac, record);
            }

            // On the start side, files are scanned oldest first, so a new device's first
            // appearance supplies its start reading. On the end side, files are scanned newest
            // first, so its last appearance supplies the end reading. Take device B, which is
            // absent from the first of five files but present in the third and fifth: its start
            // comes from the third file and its end from the fifth.
            if (isStart)
            {
                // For the first file, process all files sequentially to add new serial numbers or MAC addresses
                foreach (var file in files)
                {
                    // The first and last files are in this list too. Their rows are already known
                    // from data, so they are skipped.
                    var fileData = CsvReaderHelper.ReadStorageDataFromCsv(file, delimiter);
                    foreach (var record in fileData)
                    {
                        if (serialNumbers.ContainsKey(record.PPSerialNumber ?? "") || macAddresses.ContainsKey(record.PPMac ?? "")) continue; // a device already known by one of its identifiers
                        if (!string.IsNullOrEmpty(record.PPSerialNumber))
                            serialNumbers.TryAdd(record.PPSerialNumber, record);

                        if (!string.IsNullOrEmpty(record.PPMac))
                            macAddresses.TryAdd(record.PPMac, record);
                    }
                }
            }
            else
            {
                // For the second file, process all files in reverse order to add new serial numbers or MAC addresses
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    var fileData = CsvReaderHelper.ReadStorageDataFromCsv(files[i], delimiter);
                    foreach (var record in fileData)
                    {
                        if (serialNumbers.ContainsKey(record.PPSerialNumber ?? "") || macAddresses.ContainsKey(record.PPMac ?? "")) continue; // a device already known by one of its identifiers
                        if (!string.IsNullOrEmpty(record.PPSerialNumber))
                            serialNumbers.TryAdd(record.PPSerialNumber, record);

                        if (!string.IsNullOrEmpty(record.PPMac))
                            macAddresses.TryAdd(record.PPMac, record);
                    }
                }
            }

            // Ensure all items in data exist in serialNumbers or macAddresses
            return serialNumbers.Values
                .Union(macAddresses.Values)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Pairs each end record with the first start record, in list order, whose MAC or serial
        /// number is non-empty and equal to the end record's. End records with no match are
        /// dropped, and unmatched start records produce nothing, so a device must appear on both
        /// sides to be reported. The search is linear for each end record, so the cost grows with
        /// the product of the two list sizes.
        /// </summary>
        public static List<StorageData> CalculateDifferences(List<StorageData> startData, List<StorageData> endData, List<string> fieldsToCalculate)
        {
            var result = new List<StorageData>();

            foreach (var endRecord in endData)
            {
                // Find a matching start record using Serial Number or MAC Address
                var startRecord = startData.FirstOrDefault(s =>
                    (!string.IsNullOrEmpty(s.PPMac) && s.PPMac == endRecord.PPMac) || (!string.IsNullOrEmpty(s.PPSerialNumber) && s.PPSerialNumber == endRecord.PPSerialNumber));

                // Identity fields and the end reading date come from the end record, and the start
                // reading date comes from the start record. The Start and End raw counters cover
                // nine fields but not PP114.
                if (startRecord != null)
                {
                    // Calculate the differences based on the specified fields
                    var differencesRecord = new StorageData
                    {
                        PPSerialNumber = endRecord.PPSerialNumber,
                        PPName = endRecord.PPName,
                        PPDevice = endRecord.PPDevice,
                        PPLocation = endRecord.PPLocation,
                        PPDescription = endRecord.PPDescription,
                        PPMac = endRecord.PPMac,
                        PPVendor = endRecord.PPVendor,
                        PPIp = endRecord.PPIp,
                        PPFirmware = endRecord.PPFirmware,
                        PPStartReadingDate = startRecord.PPOReadingDateOffline,
                        PPEndReadingDate = endRecord.PPOReadingDateOffline,

                        StartPP101 = startRecord.PP101,
                        StartPP102 = startRecord.PP102,
                        StartPP109 = startRecord.PP109,
                        StartPP124 = startRecord.PP124,
                        StartPP501 = startRecord.PP501,
                        StartPP112 = startRecord.PP112,
                        StartPP113 = startRecord.PP113,
                        StartPP122 = startRecord.PP122,
                        StartPP123 = startRecord.PP123,

                        EndPP101 = endRecord.PP101,
                        EndPP102 = endRecord.PP102,
                        EndPP109 = endRecord.PP109,
                        EndPP124 = endRecord.PP124,
                        EndPP501 = endRecord.PP501,
                        EndPP112 = endRecord.PP112,
                        EndPP113 = endRecord.PP113,
                        EndPP122 = endRecord.PP122,
                        EndPP123 = endRecord.PP123,
                        PPOReadingDateDiscovery = endRecord.PPOReadingDateDiscovery
                    };

                    // Calculate differences for the specified fields
                    if (fieldsToCalculate.Contains("PP101"))
                        differencesRecord = differencesRecord with { PP101 = CalculateDifferenceAsString(startRecord.PP101, endRecord.PP101) };
                    // Only fields named in fieldsToCalculate get a difference; the rest keep the
                    // empty default. Each step creates a new record with a with expression,
                    // because the properties are init-only.
                    if (fieldsToCalculate.Contains("PP102"))
                        differencesRecord = differencesRecord with { PP102 = CalculateDifferenceAsString(startRecord.PP102, endRecord.PP102) };
                    if (fieldsToCalculate.Contains("PP109"))
                        differencesRecord = differencesRecord with { PP109 = CalculateDifferenceAsString(startRecord.PP109, endRecord.PP109) };
                    if (fieldsToCalculate.Contains("PP124"))
                        differencesRecord = differencesRecord with { PP124 = CalculateDifferenceAsString(startRecord.PP124, endRecord.PP124) };
                    if (fieldsToCalculate.Contains("PP501"))
                        differencesRecord = differencesRecord with { PP501 = CalculateDifferenceAsString(startRecord.PP501, endRecord.PP501) };

                    if (fieldsToCalculate.Contains("PP112"))
                        differencesRecord = differencesRecord with { PP112 = CalculateDifferenceAsString(startRecord.PP112, endRecord.PP112) };
                    if (fieldsToCalculate.Contains("PP113"))
                        differencesRecord = differencesRecord with { PP113 = CalculateDifferenceAsString(startRecord.PP113, endRecord.PP113) };
                    if (fieldsToCalculate.Contains("PP122"))
                        differencesRecord = differencesRecord with { PP122 = CalculateDifferenceAsString(startRecord.PP122, endRecord.PP122) };
                    if (fieldsToCalculate.Contains("PP123"))
                        differencesRecord = differencesRecord with { PP123 = CalculateDifferenceAsString(startRecord.PP123, endRecord.PP123) };
                    if (fieldsToCalculate.Contains("PP114"))
                        differencesRecord = differencesRecord with { PP114 = CalculateDifferenceAsString(startRecord.PP114, endRecord.PP114) };

                    // Add the calculated record to the result
                    result.Add(differencesRecord);
                }
            }

            return result;
        }

        // very important function for removing negative number not calculating diff correctly and dont return negative counters 


        private static string CalculateDifferenceAsString(string startValue, string endValue)
        {

            // Both values must parse as int, or the result is "0". Negative readings count as 0,
            // and a counter that drops gives 0 rather than a negative number. For start "1200" and
            // end "1350" the result is "150"; for start "1350" and end "1200" it is "0"; for start
            // "-1" and end "50" it is "50". Values beyond the int range do not parse, so they give
            // "0". After clamping both operands are non-negative, so the subtraction cannot
            // overflow.
            if (int.TryParse(startValue, out int startInt) && int.TryParse(endValue, out int endInt))
            {
                if (startInt < 0)
                    startInt = 0;

                if (endInt < 0)
                    endInt = 0;

                return Math.Max(endInt - startInt, 0).ToString();
            }
   
            return "0";

        }

    }
}
