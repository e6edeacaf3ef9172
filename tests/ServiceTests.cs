using System;
using System.Net;
using System.Text;
using Xunit;

/// <summary>
/// The local service as the program's start runs it, on loopback, with the game's stand-in running.
/// </summary>
public sealed class RunningService : IDisposable {
    private readonly TestGame Game = new TestGame();

    public RunningService() {
        // The fixture expects Start to return null when the service comes up.
        Assert.Null(NativeHost.Start());
    }

    public void Dispose() {
        NativeHost.Stop();
        Game.Dispose();
    }
}

public class ServiceTests : IClassFixture<RunningService> {
    private static string Get(string route, out string contentType) {
        using (var client = new WebClient { Encoding = Encoding.UTF8 }) {
            // For "/", trimming leaves an empty route, so the page is fetched from ServerUrl
            // itself.
            var body = client.DownloadString(NativeHost.ServerUrl + route.TrimStart('/'));
            contentType = client.ResponseHeaders["Content-Type"];
            return body;
        }
    }

    private static void AssertAnswers(string route, string json) {
        string contentType;
        Assert.Equal(json, Get(route, out contentType));
        Assert.Equal("application/json; charset=utf-8", contentType);
    }

    [Fact]
    public void SnapshotRoute() {
        AssertAnswers("/api/snapshot", M1SchemaReader.SnapshotJson());
    }

    [Fact]
    public void TablesRoute() {
        AssertAnswers("/api/tables", M1SchemaReader.TablesJson());
    }

    [Fact]
    public void EquipFieldRoute() {
        AssertAnswers("/api/ui/equip-field", M1SchemaReader.UiEquipFieldJson());
    }

    [Fact]
    public void TreeRouteHandsOnTheDepthOrZero() {
        AssertAnswers("/api/ui/tree?depth=1", M1SchemaReader.UiTreeJson(1));
        // A depth that is not a number, such as "deep", is expected to be answered as depth 0.
        AssertAnswers("/api/ui/tree?depth=deep", M1SchemaReader.UiTreeJson(0));
    }

    [Fact]
    public void TalentRouteHandsOnThePanelOrRoot() {
        AssertAnswers("/api/ui/talent?depth=2&panel=talentRoot", M1SchemaReader.UiTreeJsonTalent(2, "talentRoot"));
        // With no query, the expected answer uses depth 0 and panel "root".
        AssertAnswers("/api/ui/talent", M1SchemaReader.UiTreeJsonTalent(0, "root"));
    }

    [Fact]
    public void PageIsServedAtTheRoot() {
        string contentType;
        var page = Get("/", out contentType);
        Assert.Equal("text/html; charset=utf-8", contentType);
        Assert.Contains("fetch(\"/api/snapshot\")", page);
        foreach (var route in new[] { "/api/tables", "/api/ui/equip-field", "/api/ui/tree", "/api/ui/talent" }) {
            Assert.Contains("data-url=\"" + route, page);
        }
    }

    [Fact]
    public void AnyOtherPathIsNotFound() {
        string contentType;
        var error = Assert.Throws<WebException>(() => Get("/api/heroes", out contentType));
        // WebClient throws a WebException on a 404, and its Response carries the status code.
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
    }
}
