using System;
using System.IO;

using Google.GData.Calendar;
using Google.GData.Extensions;
using System.Collections;
using Google.GData.Client;
using Google.GData.AccessControl;
using System.Net;
using System.Xml;

internal class GarnoRia {
    private int numNewAdds;
    private string idTable;
    private string delTable;
    private EventQuery query = null;  //query to use to access the calendar
    private GDataCredentials nc;  //credentials to use to fetch the calendar
    private WebProxy proxy;  //proxy
    private NetworkCredential pnc;  //proxy credential
    private CalendarService service = null;  //the service to do the querying

    private EventFeed calFeed = null;  //the feed to read/write to

    private AtomEntryCollection entries = null;  //entries

    private int listIdx;
    private int feedIdx;

    private bool b_needToGetFeed;
    private int m_iLastGoogleError;

    private ArrayList aFeeds;  //should be GoogleFeed
    private string[] m_sCalendarNames;

    private Hashtable m_hAddedRecords;
    private Hashtable m_hUpdatedRecords;

    public GarnoRia() {
        idTable = "";
        delTable = "";
        listIdx = 0;
        numNewAdds = 0;
        aFeeds = new ArrayList();
        m_sCalendarNames = null;
        m_hAddedRecords = new Hashtable();
        m_hUpdatedRecords = new Hashtable();
        m_iLastGoogleError = 0;
    }

    public unsafe string FeedToString(EventEntry entry) {  //save this feed to a stream do it manually
        
		MemoryStream ms = new MemoryStream();
		entry.SaveToXml(ms);

		// The UTF-8 bytes of the XML are decoded into 16-bit characters; for example, 10 characters
		// need 11 chars, or 22 bytes, including the terminator.
		char[] chars = System.Text.Encoding.UTF8.GetChars(ms.GetBuffer(), 0, (int) ms.Length);
		int charCount = chars.Length;
		int length = checked(charCount + 1);
		uint byteCount;
		if (length <= int.MaxValue) {
			byteCount = (uint) length << 1;
		} else {
			byteCount = uint.MaxValue;
		}
		char* ptr = (char*) Module1.@new(byteCount);
		int i = 0;
		if (0 < charCount) {
			do {
				*(ptr + i) = chars[i];
				i++;
			}
			while (i < charCount);
		}
		*(ptr + charCount) = '\0';
		// Skips the first character, the byte order mark that the UTF-8 writer puts first.
		string result = new string(ptr + 1);
		Module1.delete(ptr);
		return result;
    }
    /// <summary>
    /// Walks backwards so RemoveAt does not shift items that are still to be checked; only exact
    /// type matches are removed, not subclasses.
    /// </summary>
    public void RemoveTypeFromArrayList(ArrayList aList, Type type) {
        for (int i = aList.Count - 1; i >= 0; i--) {
            if (aList[i].GetType() == type)
                aList.RemoveAt(i);
        }
    }

    public void SetLastGoogleError(int iLastError) {
        m_iLastGoogleError = iLastError;
    }
    public int GetLastGoogleError() {
        return m_iLastGoogleError;
    }

    /// <summary>
    /// Signs in and reads the main calendar (syncUrl), then the further ones, given as tab-separated
    /// titles and feeds pair by pair: every event, or those updated since modifiedSince.
    /// </summary>
    public unsafe bool Connect(string sUserName, string sPassword, string sSyncUrl, string sProxyAddress, int iProxyPort, string sProxyUser, string sProxyPassword, string sCalTitles, string sCalFeeds, string sModifiedSince, char* sCaptchaToken, char* sCaptchaValue) {
        service = new CalendarService("GarnoRia");
        nc = new GDataCredentials(sUserName, sPassword);
        if (sCaptchaToken != null) {
            nc.CaptchaToken = new string(sCaptchaToken);
            nc.CaptchaAnswer = new string(sCaptchaValue);
        }
        service.Credentials = nc;
        if (sProxyAddress != "") {
            proxy = new WebProxy(sProxyAddress, iProxyPort);
            pnc = new NetworkCredential(sProxyUser, sProxyPassword);
            proxy.Credentials = pnc;
            service.Proxy = proxy;
        }

        char[] tab = new char[] { '\t' };
        string[] sFeeds = (sSyncUrl + "\t" + sCalFeeds).Split(tab, StringSplitOptions.RemoveEmptyEntries);
        string[] sTitles = sCalTitles.Split(tab, StringSplitOptions.RemoveEmptyEntries);
        aFeeds = new ArrayList();
        m_sCalendarNames = new string[sFeeds.Length];
        try {
            for (int i = 0; i < sFeeds.Length; i++) {
                query = new EventQuery(sFeeds[i]);
                if (sModifiedSince != "")
                    query.ModifiedSince = XmlConvert.ToDateTime(sModifiedSince, XmlDateTimeSerializationMode.Utc);
                GoogleFeed feed = new GoogleFeed();
                feed.calFeed = service.Query(query);
                feed.feedEntries = feed.calFeed.Entries;
                // The main calendar goes by the title that its feed gives.
                feed.feedName = (i == 0) ? feed.calFeed.Title : sTitles[i - 1];
                m_sCalendarNames[i] = feed.feedName;
                aFeeds.Add(feed);
            }
        } catch (GDataRequestException e) {
            SetLastGoogleError(e.StatusCode);
            return false;
        }
        calFeed = ((GoogleFeed) aFeeds[0]).calFeed;
        feedIdx = 0;
        b_needToGetFeed = true;
        return true;
    }

