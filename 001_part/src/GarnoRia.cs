using System;
using System.IO;

using Google.GData.Calendar;
using Google.GData.Extensions;
using System.Collections;
using Google.GData.Client;
using Google.GData.AccessControl;
using System.Net;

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
        string empty = "";
        idTable = empty;
        delTable = empty;
        listIdx = 0;
        numNewAdds = 0;
        aFeeds = new ArrayList();
        m_sCalendarNames = null;
        m_hAddedRecords = new Hashtable();
        m_hUpdatedRecords = new Hashtable();
        m_iLastGoogleError = 0;
    }

    public unsafe string FeedToString(EventEntry pFeed) {  //save this feed to a stream do it manually
        
		MemoryStream ms = new MemoryStream();
		pFeed.SaveToXml(ms);

		// Each byte of the XML becomes one 16-bit character, so this suits single-byte text only;
		// for example, 10 bytes need 11 chars, or 22 bytes, including the terminator.
		int cbAlloc = (int) ms.Length;
		int length;
		checked {
			length = checked((int) ms.Length + 1);
		}
		uint dwFlags;
		if ((long) length <= (long) 0x7fffffffu) {
			dwFlags = (uint) length << 1;
		} else {
			dwFlags = 0xffffffff;
		}
		short* ptr = (short*) Module1.@new(dwFlags);
		int i = 0;
		if (0 < cbAlloc) {
			do {
				*(ptr + i) = ms.GetBuffer()[i];
				i = checked(i + 1);
			}
			while (i < cbAlloc);
		}
		*(ptr + cbAlloc) = 0;
		// Skips the first three characters; for a 3-byte UTF-8 byte order mark this yields the
		// text starting at the fourth byte.
		string result = new string((char*)(ptr + 3));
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
