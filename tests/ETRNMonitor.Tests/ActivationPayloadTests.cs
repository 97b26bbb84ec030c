using ETRNMonitor.Core.Notifications;

namespace ETRNMonitor.Tests;

public class ActivationPayloadTests
{
    private static readonly Guid Connection = Guid.Parse("3f2504e0-4f89-11d3-9a0c-0305e82c3301");

    [Fact]
    public void DocumentPayloadRoundTripsInBothForms()
    {
        var payload = NotificationActivationPayload.ForDocument(Connection, "doc 1&2", "ev-9");
        // The external id is percent-encoded, so the space becomes %20 and the ampersand %26 and
        // cannot split the query.
        Assert.Equal("etrn-activate/v1?connectionId=3f2504e0-4f89-11d3-9a0c-0305e82c3301&externalId=doc%201%262&eventId=ev-9", payload.Format());
        Assert.Equal(payload, NotificationActivationPayload.Parse(payload.Format()));
        // Parse also takes the protocol form wrapped in double quotes, as it can arrive on a
        // command line.
        Assert.Equal(payload, NotificationActivationPayload.Parse("\"" + payload.FormatProtocol() + "\""));
        Assert.Equal("etrn-activate://show", NotificationActivationPayload.ShowWindow.FormatProtocol());
        Assert.Equal("show", NotificationActivationPayload.ShowWindow.Format());
    }

    [Fact]
    public void ParseAcceptsShowFormsAndRejectsBadPayloads()
    {
        // An empty string, case differences and a bare scheme all mean "show the window", and
        // Parse returns the shared ShowWindow instance.
        foreach (var show in new[] { "", "\"SHOW\"", "etrn-activate://show", "ETRN-ACTIVATE:" })
            Assert.Same(NotificationActivationPayload.ShowWindow, NotificationActivationPayload.Parse(show));

        var id = Connection.ToString();
        // Rejected: a foreign scheme, a version tag in another case or number, an empty connection
        // id, an external id that decodes to blank, and no connection id.
        foreach (var bad in new[]
                 {
                     "other://v1?connectionId=" + id + "&externalId=x",
                     "etrn-activate://V1?connectionId=" + id + "&externalId=x",
                     "etrn-activate://v2?connectionId=" + id + "&externalId=x",
                     "etrn-activate://v1?connectionId=" + Guid.Empty + "&externalId=x",
                     "etrn-activate://v1?connectionId=" + id + "&externalId=%20",
                     "etrn-activate://v1?externalId=x",
                 })
        {
            Assert.False(NotificationActivationPayload.TryParse(bad, out var payload));
            Assert.Null(payload);
        }

        Assert.False(NotificationActivationPayload.TryParse(null, out _));
        Assert.Throws<FormatException>(() => NotificationActivationPayload.Parse("garbage"));
    }

    [Fact]
    public void ProcessArgumentsPreferDocumentOverShow()
    {
        var document = NotificationActivationPayload.ForDocument(Connection, "doc-1");
        // The document payload wins even after a show argument and an unrelated switch.
        var args = new[] { "--minimized", "show", document.FormatProtocol() };
        Assert.Equal(document, NotificationActivationPayload.FromProcessArguments(args));
        Assert.Same(NotificationActivationPayload.ShowWindow, NotificationActivationPayload.FromProcessArguments(["--minimized"]));
        // Null arguments fall back to ShowWindow rather than throwing.
        Assert.Same(NotificationActivationPayload.ShowWindow, NotificationActivationPayload.FromProcessArguments(null!));
    }

    [Fact]
    public void ConstructorRequiresConnectionForDocumentFields()
    {
        // An external or event id needs a connection. A blank external id is refused, while a
        // blank event id is dropped to null and left out of the text.
        Assert.Throws<ArgumentException>(() => new NotificationActivationPayload(null, "doc-1", null));
        Assert.Throws<ArgumentException>(() => new NotificationActivationPayload(null, null, "ev-1"));
        Assert.Throws<ArgumentException>(() => new NotificationActivationPayload(Connection, " ", null));
        var payload = new NotificationActivationPayload(Connection, "doc-1", " ");
        Assert.Null(payload.EventId);
        Assert.DoesNotContain("eventId", payload.Format());
    }
}