    /// <summary>
    /// Fills data with whole lines, one an event: its calendar's title, a tab, the entry's XML and
    /// CRLF, at most dataSize chars with the terminating 0. True while events are left.
    /// </summary>
    public unsafe bool GetEventsData(char* data, int dataSize) {
        string sData = "";
        while (feedIdx < aFeeds.Count) {
            GoogleFeed feed = (GoogleFeed) aFeeds[feedIdx];
            if (b_needToGetFeed) {
                entries = feed.feedEntries;
                listIdx = 0;
                b_needToGetFeed = false;
            }
            if (listIdx < entries.Count) {
                string sLine = feed.feedName + "\t" + FeedToString(entries[listIdx]) + "\r\n";
                if (sData.Length + sLine.Length >= dataSize) {
                    CopyToBuffer(sData, data);
                    return true;
                }
                sData += sLine;
                listIdx++;
            } else {
                feedIdx++;
                b_needToGetFeed = true;
            }
        }
        CopyToBuffer(sData, data);
        return false;
    }

    /// <summary>
    /// Takes one event, "name=value&amp;name=value...", for PublishUpdated: one with an id is
    /// changed, one without is added to its calendar (by title; empty: the main calendar).
    /// </summary>
    public unsafe bool UpdateEvent(void* pEvent) {
        Hashtable hFields = new Hashtable();
        foreach (string sField in new string((char*) pEvent).Split('&')) {
            int iAssigner = sField.IndexOf('=');
            fixed (char* cValue = sField.Substring(iAssigner + 1))
                hFields[sField.Substring(0, iAssigner)] = DecodeStringField(cValue);
        }

        EventEntry entry = null;
        string sId = (string) hFields["id"];
        if (sId != "") {
            foreach (GoogleFeed feed in aFeeds)
                foreach (EventEntry e in feed.feedEntries)
                    if (e.Id == sId)
                        entry = e;
            // An event older than modifiedSince was not read; it is changed all the same.
            if (entry == null) {
                entry = new EventEntry();
                entry.Id = sId;
            }
            m_hUpdatedRecords[sId] = entry;
        } else {
            string sCalendar = (string) hFields["calendar"];
            int iCalendar = (sCalendar == "") ? 0 : Array.IndexOf(m_sCalendarNames, sCalendar);
            if (iCalendar < 0) {
                SetLastGoogleError(404);
                return false;
            }
            entry = new EventEntry();
            entry.Feed = ((GoogleFeed) aFeeds[iCalendar]).calFeed;
            m_hAddedRecords[hFields["key"]] = entry;
            numNewAdds++;
        }

        entry.Title = (string) hFields["title"];
        entry.Content = (string) hFields["content"];
        RemoveTypeFromArrayList(entry.ExtensionElements, typeof(Where));
        entry.ExtensionElements.Add(new Where((string) hFields["where"]));
        // A date alone makes an all-day event.
        string sStart = (string) hFields["start"];
        RemoveTypeFromArrayList(entry.ExtensionElements, typeof(When));
        entry.ExtensionElements.Add(new When(DateTime.Parse(sStart), DateTime.Parse((string) hFields["end"]), sStart.Length <= 10));
        return true;
    }

    /// <summary>
    /// Sends what UpdateEvent took; buf gets a line for each added event: key, a tab, the new id, CRLF.
    /// </summary>
    public unsafe bool PublishUpdated(char* buf) {
        try {
            foreach (DictionaryEntry added in m_hAddedRecords) {
                EventEntry entry = (EventEntry) added.Value;
                idTable += added.Key + "\t" + service.Insert(entry.Feed, entry).Id + "\r\n";
            }
            foreach (EventEntry entry in m_hUpdatedRecords.Values)
                service.Update(entry);
        } catch (GDataRequestException e) {
            SetLastGoogleError(e.StatusCode);
            return false;
        }
        CopyToBuffer(idTable, buf);
        idTable = "";
        numNewAdds = 0;
        m_hAddedRecords.Clear();
        m_hUpdatedRecords.Clear();
        return true;
    }

    /// <summary>
    /// Deletes the events whose ids buf holds, each followed by a tab.
    /// </summary>
    public unsafe bool PublishDeletes(char* buf) {
        delTable = new string(buf);
        try {
            foreach (string sId in delTable.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries))
                service.Delete(new Uri(sId));
        } catch (GDataRequestException e) {
            SetLastGoogleError(e.StatusCode);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Gives the server's time of the last read, in the form Connect takes as modifiedSince.
    /// </summary>
    public unsafe bool GetSyncTime(char* buf, int bufLen) {
        string sTime = XmlConvert.ToString(calFeed.Updated, XmlDateTimeSerializationMode.Utc);
        if (sTime.Length >= bufLen)
            return false;
        CopyToBuffer(sTime, buf);
        return true;
    }

    private unsafe void CopyToBuffer(string s, char* buf) {
        for (int i = 0; i < s.Length; i++)
            *(buf + i) = s[i];
        *(buf + s.Length) = '\0';
    }
	
	
	/// <summary>
	/// Maps the control characters used on the native side back to line breaks, ampersands, equals
	/// signs and tabs.
	/// </summary>
	private unsafe string DecodeStringField(char* cData)
	{
		string s = new string(cData);
								
		s = s.Replace("\b", "\r\n");
		s = s.Replace("\a", "&");
		s = s.Replace("\x05", "=");
		return s.Replace("\x06", "\t");
	}
}
