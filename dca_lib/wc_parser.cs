/*
 * Pulls page and scan counters out of device status text and turns each reading into parallel
 * lists of tag codes and numeric strings. parse_command picks one parser by command id, and each
 * parser runs fixed regular expressions over the markup (or XPath queries for id 27), strips
 * separators and pairs every reading with one or more tag codes, often giving several tags the
 * same value. Every method is static and builds fresh lists on each call, so no state is shared
 * between calls. Readings that are not found are left out instead of being reported as zero, and
 * an unknown id yields null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace dca_lib
{
    /// <summary>
    /// Has no fields; every parser returns a parser_storage whose newTags and newValues grow in
    /// step, so newValues[i] is always the reading for newTags[i].
    /// </summary>
    public class wc_parser
    {
        
        /// <summary>
        /// Reads usage-page rows by element id. Example without a Total.Total row: Print 1,200,
        /// Copy 300 and Fax 50 give PP109, PP113 and PP102 = 1550, PP222 = 300, and scan Send 40
        /// plus scan Fax 5 give PP501 = 45.
        /// </summary>
        public static parser_storage parse_command_25(string result)
        {
			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();
            // When the overall Total.Total row exists, it alone fills PP102, PP109 and PP113, and
            // the print, copy and fax rows in the else branch are never read.
            string pattern = "id=\"UsagePage.EquivalentImpressionsTable.Total.Total\" class=\"align-right\">([\\d,]+)";
            Match match = Regex.Match(result, pattern);
            if (match.Success)
            {
                // The capture allows only digits and commas, so removing commas leaves a plain
                // digit string such as "1,234" becoming "1234" for the int.Parse calls below.
                String value = match.Groups[1].Value.Replace(",", "");
                Console.WriteLine("wrapper_command_id2t 111 " + value);
				newTags.Add("PP102");
				newValues.Add(value);
				newTags.Add("PP109");
				newValues.Add(value);
				newTags.Add("PP113");
				newValues.Add(value);
            }
            else
            {
                // In this branch both lists are still empty, so a print match always takes the
                // !exists path and appends the three tags in the order PP109, PP113, PP102.
                pattern = "id=\"UsagePage.EquivalentImpressionsTable.Print.Total\" class=\"align-right\">([\\d,]+)";
                match = Regex.Match(result, pattern);
                if (match.Success)
                {
                    String value = match.Groups[1].Value.Replace(",", "");
                    Console.WriteLine("wrapper_command_id2t 333 " + value);
                    bool exists = false;
                    if (newTags.Contains("PP109"))
                    {
                        for (int i = 0; i < newTags.Count; i++)
                        {
                            if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
                            {
                                // Adds the new reading into every one of the three shared tags;
                                // int.Parse throws OverflowException for a digit string above
                                // int.MaxValue.
                                newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
                                exists = true;
                            }
                        }
                    }
                    if (!exists)
                    {
                        newTags.Add("PP109");
                        newValues.Add(value);
                        newTags.Add("PP113");
                        newValues.Add(value);
                        newTags.Add("PP102");
                        newValues.Add(value);
                    }

                }
                // Copy is summed into the print entries when print matched; without a print match
                // it creates the three tags itself, and fax later adds to whichever row came
                // first.
                pattern = "id=\"UsagePage.EquivalentImpressionsTable.Copy.Total\" class=\"align-right\">([\\d,]+)";
                match = Regex.Match(result, pattern);
                if (match.Success)
                {
                    String value = match.Groups[1].Value.Replace(",", "");
                    bool exists = false;
                    if (newTags.Contains("PP109"))
                    {
                        for (int i = 0; i < newTags.Count; i++)
                        {
                            if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
                            {
                                newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
                                exists = true;
                            }
                        }
                    }
                    if (!exists)
                    {
                        newTags.Add("PP109");
                        newValues.Add(value);
                        newTags.Add("PP113");
                        newValues.Add(value);
                        newTags.Add("PP102");
                        newValues.Add(value);
                    }
                }
                pattern = "id=\"UsagePage.EquivalentImpressionsTable.Fax.Total\" class=\"align-right\">([\\d,]+)";
                match = Regex.Match(result, pattern);
                if (match.Success)
                {
                    String value = match.Groups[1].Value.Replace(",", "");
                    bool exists = false;
                    if (newTags.Contains("PP109"))
                    {
                        for (int i = 0; i < newTags.Count; i++)
                        {
                            if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
                            {
                                newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
                                exists = true;
                            }
                        }
                    }
                    if (!exists)
                    {
                        newTags.Add("PP109");
                        newValues.Add(value);
                        newTags.Add("PP113");
                        newValues.Add(value);
                        newTags.Add("PP102");
                        newValues.Add(value);
                    }
                }
            }
            // Read again outside the branch, so PP222 carries the copy count on its own whenever
            // that row exists, even if Total.Total matched and copy was never added into PP102.
            pattern = "id=\"UsagePage.EquivalentImpressionsTable.Copy.Total\" class=\"align-right\">([\\d,]+)";
            match = Regex.Match(result, pattern);
            if (match.Success)
            {
                String value = match.Groups[1].Value.Replace(",", "");
                newTags.Add("PP222");
                newValues.Add(value);

            }
            // The first scan row found creates PP501; the scan fax row below adds into it, or
            // creates it if Send was absent.
            pattern = "id=\"UsagePage.ScanCountsDestinationTable.Send.Value\" class=\"align-right\">([\\d,]+)";
            match = Regex.Match(result, pattern);
            if (match.Success)
            {
                String value = match.Groups[1].Value.Replace(",", "");
                bool exists = false;
                if (newTags.Contains("PP501"))
                {
                    for (int i = 0; i < newTags.Count; i++)
                    {
                        if (newTags[i] == "PP501")
                        {

                            newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
                            exists = true;
                        }
                    }
                }
                if (!exists)
                {
                    newTags.Add("PP501");
                    newValues.Add(value);
                }
            }
            pattern = "id=\"UsagePage.ScanCountsDestinationTable.Fax.Value\" class=\"align-right\">([\\d,]+)";
            match = Regex.Match(result, pattern);
            if (match.Success)
            {
                String value = match.Groups[1].Value.Replace(",", "");
                bool exists = false;
                if (newTags.Contains("PP501"))
                {
                    for (int i = 0; i < newTags.Count; i++)
                    {
                        if (newTags[i] == "PP501")
                        {

                            newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
                            exists = true;
                        }
                    }
                }
                if (!exists)
                {
                    newTags.Add("PP501");
                    newValues.Add(value);
                }
            }
            return new parser_storage { newTags = newTags, newValues = newValues };
        }

        /// <summary>
        /// Gives the same tags and values as parse_command_25 except that it never emits PP222. The
        /// accumulation loops run without a Contains guard, which changes nothing because a loop
        /// over a list lacking the tags finds no entry.
        /// </summary>
        public static parser_storage parse_command_19(string result)
		{
			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();
			string pattern = "id=\"UsagePage.EquivalentImpressionsTable.Total.Total\" class=\"align-right\">([\\d,]+)";
			Match match = Regex.Match(result, pattern);
			if (match.Success)
			{
				String value = match.Groups[1].Value.Replace(",", "");
				Console.WriteLine("wrapper_command_id2t 111 " + value);
				newTags.Add("PP102");
				newValues.Add(value);
				newTags.Add("PP109");
				newValues.Add(value);
				newTags.Add("PP113");
				newValues.Add(value);
			}
			else
			{
				pattern = "id=\"UsagePage.EquivalentImpressionsTable.Print.Total\" class=\"align-right\">([\\d,]+)";
				match = Regex.Match(result, pattern);
				if (match.Success)
				{
					String value = match.Groups[1].Value.Replace(",", "");
					Console.WriteLine("wrapper_command_id2t 333 " + value);
					bool exists = false;
					// Inside the else branch the list is empty at this point, so this loop never
					// runs and the print value is appended.
					for (int i = 0; i < newTags.Count; i++)
					{
						if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
						{
							newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
							exists = true;
						}
					}
					if (!exists)
					{
						newTags.Add("PP109");
						newValues.Add(value);
						newTags.Add("PP113");
						newValues.Add(value);
						newTags.Add("PP102");
						newValues.Add(value);
					}

				}
				pattern = "id=\"UsagePage.EquivalentImpressionsTable.Copy.Total\" class=\"align-right\">([\\d,]+)";
				match = Regex.Match(result, pattern);
				if (match.Success)
				{
					String value = match.Groups[1].Value.Replace(",", "");
					bool exists = false;
					for (int i = 0; i < newTags.Count; i++)
					{
						// Runs only once print or another row has created the entries; each match
						// adds the copy count to PP102, PP109 and PP113 alike.
						if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
						{
							newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
							exists = true;
						}
					}
					if (!exists)
					{
						newTags.Add("PP109");
						newValues.Add(value);
						newTags.Add("PP113");
						newValues.Add(value);
						newTags.Add("PP102");
						newValues.Add(value);
					}
				}
				pattern = "id=\"UsagePage.EquivalentImpressionsTable.Fax.Total\" class=\"align-right\">([\\d,]+)";
				match = Regex.Match(result, pattern);
				if (match.Success)
				{
					String value = match.Groups[1].Value.Replace(",", "");
					bool exists = false;
					for (int i = 0; i < newTags.Count; i++)
					{
						if (newTags[i] == "PP102" || newTags[i] == "PP109" || newTags[i] == "PP113")
						{
							newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
							exists = true;
						}
					}
					if (!exists)
					{
						newTags.Add("PP109");
						newValues.Add(value);
						newTags.Add("PP113");
						newValues.Add(value);
						newTags.Add("PP102");
						newValues.Add(value);
					}
				}
			}
			pattern = "id=\"UsagePage.ScanCountsDestinationTable.Send.Value\" class=\"align-right\">([\\d,]+)";
			match = Regex.Match(result, pattern);
			if (match.Success)
			{
				String value = match.Groups[1].Value.Replace(",", "");
				bool exists = false;
				// Sums into PP501 if the list already holds it; otherwise the Send value starts a
				// new entry.
				for (int i = 0; i < newTags.Count; i++)
				{
					if (newTags[i] == "PP501")
					{

						newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
						exists = true;
					}
				}
				if (!exists)
				{
					newTags.Add("PP501");
					newValues.Add(value);
				}
			}
			pattern = "id=\"UsagePage.ScanCountsDestinationTable.Fax.Value\" class=\"align-right\">([\\d,]+)";
			match = Regex.Match(result, pattern);
			if (match.Success)
			{
				String value = match.Groups[1].Value.Replace(",", "");
				bool exists = false;
				for (int i = 0; i < newTags.Count; i++)
				{
					if (newTags[i] == "PP501")
					{

						newValues[i] = (int.Parse(newValues[i]) + int.Parse(value)).ToString();
						exists = true;
					}
				}
				if (!exists)
				{
					newTags.Add("PP501");
					newValues.Add(value);
				}
			}
			return new parser_storage { newTags = newTags, newValues = newValues };
		}

		/// <summary>
		/// Expects the reply to be XML rather than HTML; PP102 comes from TotalImpressions and
		/// PP109 and PP113 both from MonochromeImpressions under A4EquivalentImpressions.
		/// </summary>
		public static parser_storage parse_command_27(string result)
		{

			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();
			XmlDocument xmlDoc = new XmlDocument();
			// LoadXml throws XmlException on text that is not well-formed XML, and nothing here
			// catches it, so the exception reaches the caller.
			xmlDoc.LoadXml(result);
			// local-name() matches elements whatever namespace they are in; SelectSingleNode
			// returns the first hit or null.
			XmlNode totalCopyCounterValueNode = xmlDoc.SelectSingleNode("//*[local-name()='A4EquivalentImpressions']/*[local-name()='TotalImpressions']");
			XmlNode blackAndWhiteCopyCounterValueNode = xmlDoc.SelectSingleNode("//*[local-name()='A4EquivalentImpressions']/*[local-name()='MonochromeImpressions']");

			if (totalCopyCounterValueNode != null)
			{
				string totalCopyCounterValue = totalCopyCounterValueNode.InnerText;
				// Drops the last character whatever it is; an empty InnerText makes Substring
				// throw ArgumentOutOfRangeException because the length becomes -1.
				totalCopyCounterValue = totalCopyCounterValue.Substring(0, totalCopyCounterValue.Length - 1);
				// decimal.Parse follows the current culture, and the dot is swapped for a comma
				// first. Under a culture with a comma decimal separator, "1234.56" trimmed to
				// "1234.5" becomes "1234,5", parses as 1234.5, and the int cast truncates it to
				// 1234.
				int value = (int)decimal.Parse(totalCopyCounterValue.Replace(".", ","));
				Console.WriteLine(totalCopyCounterValueNode.InnerText);
				newTags.Add("PP102");
				newValues.Add(value.ToString());
				Console.WriteLine(value.ToString());


			}

			// Checked independently of the total node, so either reading can appear without the
			// other.
			if (blackAndWhiteCopyCounterValueNode != null)
			{
				string blackAndWhiteCopyCounterValue = blackAndWhiteCopyCounterValueNode.InnerText;
				blackAndWhiteCopyCounterValue = blackAndWhiteCopyCounterValue.Substring(0, blackAndWhiteCopyCounterValue.Length - 1);
				int value = (int)decimal.Parse(blackAndWhiteCopyCounterValue.Replace(".", ","));
				newTags.Add("PP109");
				newValues.Add(value.ToString());
				newTags.Add("PP113");
				newValues.Add(value.ToString());
			}

			return new parser_storage { newTags = newTags, newValues = newValues };
		}


		/// <summary>
		/// Keeps only the whole-number part of a separated number. "12,345.67" is cut at its last
		/// separator, the dot, to "12,345", then stripped to "12345". A string whose last separator
		/// is a thousands comma loses digits: "12,345" becomes "12".
		/// </summary>
		public static int extractIntValue(String value)
        {
			int lastDotIndex = value.LastIndexOf('.');
			int lastCommaIndex = value.LastIndexOf(',');
			int lastSeparatorIndex = Math.Max(lastDotIndex, lastCommaIndex);
            // With no dot or comma the whole string is parsed as it is.
            if (lastSeparatorIndex != -1)
            {
				value = value.Substring(0, lastSeparatorIndex);
			}
			value = value.Replace(",", "");
			value = value.Replace(".", "");
			// decimal.Parse throws FormatException on an empty or non-numeric remainder, as with
			// an input that starts with a separator, like ".5".
			return (int)decimal.Parse(value);

		}

		/// <summary>
		/// Tries a captioned table layout first and falls back to a single labelled cell only when
		/// the caption is absent. A caption found without a usable TOTAL row yields empty lists and
		/// prints nothing.
		/// </summary>
		public static parser_storage parse_command_30(string result)
		{

			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();

			// Singleline lets .*? cross line breaks, and the lazy match stops at the first table
			// ending after the caption.
			const string pattern = @"<caption[^>]*>\s*Equivalent\s+Impressions\s*\(A4/Letter\)\s*<\/caption>.*?<table[^>]*>(.*?)<\/table>";
			// get a section with data we need
			Match caption_match = Regex.Match(result, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (caption_match.Success)
			{
				// Groups[0] is the whole match, caption text included, not just the table body
				// captured in group 1; the row search runs over that span.
				string captionSection = caption_match.Groups[0].Value;
				// Finds the first row whose leading cell div reads TOTAL (case-insensitive) and
				// takes everything up to that row's end.
				string total_pattern = @"<tr[^>]*>\s*<td[^>]*>\s*<div[^>]*>\s*TOTAL\s*<\/div>.*?<\/tr>";

				Match totalRowMatch = Regex.Match(captionSection, total_pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

				if (totalRowMatch.Success)
				{
					string totalRowSection = totalRowMatch.Value;
					// Each count must have digits and commas followed by a dot and a fractional
					// part, so whole numbers with no dot are skipped and change the match count.
					const string countPattern = @"<div\s+class=""hpPageText"">\s*([\d,]+\.\d+)\s*</div>";
					MatchCollection countMatches = Regex.Matches(totalRowSection, countPattern);

					// Exactly two cells are required; any other count adds nothing.
					if (countMatches.Count == 2)
					{
						//COPY / TOTAL
						Console.WriteLine(countMatches[1].Groups[1].Value);
						// The second cell goes to PP102 and the first to PP109 and PP113, as the
						// comments mark it.
						int value = extractIntValue(countMatches[1].Groups[1].Value);
						Console.WriteLine(value.ToString());
						newTags.Add("PP102");
						newValues.Add(value.ToString());

						//easy numbers
						int BW = extractIntValue(countMatches[0].Groups[1].Value);
						newTags.Add("PP109");
						newValues.Add(BW.ToString());
						newTags.Add("PP113");
						newValues.Add(BW.ToString());
					}
				}
			}
			else
			{
				// The capture always contains a dot, so extractIntValue cuts at it; this single
				// total is used for all three tags.
				const string sixtySeries_pattern = "Total Equivalent Impressions \\(A4/Letter\\):<\\/td>\\s*<td class=\"itemFont\">([\\d,]+\\.\\d+)<\\/td>";
				Match sixtySeries_match = Regex.Match(result, sixtySeries_pattern);
				if (sixtySeries_match.Success)
				{
					Console.WriteLine(sixtySeries_match.Groups[1].Value);
					int value = extractIntValue(sixtySeries_match.Groups[1].Value);
					Console.WriteLine(value.ToString());
					newTags.Add("PP102");
					newValues.Add(value.ToString());
					newTags.Add("PP109");
					newValues.Add(value.ToString());
					newTags.Add("PP113");
					newValues.Add(value.ToString());
				}
				else
				{
					Console.WriteLine("Monochrome value not found.");
				}
			}
			return new parser_storage { newTags = newTags, newValues = newValues };

		}

		/// <summary>
		/// Same caption and TOTAL-row search as parse_command_30, but for a row of three cells, and
		/// with no labelled-cell fallback.
		/// </summary>
		public static parser_storage parse_command_32(string result)
		{

			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();

			const string pattern = @"<caption[^>]*>\s*Equivalent\s+Impressions\s*\(A4/Letter\)\s*<\/caption>.*?<table[^>]*>(.*?)<\/table>";
			// get a section with data we need
			Match caption_match = Regex.Match(result, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (caption_match.Success)
			{
				string captionSection = caption_match.Groups[0].Value;
				string total_pattern = @"<tr[^>]*>\s*<td[^>]*>\s*<div[^>]*>\s*TOTAL\s*<\/div>.*?<\/tr>";

				Match totalRowMatch = Regex.Match(captionSection, total_pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
				string captionSection2 = caption_match.Groups[0].Value;
				total_pattern = @"<tr[^>]*>\s*<td[^>]*>\s*<div[^>]*>\s*TOTAL\s*<\/div>.*?<\/tr>";

				totalRowMatch = Regex.Match(captionSection2, total_pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
				if (totalRowMatch.Success)
				{
					string totalRowSection = totalRowMatch.Value;
					const string countPattern = @"<div\s+class=""hpPageText"">\s*([\d,]+\.\d+)\s*</div>";
					MatchCollection countMatches = Regex.Matches(totalRowSection, countPattern);

					// With three cells, index 2 fills PP102, index 0 fills PP109 and PP113, and
					// index 1 fills PP124 and PP123; any other count, or a missing TOTAL row,
					// returns empty lists without a message.
					if (countMatches.Count == 3)
					{
						//COPY / TOTAL
						Console.WriteLine(countMatches[2].Groups[1].Value);
						int value = extractIntValue(countMatches[2].Groups[1].Value);
						Console.WriteLine(value.ToString());
						newTags.Add("PP102");
						newValues.Add(value.ToString());

						//easy numbers BW
						int BW = extractIntValue(countMatches[0].Groups[1].Value);
						newTags.Add("PP109");
						newValues.Add(BW.ToString());
						newTags.Add("PP113");
						newValues.Add(BW.ToString());
						//color
						int color = extractIntValue(countMatches[1].Groups[1].Value);
						newTags.Add("PP124");
						newValues.Add(color.ToString());
						newTags.Add("PP123");
						newValues.Add(color.ToString());
					}
				}
			}
			else
			{
				// Printed only when the caption is missing.
				Console.WriteLine("Monochrome value not found.");
			}
			return new parser_storage { newTags = newTags, newValues = newValues };
		}

        /// <summary>
        /// Looks up three labelled cells, each on its own, so any subset of PP102, the PP109 and
        /// PP113 pair and the PP124 and PP123 pair can come back.
        /// </summary>
        public static parser_storage parse_command_31(string result)
        {
			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();

			// The captures allow only digits and dots, so a cell holding a comma, such as
			// "12,345.6", does not match at all and its tags are omitted.
			const string pattern_total = "Total Equivalent Impressions \\(A4/Letter\\):<\\/td>\\s*<td class=\"itemFont\">([\\d.]+)<\\/td>";
			const string pattern_mono = "Monochrome Equivalent Impressions \\(A4/Letter\\):<\\/td>\\s*<td class=\"itemFont\">([\\d.]+)<\\/td>";
			const string pattern_color = "Color Equivalent Impressions \\(A4/Letter\\):<\\/td>\\s*<td class=\"itemFont\">([\\d.]+)<\\/td>";

			Match match_total = Regex.Match(result, pattern_total);
			Match match_mono;
			Match match_color;


			if (match_total.Success)
			{
				String value_str = match_total.Groups[1].Value;
				// Same trimming and culture-dependent parse as parse_command_27: the final
				// character is dropped, the dot becomes a comma, and the int cast truncates any
				// fraction left.
				value_str = value_str.Substring(0, value_str.Length - 1);
				Console.WriteLine(value_str);

                int value = (int)decimal.Parse(value_str.Replace(".", ","));
				Console.WriteLine(value.ToString());
				newTags.Add("PP102");
				newValues.Add(value.ToString());
			}
			// Searched even when the total failed, so a page with only monochrome and color cells
			// still gives those four tags.
			match_mono = Regex.Match(result, pattern_mono);
			if (match_mono.Success)
			{
				String value_str = match_mono.Groups[1].Value;
				value_str = value_str.Substring(0, value_str.Length - 1);
				int value = (int)decimal.Parse(value_str.Replace(".", ","));
				newTags.Add("PP109");
				newValues.Add(value.ToString());
				newTags.Add("PP113");
				newValues.Add(value.ToString());
			}
			match_color = Regex.Match(result, pattern_color);
			if (match_color.Success)
			{
				String value_str = match_color.Groups[1].Value;
				value_str = value_str.Substring(0, value_str.Length - 1);
				int value = (int)decimal.Parse(value_str.Replace(".", ","));
				newTags.Add("PP124");
				newValues.Add(value.ToString());
				newTags.Add("PP123");
				newValues.Add(value.ToString());
			}
			return new parser_storage { newTags = newTags, newValues = newValues };
		}

		/// <summary>
		/// Reads only the labelled total cell and copies it into PP102, PP109 and PP113; when it is
		/// absent the lists stay empty and a message is printed.
		/// </summary>
		public static parser_storage parse_command_33(string result)
        {
			List<string> newTags = new List<string>();
			List<string> newValues = new List<string>();

			const string pattern_total = "Total Equivalent Impressions \\(A4/Letter\\):<\\/td>\\s*<td class=\"itemFont\">([\\d.]+)<\\/td>";

			Match match_total = Regex.Match(result, pattern_total);

			if (match_total.Success)
			{
				String value_str = match_total.Groups[1].Value;
				// Empty capture is impossible here because [\d.]+ needs at least one character; a
				// one-character capture becomes an empty string, which decimal.Parse rejects with
				// FormatException.
				value_str = value_str.Substring(0, value_str.Length - 1);
				Console.WriteLine(value_str);

				int value = (int)decimal.Parse(value_str.Replace(".", ","));
				Console.WriteLine(value.ToString());
				newTags.Add("PP102");
				newValues.Add(value.ToString());
				newTags.Add("PP109");
				newValues.Add(value.ToString());
				newTags.Add("PP113");
				newValues.Add(value.ToString());
			}
			else
			{
                Console.WriteLine("Total/Monochrome value not found.");
            }
			return new parser_storage { newTags = newTags, newValues = newValues };

		}

		/// <summary>
		/// Routes the raw reply to the parser for its command id. Callers must handle a null return
		/// for ids not listed, and any exception thrown by a parser passes through unchanged.
		/// </summary>
		internal static parser_storage parse_command(int command_id, string result)
        {
            switch (command_id)
            {
                case 19:
                    return parse_command_19(result);
                case 25:
                    return parse_command_25(result);
                case 27:
                    return parse_command_27(result);
                case 30:
                    return parse_command_30(result);
                case 31:
                    return (parse_command_31(result));
			    case 32:
                    return (parse_command_32(result));
				case 33:
					return (parse_command_33(result));
				// Unknown ids are reported both through SystemHelper.log and the console before
				// null is returned, so an empty result and a missing parser can be told apart.
				default:
                    SystemHelper.log("parse_command", "parse_command command not found: " + command_id.ToString());
                    Console.WriteLine("parse_command command not found: " + command_id.ToString());
                    return null;
            }
        }
    }
}
