/*
 * Checks how getDataPPSV1 evaluates one expression against a fixed walk. Walk alternates oid and
 * value. Get splits it by even and odd index into the two parallel lists getDataPPSV1 takes,
 * passes one tag with one expression and an empty third entry, and returns the single result. The
 * tests cover arithmetic with c, fallback with '?', joining with '!' and '=', value maps in
 * brackets, numbered oid walks, value prefixes and the '@' index lookup.
 */
using dca_lib;
using Xunit;

namespace DCA.Tests;

// data_fetch_code.getDataPPSV1: the OID expression language over one walk (oids with their values)
public class OidExpressionTests
{
    /// <summary>
    /// The values include an empty one at 2.1, a zero at 1.3, a negative at 1.7 and the text "2*3"
    /// at 1.8. The numbered oids 2.x and 3.x are used by the counter suffixes and by '@'.
    /// </summary>
    static readonly string[] Walk =
    {
        "1.1", "50", "1.2", "200", "1.3", "0", "1.4", " Ready\0 ", "1.5", "true", "1.6", "AB CD", "1.7", "-3", "1.8", "2*3",
        "2.0", "5", "2.1", "", "2.2", "7", "3.0", "cyan", "3.1", "black", "3.2", "magenta", "4.1", "80",
        "5.1", "6F 01 04 00 00 17 70 70 01 04 00 00 0F A0 7B 01 04 00 00 0B B8",
    };

    static string Get(string expression, string tag = "PP1")
    {
        var oids = Walk.Where((_, i) => i % 2 == 0).ToList();
        var values = Walk.Where((_, i) => i % 2 == 1).ToList();
        return new data_fetch_code().getDataPPSV1(new List<string> { tag }, new List<string> { expression }, new List<string> { "" }, oids, values)[0];
    }

    [Fact]
    public void Reads_one_value_per_expression_and_blanks_empty_ones()
    {
        // Surrounding spaces in an expression are ignored. Null and "false" give "", and an oid
        // missing from the walk gives "NA".
        var result = new data_fetch_code().getDataPPSV1(new List<string> { "A", "B", "C", "D" }, new List<string> { " 1.1 ", null, "false", "9.9" },
            new List<string> { "", "", "", "" }, new List<string> { "1.1" }, new List<string> { "50" });
        Assert.Equal(new[] { "50", "", "", "NA" }, result);
    }

    [Fact]
    public void Operators_are_kept_as_text_unless_c_evaluates_them()
    {
        // Without c, the values are substituted and the minus stays as text, giving "200-50".
        Assert.Equal("200-50", Get("1.2-1.1"));
        // With c the expression is computed: 200-50 is 150. On the next line, 50/200*100 is 25. A
        // missing oid under c gives -9, and dividing by the zero at 1.3 gives 0.
        Assert.Equal("150", Get("c1.2-1.1"));
        Assert.Equal("25", Get("c1.1/1.2*100"));
        Assert.Equal("-9", Get("c9.9"));
        Assert.Equal("0", Get("c1.1/1.3"));
        // f takes literal text, and the backslash keeps the minus from acting as an operator.
        Assert.Equal("3-4", Get("f3\\-4"));
    }

    [Fact]
    public void Toner_percentage_tags_keep_a_negative_or_missing_level()
    {
        // -3/200*100 is -1.5 for an ordinary tag. PPBkp keeps the raw -3 instead. A missing value
        // gives -9, except for PPCyp, where it gives 0.
        Assert.Equal("-1.5", Get("c1.7/1.2*100"));
        Assert.Equal("-3", Get("c1.7/1.2*100", "PPBkp"));
        Assert.Equal("-9", Get("c9.9/1.2*100"));
        Assert.Equal("0", Get("c9.9/1.2*100", "PPCyp"));
        Assert.Equal("-400", Get("c1.2/1.7*100", "PPBkp"));
    }

