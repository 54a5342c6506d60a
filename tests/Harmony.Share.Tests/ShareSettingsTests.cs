/*
 * Tests ShareSettings: how FromJson normalises the update channel and fails on broken JSON, how
 * notification light events are read and bounded, and which desktop frame rate is resolved.
 */
using System.Text.Json;
using Xunit;

namespace Harmony.Share.Tests;

public sealed class ShareSettingsTests
{
    /// <summary>
    /// The channel is trimmed and lower-cased; an unknown name or null falls back to stable.
    /// </summary>
    [Theory]
    [InlineData("\"DEV\"", "dev")]
    [InlineData("\" dev \"", "dev")]
    [InlineData("\"beta\"", "stable")]
    [InlineData("null", "stable")]
    public void FromJsonReadsTheFileAndNormalisesTheChannel(string channel, string expected)
    {
        var settings = ShareSettings.FromJson($"{{\"Hotkey\":\"Ctrl+K\",\"UpdateChannel\":{channel}}}");

        Assert.Equal("Ctrl+K", settings.Hotkey);
        Assert.Equal(expected, settings.UpdateChannel);
    }

    [Theory]
    [InlineData("{\"Hotkey\":")]
    [InlineData("{\"Hotkey\":5}")]
    public void FromJsonThrowsOnABrokenFile(string json) =>
        Assert.ThrowsAny<JsonException>(() => ShareSettings.FromJson(json));

    /// <summary>
    /// A root that is not an object returns the very same fallback instance.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("null")]
    public void LightEventsKeepTheFallbackUnlessGivenAnObject(string json)
    {
        var fallback = new Dictionary<string, NotificationLight>();
        Assert.Same(fallback, ShareSettings.ReadNotificationLightEvents(JsonDocument.Parse(json).RootElement, fallback));
    }

    [Fact]
    public void LightEventsAreBoundedAndNormalised()
    {
        // Intensity 5 rises to 10, 250 falls to 100 and 55.6 rounds to 56; a string intensity or a
        // missing field keeps 100. Only a six-digit colour is kept, upper-cased, while red, #12345
        // and 7 give an empty colour. A non-boolean enabled keeps true. Names keep their case, and
        // bad-name, x1, the 33-letter name and the non-object skip are dropped.
        var json = """
            {"message":{"enabled":false,"color":"#a1b2c3","intensity":5},
             "Call":{"Enabled":false,"Color":"red","Intensity":250},
             "join":{"enabled":0,"color":"#12345","intensity":55.6},
             "leave":{"color":7,"intensity":"50"},
             "bad-name":{}, "x1":{}, "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA":{}, "skip":5}
            """;
        var lights = ShareSettings.ReadNotificationLightEvents(JsonDocument.Parse(json).RootElement, null)!;

        Assert.Equal(["Call", "join", "leave", "message"], lights.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(new NotificationLight(false, "#A1B2C3", 10), lights["message"]);
        Assert.Equal(new NotificationLight(false, "", 100), lights["Call"]);
        Assert.Equal(new NotificationLight(true, "", 56), lights["join"]);
        Assert.Equal(new NotificationLight(true, "", 100), lights["leave"]);

        // Builds forty distinct names from e plus two letters (for example, i = 27 gives ebb), and
        // only 32 of them are kept.
        var many = "{" + string.Join(",", Enumerable.Range(0, 40).Select(i => $"\"e{(char)('a' + i % 26)}{(char)('a' + i / 26)}\":{{}}")) + "}";
        Assert.Equal(32, ShareSettings.ReadNotificationLightEvents(JsonDocument.Parse(many).RootElement, null)!.Count);
    }

    /// <summary>
    /// Cases: the rates 15, 60 and 144 are kept; 120 with source matching becomes 144; 144 with the
    /// legacy flag and prefer 60 becomes 60; and 0 gives 30.
    /// </summary>
    [Theory]
    [InlineData(15, null, false, false, 15)]
    [InlineData(60, false, false, false, 60)]
    [InlineData(144, true, false, false, 144)]
    [InlineData(144, null, true, false, 144)]
    [InlineData(144, false, true, true, 60)]
    [InlineData(0, false, false, false, 30)]
    [InlineData(120, true, false, false, 144)]
    public void DesktopFrameRateKeepsSupportedRatesElsePreferred(int requested, bool? sourceMatched, bool legacy120, bool prefer60, int expected)
    {
        var settings = new ShareSettings(Prefer60Fps: prefer60, SourceMatchedFrameRate: sourceMatched, Experimental120Fps: legacy120);
        Assert.Equal(expected, settings.ResolveDesktopFrameRate(requested));
    }
}
