/*
 * Holds one calendar read by GarnoRia.Connect: its queried feed, its entries, and the title
 * tagging each line.
 */
using Google.GData.Calendar;
using Google.GData.Extensions;
using Google.GData.Client;
using Google.GData.AccessControl;

internal class GoogleFeed {
    public EventFeed calFeed;
    public string feedName;
    public AtomEntryCollection feedEntries;

    public GoogleFeed() {
        calFeed = null;
        feedEntries = null;
        feedName = null;
    }
}
