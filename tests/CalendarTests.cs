/*
 * Tests the calendar back end through Module1's exported functions, passing pinned strings and
 * stack buffers as a native caller would, against a CalendarServer started once for the class on
 * port 18702. Each test first calls Connect, which sets the feeds that the later GetEventsData,
 * UpdateEvent, PublishUpdated, PublishDeletes and GetSyncTime calls use; to reread a calendar
 * after publishing, it connects again. Results come back as zero-terminated text in the buffers,
 * split on CRLF into one line per event or per id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// Through Module1's functions, as the front end calls them, against the calendar stand-in. Each
// test keeps to calendars of its own.
public unsafe class CalendarTests
{
    private const string Feeds = "http://127.0.0.1:18702/calendar/feeds/";

    static CalendarTests()
    {
        // Runs once before the first test. "nosuch" is not among the names given, which is why
        // connecting to it fails.
        CalendarServer.Start(18702, "user", "secret", new[] { "", "", "", "g1", "g1work", "g3", "g5", "g6" });
    }

    private static string Feed(string sCalendar)
    {
        return Feeds + sCalendar + "/private/full";
    }

    /// <summary>
    /// Fills Connect's unused parameters with empty strings, 0 and nulls; sTitles and sFeeds name
    /// and locate the extra calendars, and sSince limits reading to changes after that time.
    /// </summary>
    private static bool Connect(string sCalendar, string sTitles = "", string sFeeds = "", string sSince = "", string sPassword = "secret")
    {
        fixed (char* user = "user", password = sPassword, syncUrl = Feed(sCalendar), empty = "",
               titles = sTitles, feeds = sFeeds, since = sSince)
            return Module1.Connect(user, password, syncUrl, empty, 0, empty, empty, titles, feeds, since, null, null);
    }

    /// <summary>
    /// Calls GetEventsData until it returns false. new string(char*) reads up to the first NUL, so
    /// each call's text must end with one; the iCalls count lets a test check that a small buffer
    /// spread the events over several calls.
    /// </summary>
    private static List<string> ReadEvents(int iBufferSize, out int iCalls)
    {
        char* data = stackalloc char[iBufferSize];
        List<string> lEvents = new List<string>();
        bool bMore;
        iCalls = 0;
        do
        {
            bMore = Module1.GetEventsData(data, iBufferSize);
            lEvents.AddRange(new string(data).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));
            iCalls++;
        } while (bMore);
        return lEvents;
    }

    /// <summary>
    /// Builds an event as &amp;-joined name=value pairs; an empty id means a new event, and key
    /// comes back in PublishUpdated's lines as "key TAB id".
    /// </summary>
    private static string Event(string sId, string sKey, string sCalendar, string sTitle)
    {
        return "id=" + sId + "&key=" + sKey + "&calendar=" + sCalendar + "&title=" + sTitle +
               "&content=c&where=w&start=2026-12-14T10:00:00&end=2026-12-14T11:00:00";
    }

    // Hands each event to UpdateEvent and gives back PublishUpdated's id lines.
    private static string[] Publish(params string[] saEvents)
    {
        foreach (string sEvent in saEvents)
            fixed (char* e = sEvent)
                Assert.True(Module1.UpdateEvent(e));
        // 4096 chars is enough for the few id lines these tests publish.
        char* buf = stackalloc char[4096];
        Assert.True(Module1.PublishUpdated(buf));
        return new string(buf).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void ReadsBothCalendarsThroughSmallBuffers()
    {
        Assert.True(Connect("g1", "Work", Feed("g1work")));
        // Three events go to the main calendar and three to the "Work" one; one id line comes back
        // for each new event.
        Assert.Equal(6, Publish(Event("", "a", "", "A"), Event("", "b", "", "B"), Event("", "c", "", "C"),
                                Event("", "d", "Work", "D"), Event("", "e", "Work", "E"), Event("", "f", "Work", "F")).Length);

        Assert.True(Connect("g1", "Work", Feed("g1work")));
        int iCalls;
        List<string> lEvents = ReadEvents(1000, out iCalls);
        Assert.True(iCalls > 2);
        // Each event line starts with its calendar's title and a tab, then the entry XML; the
        // title element is cut out so that the order of the lines does not matter.
        Assert.Equal(new[] { "g1\tA", "g1\tB", "g1\tC", "Work\tD", "Work\tE", "Work\tF" },
                     lEvents.Select(l => l.Substring(0, l.IndexOf('\t')) + "\t" + l.Split(new[] { "<title>", "</title>" }, 0)[1]).OrderBy(s => s));
    }

    [Fact]
    public void AddsOneEventAndChangesAnother()
    {
        Assert.True(Connect("g3"));
        string sId = Publish(Event("", "one", "", "One"))[0].Split('\t')[1];

        // 0x05 stands for '=' and 0x07 for '&'.
        string[] saIds = Publish(Event(sId, "one", "", "One\u0005\u0007changed"), Event("", "two", "", "Tw\u00f6"));
        // Only the new event gets an id line; changing an event that already has an id gives none.
        Assert.Single(saIds);
        Assert.Matches("^two\t" + Feed("g3") + "/\\d+$", saIds[0]);

        Assert.True(Connect("g3"));
        int iCalls;
        string sEvents = string.Join("\n", ReadEvents(10000, out iCalls));
        Assert.Contains("<id>" + sId + "</id>", sEvents);
        // The decoded '&' arrives escaped as &amp; in the entry XML.
        Assert.Contains("<title>One=&amp;changed</title>", sEvents);
        Assert.Contains("<title>Tw\u00f6</title>", sEvents);
        Assert.Contains("startTime=\"2026-12-14T10:00:00\"", sEvents);
    }

    [Fact]
    public void DeletesEventsById()
    {
        Assert.True(Connect("g5"));
        // The ids are joined, each followed by a tab, in the form PublishDeletes reads.
        string sIds = string.Concat(Publish(Event("", "a", "", "A"), Event("", "b", "", "B")).Select(l => l.Split('\t')[1] + "\t"));
        fixed (char* buf = sIds)
            Assert.True(Module1.PublishDeletes(buf));

        Assert.True(Connect("g5"));
        int iCalls;
        Assert.Empty(ReadEvents(10000, out iCalls));

        // An id that is gone fails with the server's status.
        int iError;
        fixed (char* buf = sIds)
            Assert.False(Module1.PublishDeletes(buf));
        Module1.GetLastGoogleError(&iError);
        Assert.Equal(404, iError);
    }

    [Fact]
    public void SyncTimeReadsOnlyWhatChangedAfterIt()
    {
        Assert.True(Connect("g6"));
        string sId = Publish(Event("", "a", "", "A"), Event("", "b", "", "B"))[0].Split('\t')[1];
        Assert.True(Connect("g6"));
        char* buf = stackalloc char[64];
        // The sync time read here becomes sSince below, so that only the event changed after it is
        // read back.
        Assert.True(Module1.GetSyncTime(buf, 64));
        string sSince = new string(buf);

        Publish(Event(sId, "", "", "Changed"));
        Assert.True(Connect("g6", sSince: sSince));
        int iCalls;
        List<string> lEvents = ReadEvents(10000, out iCalls);
        Assert.Single(lEvents);
        Assert.Contains("<title>Changed</title>", lEvents[0]);
    }

    [Fact]
    public void GivesTheLastGoogleError()
    {
        int iError;
        Assert.False(Connect("nosuch"));
        Module1.GetLastGoogleError(&iError);
        Assert.Equal(404, iError);

        // A wrong password gives the server's 401 through the same GetLastGoogleError call.
        Assert.False(Connect("g1", sPassword: "wrong"));
        Module1.GetLastGoogleError(&iError);
        Assert.Equal(401, iError);
    }
}
