/*
 * Checks library helpers in memory, with no server. It covers how SqlFilter serialises, how
 * milliseconds and spreadsheet-style letters are formatted, how double-bracket templates are
 * filled from a record, how JSON values turn into text, and how many times the retry helpers try.
 */
using System.Text.Json;
using CrmCsvImporterLibrary;
using RestNet.Core;
using RestNet.DataObjects;

namespace CrmCsvImporter.Tests;

/// <summary>
/// The rules the library's jobs rest on: filter shapes, text conversions and the retry give-up.
/// </summary>
public class LibraryRuleTests
{
    [Fact]
    public void SqlFilterNestsConditionsAsTheCrmReadsThem()
    {
        // Each condition becomes an object keyed by its operator, holding an array that starts
        // with the field name. And and Or nest their conditions, and a null value is written as
        // JSON null.
        var filter = SqlFilter.And(SqlFilter.Eq("status", 1), SqlFilter.In("id", ["4", "5"]), SqlFilter.Between("created", "a", "b"),
            SqlFilter.Or(SqlFilter.Ne("x", null!), SqlFilter.LessThan("n", "3"), SqlFilter.GreaterThan("n", "9")));

        Assert.Equal("{\"$and\":[{\"$eq\":[\"status\",1]},{\"$in\":[\"id\",[\"4\",\"5\"]]},{\"$between\":[\"created\",\"a\",\"b\"]}," +
                     "{\"$or\":[{\"$ne\":[\"x\",null]},{\"$lt\":[\"n\",\"3\"]},{\"$gt\":[\"n\",\"9\"]}]}]}",
            JsonSerializer.Serialize(filter));
    }

    /// <summary>
    /// For example, 3,723,400 ms is 1 h (3,600,000), 2 m (120,000) and 3.4 s. Once a larger unit is
    /// shown, zero smaller units still appear, as in "1h 0m 0.5s".
    /// </summary>
    [Theory]
    [InlineData(3_723_400, "1h 2m 3.4s")]
    [InlineData(3_600_500, "1h 0m 0.5s")]
    [InlineData(90_061_000, "1d 1h 1m 1.0s")]
    [InlineData(500, "0.5s")]
    public void MillisecondsReadAsTheLargestUnitDown(int milliseconds, string expected) =>
        Assert.Equal(expected, milliseconds.MillisecondsToReadableString());

    /// <summary>
    /// A null input starts at A. A carry rolls Z back to A on the left, and ZZ grows to AAA.
    /// </summary>
    [Theory]
    [InlineData(null, "A")]
    [InlineData("A", "B")]
    [InlineData("AZ", "BA")]
    [InlineData("ZZ", "AAA")]
    public void IncrementAlphabeticCountsLikeSpreadsheetColumns(string? input, string expected) =>
        Assert.Equal(expected, Helpers.IncrementAlphabetic(input!));

    [Fact]
    public void DoubleBracketsTakeTheRecordsFieldsWithEachSeparator()
    {
        // The field is stored as First_Name but matched from first_name, so the lookup ignores
        // case.
        var contact = new CrmObject { Module = Module.Contacts, Fields = { ["First_Name"] = "Ada", ["email"] = null! } };

        var text = Helpers.ReplaceDoubleBracketsWithCrmObjectData(
            "{{contacts.first_name}} {{contacts-first_name}} {{contacts:email}} {{accounts.first_name}}", contact);

        // '.', '-' and ':' all separate module and field. A null value becomes a bracketed note,
        // and a placeholder for another module is left as written.
        Assert.Equal("Ada Ada [null contacts.email] {{accounts.first_name}}", text);
    }

    [Fact]
    public void GetStringHelperKeepsRawJsonText()
    {
        var element = JsonDocument.Parse("{\"s\":\"x\",\"n\":1.50,\"t\":true,\"z\":null,\"o\":{\"a\":1},\"l\":[1,2]}").RootElement;

        // Numbers keep their raw text (1.50, not 1.5), objects and arrays come back as raw JSON,
        // and JSON null gives null.
        Assert.Equal(new[] { "x", "1.50", "true", null, "{\"a\":1}", "[1,2]" },
            element.EnumerateObject().Select(x => x.Value.GetStringHelper()).ToArray());
    }

    [Fact]
    public async Task RetryHelpersGiveUpAfterFiveTries()
    {
        var calls = 0;
        Func<int> failing = () => { calls++; throw new InvalidOperationException("down"); };

        Assert.Throws<InvalidOperationException>(() => Helpers.RetryCrmQueryUntilSuccessOrMaxRetries(failing));
        Assert.Throws<InvalidOperationException>(() => Helpers.RetryCrmQueryUntilSuccessOrMaxRetries(() => { failing(); }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Helpers.RetryCrmQueryUntilSuccessOrMaxRetries<int>(() => Task.FromResult(failing())));
        // Each of the three overloads calls the failing function five times before rethrowing, so
        // 3 × 5 = 15.
        Assert.Equal(15, calls);

        var attempts = 0;
        // The first two attempts throw and the third returns 3, so the helper must retry and
        // return that value.
        Assert.Equal(3, await Helpers.RetryCrmQueryUntilSuccessOrMaxRetries(() => Task.FromResult(++attempts < 3 ? throw new Exception() : attempts)));
    }
}