    [Fact]
    public void Question_mark_takes_the_first_usable_value_else_the_last()
    {
        // 9.9 is missing and 1.3 holds 0, so 1.1 with 50 is taken. When no alternative is usable,
        // as on the next line, the last one is returned. A c alternative is computed, so "2*3"
        // yields 6.
        Assert.Equal("50", Get("9.9?1.3?1.1"));
        Assert.Equal("0", Get("9.9?1.3"));
        Assert.Equal("6", Get("9.9?c1.8"));
    }

    [Fact]
    public void Bang_joins_with_commas_and_equals_concatenates()
    {
        // A missing oid in a '!' list still yields "NA", while an empty slot between two '!' is
        // dropped. '=' binds tighter, so 1.2=1.1 forms "20050" before the comma join.
        Assert.Equal("50,NA,200", Get("1.1!9.9!1.2"));
        Assert.Equal("50,200", Get("1.1!!1.2"));
        Assert.Equal("50200", Get("1.1=1.2"));
        Assert.Equal("50,20050", Get("1.1!1.2=1.1"));
    }

    [Fact]
    public void Brackets_map_a_value_to_another()
    {
        // Each entry reads value?x?result. 1.3 holds 0, so the literal "Idle" is taken. 50 maps to
        // the value of 1.2. When no entry matches, the original value is kept.
        Assert.Equal("Idle", Get("1.3[0?x?fIdle,50?x?fBusy]"));
        Assert.Equal("200", Get("1.1[0?x?fIdle,50?x?1.2]"));
        Assert.Equal("50", Get("1.1[0?x?fIdle]"));
    }

    /// <summary>
    /// The numbered oids hold 5, "" and 7, with no 2.3. s and a list the values with the blank and
    /// "NA" kept, while l and n list only 5 and 7. k and m join with '+', and c in front of m sums
    /// them to 12. c3c gives 2, the number of non-blank values, and a bare c gives "".
    /// </summary>
    [Theory]
    [InlineData("2.c3c", "2")]
    [InlineData("2.s3s", "5,,7,NA")]
    [InlineData("2.l3l", "5,7")]
    [InlineData("2.n", "5,7")]
    [InlineData("2.a3a", "5,,7,NA")]
    [InlineData("2.k3k", "5++7+NA")]
    [InlineData("2.m3m", "5+7")]
    [InlineData("c2.m3m", "12")]
    [InlineData("2.c", "")]
    public void Counter_suffix_walks_numbered_oids(string expression, string expected)
    {
        Assert.Equal(expected, Get(expression));
    }

    [Fact]
    public void Prefixes_transform_the_value()
    {
        // m turns a missing value into "true", "true" into "", and 0 into 1, and leaves 50 as it
        // is. i turns a missing value into 0.
        Assert.Equal("true", Get("m9.9"));
        Assert.Equal("", Get("m1.5"));
        Assert.Equal("1", Get("m1.3"));
        Assert.Equal("50", Get("m1.1"));
        Assert.Equal("0", Get("i9.9"));
        // t trims the spaces and the NUL. h lowercases and drops the spaces. bx on a value that is
        // not hex gives "NA".
        Assert.Equal("Ready", Get("t1.4"));
        Assert.Equal("abcd", Get("h1.6"));
        Assert.Equal("NA", Get("bx1.1"));
        Assert.Equal("-400", Get("bb1.1"));
        Assert.Equal(("60", "40", "30"), (Get("bb5.1"), Get("bc5.1"), Get("bn5.1")));
    }

    [Fact]
    public void At_list_picks_the_value_at_the_index_of_a_name()
    {
        // 3.s2s lists 3.0 to 3.2, cyan, black and magenta. black sits at index 1, so 4.d reads
        // 4.1, which is 80. The name yellow is not in the list, so the result is "".
        Assert.Equal("80", Get("@3.s2s|fblack|4.d"));
        Assert.Equal("", Get("@3.s2s|fyellow|4.d"));
    }
}
