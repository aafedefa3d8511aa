/*
 * Pins down CPCALib.Date arithmetic and comparison, and the JSON shape of the IPP request types.
 * The date tests build values through the Abs and Rel helpers and check results against DateTime,
 * including leap days and year ends. The IPP test checks property names, defaults and the numeric
 * enum value.
 */
using System.Text.Json;
using Client;
using CPCALib;
using Xunit;

namespace DCA.Tests;

// CPCALib.Date: absolute dates (year, month, day, day of the week Monday=1..Sunday=7), relative dates (0-31 days) and unknown
public class CpcaDateTests
{
    static Date Abs(int year, int month, int day)
    {
        var d = new Date();
        d.setAbsolutely(year, month, day);
        return d;
    }

    static Date Rel(int days)
    {
        var d = new Date();
        d.setRelatively(days);
        return d;
    }

    [Fact]
    public void Holds_absolute_relative_and_unknown_dates()
    {
        var d = Abs(2024, 2, 29);
        // 29 February 2024 is a Thursday, so getWeek gives 4 when Monday is 1.
        Assert.Equal((2024, 2, 29, 4), (d.getYear(), d.getMonth(), d.getDate(), d.getWeek()));
        Assert.Equal((true, false, false), (d.isAbsolutely(), d.isRelatively(), d.isUnknown()));
        var r = Rel(10);
        // A relative date has no day of month or weekday, and both read as 0.
        Assert.Equal((10, 0, 0), (r.getRelatively(), r.getDate(), r.getWeek()));
        Assert.Equal((false, true, false), (r.isAbsolutely(), r.isRelatively(), r.isUnknown()));
        Assert.True(new Date().isUnknown());
        d.setUnknown();
        Assert.Equal((true, false, false, 0), (d.isUnknown(), d.isRelatively(), d.isAbsolutely(), d.getMonth()));
    }

    [Theory]
    [InlineData(2024, 1, 30, 5, 2024, 2, 4)]
    [InlineData(2024, 12, 30, 5, 2025, 1, 4)]
    [InlineData(2024, 1, 3, -5, 2023, 12, 29)]
    [InlineData(2024, 3, 1, -1, 2024, 2, 29)]
    [InlineData(2023, 3, 1, -1, 2023, 2, 28)]
    [InlineData(2048, 12, 30, 5, 2049, 1, 4)]
    public void Add_and_sub_move_across_month_and_year_ends(int year, int month, int day, int days, int toYear, int toMonth, int toDay)
    {
        var d = Abs(year, month, day);
        // Absolute add and sub return false in every case here, even when the year changes.
        // Negative day counts go through sub with the positive amount.
        Assert.False(days > 0 ? d.add(Rel(days)) : d.sub(Rel(-days)));
        var expected = new DateTime(toYear, toMonth, toDay);
        // DayOfWeek counts Sunday as 0, so (d + 6) % 7 + 1 maps Sunday to 7 and Monday to 1.
        Assert.Equal((toYear, toMonth, toDay, ((int)expected.DayOfWeek + 6) % 7 + 1), (d.getYear(), d.getMonth(), d.getDate(), d.getWeek()));
    }

    [Fact]
    public void CreateNormality_carries_whole_years_of_months()
    {
        // Month 24 is carried as one whole year, giving December 2025, not January 2026.
        var d = Date.createNormality(2024, 24, 1);
        Assert.Equal((2025, 12, 1), (d.getYear(), d.getMonth(), d.getDate()));
    }

    [Fact]
    public void Relative_add_and_sub_wrap_at_31_days()
    {
        var r = Rel(10);
        Assert.False(r.add(Rel(5)));
        Assert.Equal(15, r.getRelatively());
        // 15 + 20 = 35 wraps to 4 and returns true; then 4 - 9 = -5 wraps to 26.
        Assert.True(r.add(Rel(20)));
        Assert.Equal(4, r.getRelatively());
        Assert.True(r.sub(Rel(9)));
        Assert.Equal(26, r.getRelatively());
    }

    [Fact]
    public void Compare_orders_dates_of_the_same_kind()
    {
        Assert.Equal(-1, Abs(2023, 12, 31).compare(Abs(2024, 1, 1)));
        Assert.Equal(0, Abs(2024, 1, 1).compare(Abs(2024, 1, 1)));
        Assert.Equal(1, Abs(2024, 2, 1).compare(Abs(2024, 1, 31)));
        Assert.Equal(-1, Rel(3).compare(Rel(5)));
        // Absolute and relative dates can't be compared; either order throws ArithmeticException.
        Assert.Throws<ArithmeticException>(() => Abs(2024, 1, 1).compare(Rel(5)));
        Assert.Throws<ArithmeticException>(() => Rel(5).compare(Abs(2024, 1, 1)));
    }

    [Fact]
    public void Bad_dates_and_operands_throw()
    {
        Assert.Throws<ArgumentException>(() => Abs(2023, 2, 29));
        Assert.Throws<ArgumentException>(() => Abs(2024, 13, 1));
        Assert.Throws<ArgumentException>(() => Rel(32));
        Assert.Throws<ArgumentException>(() => Rel(-1));
        Assert.Throws<ArithmeticException>(() => Abs(2024, 1, 1).add(Abs(2024, 1, 1)));
        Assert.Throws<ArithmeticException>(() => Rel(1).sub(Abs(2024, 1, 1)));
        // Assert.Throws matches the exact type, so getYear on an unknown date throws a plain
        // Exception.
        Assert.Throws<Exception>(() => new Date().getYear());
    }
}

public class IppRequestTests
{
    [Fact]
    public void Json_uses_the_snake_case_body_names()
    {
        // Only Username and FilePath are set. The others keep their defaults, Password is written
        // as null, and IppMethod is written as the number 0.
        string json = JsonSerializer.Serialize(new IppRequest { RequestBody = new IppRequestBody { Username = "u", FilePath = "/tmp/a.pdf" } });
        Assert.Equal("{\"RequestBody\":{\"Username\":\"u\",\"Password\":null,\"file_path\":\"/tmp/a.pdf\",\"document_name\":\"Untitled Document\","
            + "\"data\":\"\",\"job_name\":\"Untitled Job\"},\"IppMethod\":0}", json);
        // job_name is absent from the JSON, so JobName keeps its default, Untitled Job.
        var body = JsonSerializer.Deserialize<IppRequestBody>("{\"file_path\":\"f\",\"document_name\":\"n\",\"data\":\"d\"}");
        Assert.Equal(("f", "n", "d", "Untitled Job"), (body.FilePath, body.DocumentName, body.Data, body.JobName));
    }
}
