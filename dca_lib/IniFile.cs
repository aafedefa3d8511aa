/*
 * Reads and writes single values in an INI text file. Each call rereads the whole file and each
 * write rewrites it whole, so the path is the only state kept. findKey is the scan that every
 * public method shares: it finds a key's line within a section and reports where that section
 * ends. Write uses that end to insert a missing key or append a missing section.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace dca_lib
{
    // INI settings file: [section] lines and key=value lines, names matched case-insensitively;
    // a null section stands for the keys before the first section header
    public class IniFile
    {
        string Path;

        public IniFile(string path)
        {
            Path = path;
        }

        List<string> readLines()
        {
            // A missing file reads as empty, so Read returns "" and Write creates the file.
            return File.Exists(Path) ? new List<string>(File.ReadAllLines(Path)) : new List<string>();
        }

        static string sectionName(string line)
        {
            string l = line.Trim();
            return l.StartsWith("[") && l.EndsWith("]") ? l.Substring(1, l.Length - 2).Trim() : null;
        }

        // index of the key's line in the section, or -1; end is where the section's last line is
        int findKey(List<string> lines, string key, string section, out int end)
        {
            bool inside = section == null;
            // end starts at -1 for the headerless part, so a new key is inserted at the top, and
            // at -2 to mean the section was not found.
            end = inside ? -1 : -2;
            for (int i = 0; i < lines.Count; i++)
            {
                string name = sectionName(lines[i]);
                if (name != null)
                {
                    // The next header ends the search, so with a duplicated section only the first
                    // copy is searched.
                    if (inside) return -1;
                    inside = section != null && string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                    if (inside) end = i;
                    continue;
                }
                if (!inside) continue;
                // end tracks the last non-blank line, so a new key goes after it and before any
                // trailing blank lines.
                if (lines[i].Trim().Length > 0) end = i;
                int eq = lines[i].IndexOf('=');
                if (key != null && eq > 0 && !lines[i].TrimStart().StartsWith(";")
                    && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string Read(string key, string section)
        {
            List<string> lines = readLines();
            int i = findKey(lines, key, section, out _);
            // The value is everything after the first =, trimmed; e.g. " Port = 25 " reads as
            // "25".
            return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public void Write(string key, string value, string section)
        {
            List<string> lines = readLines();
            int i = findKey(lines, key, section, out int end);
            string line = key + "=" + value;
            if (i >= 0)
                lines[i] = line;
            else if (end == -2)
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            else
                lines.Insert(end + 1, line);
            File.WriteAllLines(Path, lines);
        }

        public bool KeyExists(string key, string section = null)
        {
            return findKey(readLines(), key, section, out _) >= 0;
        }

        public bool SectionExists(string section)
        {
            findKey(readLines(), null, section, out int end);
            // With a null key nothing matches, and end stays at -2 only when the section header
            // never appears.
            return end != -2;
        }
    }
}
