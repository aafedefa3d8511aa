/*
 * Resolves one small text expression per entry of ext1 against parallel lists of key names (oids)
 * and values, and returns one string per entry. getDataPPSV1 passes each expression down a fixed
 * chain. At each level one piece of syntax is split off or stripped, and the rest goes to the next
 * level. The syntax covers '=' concatenation, '!' comma lists, '[...]' case mapping, '?'
 * fallbacks, 'm' inversion, arithmetic operators, '@' index lists, letter prefixes, '.n' ranges
 * and counter suffixes, ending in a literal-or-key lookup. No state is kept between calls, and
 * most levels turn exceptions into an empty string or a marker value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;

namespace dca_lib
{
    public class data_fetch_code
    {
        /// <summary>
        /// These are the result tokens compared along the chain: "true", the empty string for
        /// false, and "NA" when a name matches no key.
        /// </summary>
        const string PP_TRUE = "true";
        const string PP_FALSE = "";
        const string PP_NA = "NA";
        const bool V2 = false;

        string checkifnull(string str)
        {
            if (str == null)
            {
                return "";
            }
            return str;
        }

        /// <summary>
        /// Returns the text between the first occurrence of left and the last occurrence of right,
        /// so "[1?x?5]" gives "1?x?5". When right is absent, the end index is -1 and Substring
        /// throws.
        /// </summary>
        string innerSubString(string text, string left,string right)
        {
            int frameStringStartIndex = text.IndexOf(left) + left.Length;
            int frameStringEndIndex = text.LastIndexOf(right);
            return text.Substring(frameStringStartIndex, frameStringEndIndex - frameStringStartIndex);
        }

        /// <summary>
        /// These letters open and close counter suffixes such as "c3c". hasCounter finds them
        /// anywhere in an entry, so any entry containing one takes the counter path in
        /// getValueString_p000072.
        /// </summary>
        bool isCounter(char letter)
        {
            if (letter == 'c')
            {
                return true;
            }
            if (letter == 's')
            {
                return true;
            }
            if (letter == 'l')
            {
                return true;
            }
            if (letter == 'a')
            {
                return true;
            }
            if (letter == 'k')
            {
                return true;
            }
            if (letter == 'm')
            {
                return true;
            }
            return false;
        }

        bool isOperator(char letter)
        {
            if (letter == '+')
            {
                return true;
            }
            if (letter == '-')
            {
                return true;
            }
            if (letter == '*')
            {
                return true;
            }
            if (letter == '/')
            {
                return true;
            }
            if (letter == '(')
            {
                return true;
            }
            if (letter == ')')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A backslash right before an operator escapes it, so "1.2\-3" counts as having no
        /// operator; getValueString_p000061 later removes the backslashes.
        /// </summary>
        bool hasOperator(string entry)
        {
            bool Has = false;
            for (int i = 0; i < entry.Length; i++)
            {
                if (i > 0)
                {
                    if (isOperator(entry[i]) && entry[i - 1] != '\\')
                    {
                        Has = true;
                    }
                }
                else
                {
                    if (isOperator(entry[i]))
                    {
                        Has = true;
                    }
                }
            }
            return Has;
        }

        /// <summary>
        /// An entry that parses as a 32-bit integer is returned as a literal ("42" gives "42").
        /// Otherwise its first exact match in oids selects the value at the same index in values,
        /// with NUL characters removed. Anything else gives "NA".
        /// </summary>
        string getValueString(string entry, string tag, List<string> oids, List<string> values)
        {

            //=if_value
            try
            {
                int ifle = Convert.ToInt32(entry);
                return entry;
            }
            catch
            {

            }

            //=name_of_oids_directly
            try
            {
                int p = 0;
                p = oids.IndexOf(entry);
                if (p >= 0)
                {

                    return values[p].Replace("\0","");
                }
            }
            catch (Exception e1)
            {

            }
            return PP_NA;
        }

        bool hasCounter(string entry)
        {
            bool Has = false;
            try
            {
                for (int i = 0; i < entry.Length; i++)
                {
                    if (isCounter(entry[i]))
                    {
                        Has = true;
                    }
                }
            }
            catch (Exception e1)
            {

            }
            return Has;
        }

        /// <summary>
        /// Removes every counter letter and parses what is left, so "c5c" gives 5 and "1c5c" gives
        /// 15. A failed parse gives 0, which still produces one key in getValueString_p000072_1.
        /// </summary>
        int geNumberfromcounter(string entry)
        {
            entry = entry.Replace("c", "");
            entry = entry.Replace("s", "");
            entry = entry.Replace("l", "");
            entry = entry.Replace("a", "");
            entry = entry.Replace("k", "");
            entry = entry.Replace("m", "");
            try
            {
                return Convert.ToInt32(entry);
            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Looks up keys firstpartentry+0 through firstpartentry+max inclusive and folds the
        /// results by mode. Take prefix "1.2.", max 2 and results "5", "NA", "7": c gives "2", s
        /// and a give "5,NA,7", l gives "5,7", k gives "5+NA+7", and m gives "5+7". An unknown mode
        /// gives an empty string.
        /// </summary>
        string getValueString_p000072_1(string firstpartentry,int max,char count_letter, string tag, List<string> oids, List<string> values)
        {
            int c = 0;
            List<string> pre_out = new List<string>();
            for(; c <= max; c++)
            {
                pre_out.Add(getValueString(firstpartentry + (c).ToString(), tag, oids, values));
            }

            if(count_letter=='c')
            {
                int total = 0;
                foreach (string s in pre_out)
                {
                    if(s!="" && s!=PP_NA) { total++; }
                }
                return total.ToString();
            }

            if (count_letter == 's')
            {
                return String.Join(",", pre_out);
            }

            if (count_letter == 'l')
            {
                string newOut = "";
                foreach (string s in pre_out)
                {
                    if (s != "" && s != PP_NA)
                    {
                        if (newOut != "") { newOut += ","; }
                        newOut += s;
                    }
                }
                return newOut;
            }

            if (count_letter == 'a')
            {
                return String.Join(",", pre_out);
            }

            if (count_letter == 'k')
            {
                return String.Join("+", pre_out);
            }

            if (count_letter == 'm')
            {
                string newOut = "";
                foreach (string s in pre_out)
                {
                    if (s != "" && s != PP_NA)
                    {
                        if (newOut != "") { newOut += "+"; }
                        newOut += s;
                    }
                }
                return newOut;
            }
            return "";
        }

        /// <summary>
        /// Without counter letters, the entry is a direct lookup. With a suffix like "c3c", the
        /// text before the suffix is the key prefix and the suffix gives the upper index. Counter
        /// letters without a matching suffix, or any exception, give an empty string.
        /// </summary>
        string getValueString_p000072(string entry, string tag, List<string> oids, List<string> values)
        {
            //=name_of_numbered_oids
            try
            {
                //1.3.6.1.4.1.1347.42.2.1.1.1.3.1c5c
                if (hasCounter(entry) == false)
                {
                    bool zero_if_missing = false;
                    if (entry.Length >= 1)
                    {
                        // With the 'i' prefix, "i1.2.3" looks up "1.2.3" and returns "0" in place
                        // of "NA" or an empty result.
                        if (entry[0] == 'i')
                        {
                            entry = entry.Remove(0, 1);
                            zero_if_missing = true;
                        }
                    }
                    
                    string pp_out = getValueString(entry, tag, oids, values);
                    if(zero_if_missing)
                    {
                        if(pp_out==PP_NA || pp_out=="" || pp_out==null)
                        {
                            return "0";
                        }
                    }
                    return pp_out;
                }
                // The last dot-separated part, such as "c3c" in "1.2.c3c", carries the count, and
                // Regex.Split leaves "1.2." as the key prefix.
                List<string> oid_parts = entry.Split('.').ToList();
                entry = entry.Trim();
                if (Regex.IsMatch(entry, @"c[0-9]{1,3}c$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"c[0-9]{1,4}c$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0],geNumberfromcounter(oid_parts[oid_parts.Count-1]),'c',tag, oids, values);
                }
                if (Regex.IsMatch(entry, @"s[0-9]{1,3}s$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"s[0-9]{1,4}s$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0], geNumberfromcounter(oid_parts[oid_parts.Count - 1]), 's', tag, oids, values);
                }
                // Unlike the other modes, 'l' accepts four digits, which the "l2000l" suffix built
                // by getValueString_p000071 needs.
                if (Regex.IsMatch(entry, @"l[0-9]{1,4}l$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"l[0-9]{1,4}l$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0], geNumberfromcounter(oid_parts[oid_parts.Count - 1]), 'l', tag, oids, values);
                }
                if (Regex.IsMatch(entry, @"a[0-9]{1,3}a$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"a[0-9]{1,4}a$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0], geNumberfromcounter(oid_parts[oid_parts.Count-1]), 'a', tag, oids, values);
                }
                if (Regex.IsMatch(entry, @"k[0-9]{1,3}k$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"k[0-9]{1,4}k$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0], geNumberfromcounter(oid_parts[oid_parts.Count - 1]), 'k', tag, oids, values);
                }
                if (Regex.IsMatch(entry, @"m[0-9]{1,3}m$"))
                {
                    List<string> pp_out = Regex.Split(entry, @"m[0-9]{1,4}m$").ToList<string>();
                    return getValueString_p000072_1(pp_out[0], geNumberfromcounter(oid_parts[oid_parts.Count - 1]), 'm', tag, oids, values);
                }
            }
            catch (Exception e1)
            {

            }
            return "";
        }

        /// <summary>
        /// Expands a trailing ".n" into a range. "1.2.n" becomes "1.2.l2000l", so keys "1.2.0"
        /// through "1.2.2000" are looked up and the found values joined with commas. Entries
        /// shorter than three characters skip this check.
        /// </summary>
        string getValueString_p000071(string entry, string tag, List<string> oids, List<string> values)
        {
            if(entry.Length<3)
            {
                return getValueString_p000072(entry, tag, oids, values);
            }
            if(entry[entry.Length-2]=='.' && entry[entry.Length-1]=='n')
            {
                // The pattern's dot matches any character, so exactly two pieces means the
                // trailing pair is the only character followed by 'n'. Any earlier such pair
                // leaves the entry unexpanded.
                if(Regex.Split(entry, @".n").ToList<string>().Count==2)
                {
                    entry = entry.Remove(entry.Length - 1) + "l2000l";
                    return getValueString_p000072(entry, tag, oids, values);
                }
            }
            return getValueString_p000072(entry, tag, oids, values);
        }
        
        /// <summary>
        /// Treats value as text of space-separated hex byte pairs. The color letter picks a marker
        /// string, and the number sits in the two pairs that come two pairs after the marker. An
        /// unknown letter gives "NA", and any parse or range failure gives "-400".
        /// </summary>
        string getBrotherTonerLevel(string value,char color)
        {
            try
            {
                string start = "";
                if (color == 'b')
                {
                    start = "6F 01 04 ";
                }
                else if (color == 'c')
                {
                    start = "70 01 04 ";
                }
                else if (color == 'm')
                {
                    start = "71 01 04 ";
                }
                else if (color == 'y')
                {
                    start = "72 01 04 ";
                }
                else if (color == 'j')
                {
                    start = " 80 01 04 ";
                }
                else if (color == 'k')
                {
                    start = " 79 01 04 ";
                }
                else if (color == 'l')
                {
                    start = " 7A 01 04 ";
                }
                else if (color == 'n')
                {
                    start = " 7B 01 04 ";
                }
                else if (color == 'o')
                {
                    start = " 41 01 04 ";
                }
                else
                {
                    return PP_NA;
                }
                // Skips past the marker, drops six characters, keeps the next five, removes the
                // space, parses hex and integer-divides by 100. For example, "00 00 1F 40" after
                // the marker gives 0x1F40 = 8000, so "80".
                int pp_out = int.Parse(value.Remove(0,value.IndexOf(start)+start.Length).Remove(0, 6).Remove(5).Replace(" ", ""), System.Globalization.NumberStyles.HexNumber) / 100;
                return pp_out.ToString();
            }
            catch(Exception e1)
            {
                return "-400";
            }
        }

        /// <summary>
        /// Backslashes are removed first, since they only escape operators for
        /// getValueString_p000051. 'b' plus a color letter reads a level through
        /// getBrotherTonerLevel. Otherwise 't' trims, 'c' runs Eval on the result, 'f' returns the
        /// rest as fixed text ("fOn" gives "On"), and 'h' removes spaces and lowercases. Each check
        /// runs once in that order, so "tc" sets both flags but "ct" leaves the 't' in the key.
        /// </summary>
        string getValueString_p000061(string oid,string tag ,List<string> oids, List<string> values)
        {
            bool convert_true_false = false;
            bool apply_trim = false;
            bool apply_brother_toner_hack = false;
            oid = oid.Replace("\\", "");
            if(oid.Length>=1 && oid[0]=='b')
            {
                oid = oid.Remove(0, 1);
                char color = oid[0];
                oid = oid.Remove(0, 1);
                return getBrotherTonerLevel(getValueString_p000071(oid, tag, oids, values),color);
            }
            if (oid.Length >= 1 && oid[0] == 't')
            {
                oid = oid.Remove(0, 1);
                apply_trim = true;
            }
            if (oid.Length >= 1 && oid[0] == 'c')
            {
                oid = oid.Remove(0, 1);
                convert_true_false = true;
            }
            if (oid.Length >= 1 && oid[0] == 'f')
            {
                return oid.Remove(0, 1);
            }
            if (oid.Length >= 1 && oid[0] == 'h')
            {
                oid = oid.Remove(0, 1);
                apply_brother_toner_hack = true;
            }
            string pp_out = getValueString_p000071(oid, tag, oids, values);
            if(apply_brother_toner_hack)
            {
                pp_out = pp_out.Replace(" ", "").ToLower();
            }
            if (apply_trim)
            {
                pp_out = pp_out.Trim();
            }
            if (convert_true_false)
            {
                // An Eval failure is not caught here; getValueString_p000051 or
                // getValueString_p000031 turns it into an empty string.
                pp_out = Eval( pp_out).ToString();
            }
            return pp_out;
        }

        string getValueString_p000052(string oid, string tag, List<string> oids, List<string> values)
        {
            List<string> entries = new List<string>();
            bool is_at_list = false;
            if (oid.Length>=1 && oid[0]=='@')
            {
                is_at_list = true;
                oid = oid.Remove(0, 1);
                int first_at = oid.IndexOf('@');
                    entries = oid.Split('|').ToList<string>();

                if (first_at >=0)
                {
                    oid.Remove(0,first_at);
                    string tmp = oid.Remove(0, oid.Length - first_at);
                    if(checkifnull(tmp).Length>0)
                    {
                        entries.Add(tmp);
                    }
                }
            }
            if(is_at_list==false)
            {
                return getValueString_p000061(oid, tag, oids, values);
            }
            string total = "";
            string percentage = "";
            int x = -1;
            for (int i =0;i<entries.Count;i++)
            {
                if(i==0)
                {
                    percentage = getValueString_p000061(entries[i], tag, oids, values);
                }
                if(i>0 && i<(entries.Count-1) && x==-1)
                {
                    string color = getValueString_p000061(entries[i], tag, oids, values);
                    var list = percentage.Split(',').ToList();
                    for(int j=0;j<list.Count;j++)
                    {
                        if(color==list[j])
                        {
                            x = j;
                            break;
                        }
                    }
                }
                if(i==entries.Count-1 && x!=-1)
                {
                        total = getValueString_p000061(entries[i].Replace("d", x.ToString()), tag, oids, values);
                }
            }
            // No middle entry matched, which includes lists of fewer than three entries, so the
            // result is empty.
            if(x==-1)
            {
                if(is_at_list)
                {
                    return "";
                }
            }               
            return total;
        }

        /// <summary>
        /// Splits the expression at unescaped operators, resolves each operand through
        /// getValueString_p000052, and rejoins the tokens without computing them. With values "30"
        /// and "60", "1.1/1.2*100" gives "30/60*100". Text without operators is passed on whole.
        /// </summary>
        string getValueString_p000051(string entry, string tag, List<string> oids, List<string> values)
        {
            if(entry=="")
            {
                return "";
            }
            List<string> Equation = new List<string>();
            string tmp = "";
            if (hasOperator(entry) == false)
            { 
                return getValueString_p000052(entry, tag, oids, values);
            }
            try
            {
                for (int i = 0; i < entry.Length; i++)
                {
                    if (i == 0)
                    {
                        if (isOperator(entry[i]))
                        {
                            Equation.Add(getValueString_p000052(tmp, tag, oids, values));
                            Equation.Add(entry[i].ToString());
                            tmp = "";
                        }
                        else
                        {
                            tmp += entry[i];
                        }
                    }
                    else
                    {
                        if (isOperator(entry[i])  && entry[i-1]!='\\')
                        {
                            Equation.Add(getValueString_p000052(tmp, tag, oids, values));
                            Equation.Add(entry[i].ToString());
                            tmp = "";
                        }
                        else
                        {
                            tmp += entry[i];
                        }
                    }
                }
            }
            catch(Exception e1)
            {
                return "";
            }
            // The operand after the last operator is still in tmp and is added here.
            Equation.Add(getValueString_p000052(tmp, tag, oids, values));
            List<string> filter = new List<string>();
            filter.Add("PPBkp");
            filter.Add("PPCyp");
            filter.Add("PPMgp");
            filter.Add("PPYlp");
            //incase the percentage is negetive
            if (filter.Contains(tag) && Equation.Count == 5)
            {
                int tmp2 = 0;
                try
                {
                    if(Equation[1]=="/" || Equation[1]=="\\" )
                    {
                        //percentage
                        if (Equation[3]=="*")
                        {
                            //dividing
                            tmp2 = Convert.ToInt32(Equation[0]);
                            int tmp4 = Convert.ToInt32(Equation[2]);
                            if (tmp2 < 0)
                            {
                                return tmp2.ToString();
                            }
                            if(tmp4 <0)
                            {
                                return "-400";
                            }
                        }
                    }
                }
                catch
                {
                    return tmp2.ToString();
                }
            }
            return String.Join("", Equation.ToArray());
        }

        /// <summary>
        /// A leading 'm' inverts the result: "true" becomes empty, empty or "NA" becomes "true",
        /// and "0" becomes "1". Any other value, including "1", passes through unchanged.
        /// </summary>
        string getValueString_p000041(string oid, string tag, List<string> oids, List<string> values)
        {
            bool invert = false;
            if (oid.Length >= 1)
            {
                if (oid[0] == 'm')
                {
                    oid = oid.Remove(0, 1);
                    invert = true;
                }
                
            }
            string pp_out  = getValueString_p000051(oid, tag, oids, values);
            if(invert==false)
            {
                return pp_out;
            }
            if(pp_out==PP_TRUE)
            {
                return PP_FALSE;
            }
            if (pp_out == "")
            {
                return PP_TRUE;
            }
            if (pp_out == PP_NA)
            {
                return PP_TRUE;
            }
            if(pp_out == "0")
            {
                return "1";
            }
            return pp_out;
        }

        /// <summary>
        /// DataTable.Compute parses the text as a data-column expression with no filter. A name it
        /// cannot resolve, such as "NA", is read as a column reference and throws.
        /// </summary>
        double Eval(string expression)
        {
            DataTable table = new DataTable();
            return Convert.ToDouble(table.Compute(expression, string.Empty));
        }

        /// <summary>
        /// Alternatives separated by '?' are tried left to right, and the first result other than
        /// empty, "NA", "0" or "-9" wins; otherwise the last result is returned. If 1.1 gives "NA"
        /// and 1.2 gives "5", then "1.1?1.2" gives "5".
        /// </summary>
        string getValueString_p000031(string oid,string tag, List<string> oids, List<string> values)
        {
            try
            {
                List<string> entries = oid.Split('?').ToList();
                string pp_out = "";
                for(int i =0;i<entries.Count;i++)
                {
                    pp_out = getValueString_p000041(entries[i], tag, oids, values);
                    if(checkifnull(pp_out)!="" &&checkifnull(pp_out)!=PP_NA && checkifnull(pp_out) !="0" && checkifnull(pp_out)!="-9")
                    {
                        return pp_out;
                    }
                }
                return pp_out;
            }
            catch(Exception e1)
            {

            }
            return "";
        }

        /// <summary>
        /// The text before the first '[' is resolved, and any bracket part maps that result through
        /// comma-separated cases of the form "key?x?result". The first case whose key resolves to
        /// the same text returns its resolved result; the middle part is unused. Cases without
        /// exactly three parts are skipped. With value "1", "1.1[1?x?fOn,0?x?fOff]" gives "On".
        /// </summary>
        string getValueString_p000021(string oid, string tag,List<string> oids,List<string> values)
        {
            bool convert_true_false = false;
            if (oid.Length >=1)
            {
                if(oid[0]=='c')
                {
                    oid = oid.Remove(0, 1);
                    convert_true_false = true;
                }
            }
            List<string> ppequation = new List<string>();
            string tmp = "";
            // Everything from the first '[' onward becomes the second element. Without a '[' the
            // whole text is the only element, and an empty oid leaves the list empty, giving an
            // empty result.
            for(int i =0;i<oid.Length;i++)
            {
                if (oid[i]=='[')
                {
                    ppequation.Add(tmp);
                    tmp = "";
                    for (int j = i; j < oid.Length; j++)
                    {
                        tmp += oid[j];
                    }
                    if(tmp=="")
                    {
                        break;
                    }
                    ppequation.Add(tmp);
                    tmp = "";
                    break;
                }
                tmp += oid[i];
            }
            //no equation
            if (tmp!="" && ppequation.Count==0)
            {
                ppequation.Add(oid);
            }
            string dataone = "";
            string equation = "";
            if (ppequation.Count>0)
            {
                dataone = getValueString_p000031(ppequation[0], tag,oids,values);
            }
            if (ppequation.Count > 1)
            {
                equation = innerSubString(ppequation[1], "[", "]");
                if(checkifnull(equation)!="")
                {
                    var pp_sub_eq = equation.Split(',').ToList();
                    for(int q = 0; q <pp_sub_eq.Count;q++)
                    {
                        var case_parts = pp_sub_eq[q].Split('?').ToList();
                        if(case_parts.Count==3)
                        { 
                            if (getValueString_p000031(case_parts[0],tag, oids, values)==dataone)
                            {
                                return getValueString_p000031(case_parts[2], tag, oids, values);
                            }
                        }
                    }
                }
            }
            if(convert_true_false)
            {
                try
                {
                    // The "1.0*" prefix gives the expression a floating-point first operand:
                    // "30/60*100" is computed as "1.0*30/60*100", giving 50.
                    dataone = "1.0*" + dataone;
                    dataone = Eval(dataone).ToString();
                }
                catch (Exception exception)
                {
                    string pp_type_of_exception = exception.Message;
                    // An operand that resolved to "NA" appears in the expression as a column name,
                    // so this message marks a missing value. The "-9" it returns is skipped by
                    // getValueString_p000031.
                    if (pp_type_of_exception == "Cannot find column [NA].")
                    {  
                        return "-9";
                    }
                    else if (exception is DivideByZeroException)
                    {
                        return "0";
                    }
                    return "-9";
                }
   
            }
            return dataone;
        }

        /// <summary>
        /// Parts separated by '!' have their non-empty results joined with commas. No comma is
        /// added when the text so far already ends with one.
        /// </summary>
        string getValueString_p000012(string oid, string tag,List<string> oids,List<string> values)
        {
            List<string> parts = oid.Split('!').ToList();
            string oidvalues = "";
            for(int i =0 ;i< parts.Count;i++)
            {
                string part_value = getValueString_p000021(parts[i], tag, oids, values);
                if (checkifnull(part_value) != "")
                {
                    if (checkifnull(oidvalues) != "" && !oidvalues.EndsWith(","))
                    {
                        oidvalues += ",";
                    }
                    oidvalues += part_value;
                }
            }
            return oidvalues;
        }

        /// <summary>
        /// Parts separated by '=' are concatenated with no separator, so "f1=f2" gives "12". An
        /// empty part, as from a leading '=', adds nothing.
        /// </summary>
        string getValueString_p000011(string oid, string tag, List<string> oids, List<string> values)
        {
            List<string> parts = oid.Split('=').ToList();
            string oidvalues = "";
            for (int i = 0; i < parts.Count; i++)
            {
                oidvalues += getValueString_p000012(parts[i], tag, oids, values);
            }
            return oidvalues;
        }

        /// <summary>
        /// ext1[i] is the expression for tags[i], and the result holds one string per ext1 entry in
        /// the same order. Null and "false" entries are overwritten with an empty string in the
        /// caller's list. Any per-entry exception, including a tags list that is too short, yields
        /// an empty string for that entry. A null ext1 gives an empty list.
        /// </summary>
        public List<string> getDataPPSV1(List<string> tags,List<string> ext1, List<string> ext2, List<string> oids, List<string> values)
        {
            try
            {

                List<string> pp_out = new List<string>();
                for (int i = 0; i < ext1.Count; i++)
                {
                    if (ext1[i] == null)
                    {
                        ext1[i] = "";
                    }
                    if (ext1[i] == "false")
                    {
                        ext1[i] = "";
                    }
                    if (ext1[i] != "")
                    {
                        ext1[i].Trim();
                    }
                    if (ext1[i] != "")
                    {
                        try
                        {
                            pp_out.Add(getValueString_p000011(ext1[i].Trim(), tags[i].Trim(), oids, values));
                        }
                        catch (Exception p9)
                        {
                            pp_out.Add("");
                        }
                    }
                    else
                    {
                        pp_out.Add("");
                    }
                }
                return pp_out;
            }
            catch
            {

            }
            return new List<string>();
        }
    }
}
