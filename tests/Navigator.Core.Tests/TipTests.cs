/*
 * Exercises the per-Vendor vision request and reply helpers and the Advice parser, which turns a
 * model's text into a tip, a map flag and pins. Vision.Create builds a POST that carries the key
 * and the image. Vision.Read pulls the text and token Usage out of a vendor-specific reply, and
 * Advice.Parse then validates and clamps what that text holds.
 */
using System.Text.Json;

namespace Navigator.Core.Tests;

public class TipTests
{
    static readonly byte[] Jpeg = [1, 2, 3];   // "AQID" in base64

    [Fact]
    public async Task Gemini_request_reply_and_advice_make_a_priced_tip()
    {
        using var request = Vision.Create(Vendor.Gemini, "k", Jpeg, true);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("k", request.Headers.GetValues("x-goog-api-key").Single());
        Assert.Contains("\"AQID\"", await request.Content!.ReadAsStringAsync());

        string advice = """{"tip":" Go north ","map":true,"pins":[{"kind":"team","name":" Alex ","x":500,"y":250}]}""";
        // The reply mimics Gemini's shape with two text parts, and Read must return the advice
        // part rather than the leading one.
        string body = JsonSerializer.Serialize(new
        {
            candidates = new[] { new { content = new { parts = new[] { new { text = "thinking" }, new { text = advice } } } } },
            usageMetadata = new { promptTokenCount = 1_000_000, totalTokenCount = 1_200_000 }
        });
        var (text, usage) = Vision.Read(Vendor.Gemini, body);
        Assert.Equal(0.55m, usage.EstimatedUsd);
        // Parse trims the tip and the names, and turns pin coordinates on a 0 to 1000 scale into
        // fractions, so 500 and 250 become .5 and .25.
        var tip = Advice.Parse(text);
        Assert.Equal(("Go north", true), (tip.Tip, tip.Map));
        Assert.Equal([new Pin("team", "Alex", .5, .25)], tip.Pins);
    }

    [Theory]
    [InlineData(Vendor.OpenAI, "Authorization", "Bearer k", "data:image/jpeg;base64,AQID")]
    [InlineData(Vendor.Claude, "x-api-key", "k", "\"AQID\"")]
    public async Task Each_service_gets_its_key_header_and_the_image(Vendor vendor, string header, string value, string image)
    {
        using var request = Vision.Create(vendor, "k", Jpeg, false);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(value, request.Headers.GetValues(header).Single());
        Assert.Contains(image, await request.Content!.ReadAsStringAsync());
    }

    [Theory]
    [InlineData(Vendor.OpenAI, """{"choices":[{"message":{"content":"tip"}}],"usage":{"prompt_tokens":1000000,"completion_tokens":1000000}}""", 2.0)]
    [InlineData(Vendor.Claude, """{"content":[{"text":"tip"}],"usage":{"input_tokens":1000000,"output_tokens":1000000}}""", 6.0)]
    public void Each_reply_shape_gives_text_and_usage_at_its_rates(Vendor vendor, string body, double usd)
    {
        var (text, usage) = Vision.Read(vendor, body);
        Assert.Equal(("tip", new Usage(vendor, 1_000_000, 1_000_000)), (text, usage));
        Assert.Equal((decimal)usd, usage.EstimatedUsd);
    }

    [Fact]
    public void A_reply_without_usage_throws() =>
        Assert.Throws<KeyNotFoundException>(() => Vision.Read(Vendor.Claude, """{"content":[{"text":"tip"}]}"""));

    [Theory]
    [InlineData("  Go north.  ", "Go north.")]                                          // plain text
    [InlineData("""{"tip":"Go north.","map":true,"pins":[{"kind":}]}""", "Go north.")]  // malformed after the tip
    public void Text_that_is_not_valid_json_still_gives_a_tip(string raw, string tip)
    {
        // Both cases fall back to a plain tip: map stays false and no pins are kept, even when the
        // broken JSON held them.
        var advice = Advice.Parse(raw);
        Assert.Equal((tip, false, 0), (advice.Tip, advice.Map, advice.Pins.Count));
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("""{"tip":" ","map":true}""")]
    public void Blank_text_or_a_blank_tip_throws(string raw) =>
        Assert.Throws<FormatException>(() => Advice.Parse(raw));

    [Fact]
    public void Only_pins_with_an_allowed_kind_a_name_and_both_coordinates_in_range_are_kept()
    {
        var advice = Advice.Parse("""
            {"tip":"t","pins":[{"kind":"enemy","name":"A","x":1,"y":1},{"kind":"poi","name":"B","x":1001,"y":1},
            {"kind":"poi","name":"C","x":1},{"kind":"poi","name":" ","x":1,"y":1},"D",
            {"kind":1,"name":"F","x":1,"y":1},{"kind":"poi","name":{},"x":1,"y":1},{"kind":"resource","name":"E","x":0,"y":1000}]}
            """);
        // The pins are rejected in order for kind enemy, x 1001, a missing y, a blank name, a bare
        // string, a numeric kind and an object name. E survives, which shows that 0 and 1000 are
        // both accepted and map to 0 and 1.
        Assert.Equal([new Pin("resource", "E", 0, 1)], advice.Pins);
    }

    [Fact]
    public void Pins_stop_at_twelve_and_names_at_22_characters()
    {
        string pin = """{"kind":"poi","name":"ABCDEFGHIJKLMNOPQRSTUVWXYZ","x":1,"y":1}""";
        // Thirteen identical pins with a 26-letter name go in; the extra pin is dropped and each
        // name is cut to its first 22 letters.
        var advice = Advice.Parse("{\"tip\":\"t\",\"pins\":[" + string.Join(",", Enumerable.Repeat(pin, 13)) + "]}");
        Assert.Equal(12, advice.Pins.Count);
        Assert.All(advice.Pins, p => Assert.Equal("ABCDEFGHIJKLMNOPQRSTUV", p.Name));
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("\"true\"", false)]
    public void Map_is_set_only_by_json_true(string value, bool map) =>
        Assert.Equal(map, Advice.Parse("{\"tip\":\"t\",\"map\":" + value + "}").Map);
}
