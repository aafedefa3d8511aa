/*
 * Stores four string fields as one JSON line in a file and reads them back. Writing creates or
 * appends to the file. Reading returns null when the file is missing or its first line is empty.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dca_lib
{
    [Serializable]
    public class PrinterRecord
    {
        /// <summary>
        /// data1 to data4 are public fields, and System.Text.Json skips fields unless IncludeFields
        /// is set, so without it they would not be written or read.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions { IncludeFields = true };

        public string data1 = "";
        public string data2 = "";
        public string data3 = "";
        public string data4 = "";

        public static void WriteToBinaryFile(string filePath, PrinterRecord objectToWrite, bool append = false)
        {
            SystemHelper.log("WriteToBinaryFile",filePath);
            using (Stream stream = File.Open(filePath, append ? FileMode.Append : FileMode.Create))
            using (var writer = new StreamWriter(stream))
            {
                writer.WriteLine(JsonSerializer.Serialize(objectToWrite, SerializerOptions));
            }
        }

        public static PrinterRecord ReadFromBinaryFile(string filePath)
        {

            if (!File.Exists(filePath))
            {
                return null;
            }

            using (Stream stream = File.Open(filePath, FileMode.Open))
            using (var reader = new StreamReader(stream))
            {
                // Only the first line is parsed, so after appends the earliest record written is
                // returned.
                string line = reader.ReadLine();
                if (string.IsNullOrEmpty(line))
                {
                    return null;
                }
                return JsonSerializer.Deserialize<PrinterRecord>(line, SerializerOptions);
            }
        }
       
    }
}
