/*
 * Checks Json. Parse turns text into ordered dictionaries, lists, doubles, strings, bools and
 * null, and Write turns any dictionary or sequence into one compact line with invariant numbers.
 * Text from Pretty parses back to the same value. Bad input makes Parse throw FormatException and
 * TryParse return false. The path helpers Str, Num, Arr and Bool return null or false instead of
 * throwing.
 */
using System.Globalization;
using Elvabex.Core;
using Xunit;

namespace Elvabex.Tests;

/// <summary>Json: plain values in, one line out, and the paths that read them.</summary>
public class JsonTests
{
    [Fact]
    public void Round_trip_keeps_values_escapes_key_order_and_a_null_key()
    {
        var text = " { \"z\" : 1, \"a\": [ -2.5, 1e3, { \"s\": \"q\\\"\\\\\\n\\t\\u05d0\\/\\u0001\" } ],"
                 + """ "t": true, "f": false, "n": null } """;
        var v = Json.Parse(text);

        var o = Assert.IsType<Dictionary<string, object>>(v);
        // Keys come back in the order of the text, and a key whose value is null is kept.
        Assert.Equal(new[] { "z", "a", "t", "f", "n" }, o.Keys);
        Assert.True(o.ContainsKey("n"));
        // A whole number such as 1 is parsed as a double.
        Assert.IsType<double>(o["z"]);
        Assert.Equal("q\"\\\n\tא/\u0001", Json.Str(Json.Arr(v, "a")![2], "s"));
        var line = "{\"z\":1,\"a\":[-2.5,1000,{\"s\":\"q\\\"\\\\\\n\\tא/\\u0001\"}],\"t\":true,\"f\":false,\"n\":null}";
        Assert.Equal(line, Json.Write(v));
        Assert.Equal(line, Json.Write(Json.Parse(Json.Pretty(v))));
    }

    [Fact]
    public void Write_takes_any_dictionary_and_sequence_with_invariant_numbers()
    {
        var was = CultureInfo.CurrentCulture;
        // de-DE writes 0.5 as "0,5"; Write must ignore the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var v = Json.Obj(new object[] { "ints", new[] { 1, 2 }, "d", 0.5, "nan", double.NaN, "s", "x" });
            // An int array is written as a list, and NaN, which has no JSON form, becomes null.
            Assert.Equal("""{"ints":[1,2],"d":0.5,"nan":null,"s":"x"}""", Json.Write(v));
        }
        finally { CultureInfo.CurrentCulture = was; }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("""{"a":1,}""")]
    [InlineData("""{"a" 1}""")]
    [InlineData("""{"a":1 "b":2}""")]
    [InlineData("[1 2]")]
    [InlineData("\"open")]
    [InlineData("\"\\u12\"")]
    [InlineData("tru")]
    [InlineData("1 2")]
    public void Parse_throws_FormatException_on_anything_but_one_value(string? text)
    {
        Assert.Throws<FormatException>(() => Json.Parse(text!));
        // TryParse rejects the same inputs without throwing and leaves the value null.
        Assert.False(Json.TryParse(text!, out var v));
        Assert.Null(v);
    }

    [Fact]
    public void Paths_give_null_or_false_where_the_value_is_missing_or_of_another_kind()
    {
        var v = Json.Parse("""{"a":{"s":"x","n":2,"e":[],"b":"true"}}""");

        Assert.Equal("x", Json.Str(v, "a", "s"));
        Assert.Null(Json.Str(v, "a", "missing"));
        Assert.Null(Json.Str(v, "a", "s", "deeper"));      // a string on the way
        Assert.Null(Json.Str("x", "s"));                      // the value itself a string
        Assert.Null(Json.Str(v, "a", "n"));                   // not a string
        Assert.Equal(2, Json.Num(v, "a", "n"));
        Assert.Null(Json.Num(v, "a", "s"));
        Assert.Equal(3, Json.Num(Json.Obj("i", 3), "i"));     // an int put in by code
        Assert.Empty(Json.Arr(v, "a", "e")!);
        Assert.Null(Json.Arr(v, "a", "none"));
        Assert.False(Json.Bool(v, "a", "b"));                 // the text "true" is not true
        Assert.False(Json.Bool(v, "a", "none"));
    }
}
