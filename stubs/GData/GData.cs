// Stand-in for the Google Data client library, not the library itself: only the members that
// GarnoRia calls. It reads and writes Atom event feeds over HTTP (HTTP Basic sign-in), as the
// calendar stand-in in stubs/CalendarServer serves them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using Google.GData.Calendar;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public class GDataCredentials
    {
        public string Username;
        public string Password;
        public string CaptchaToken;
        public string CaptchaAnswer;

        public GDataCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    /// <summary>
    /// A request that failed; StatusCode is the HTTP status, 0 when no server answered.
    /// </summary>
    public class GDataRequestException : Exception
    {
        public int StatusCode;

        public GDataRequestException(WebException e) : base(e.Message, e)
        {
            HttpWebResponse response = e.Response as HttpWebResponse;
            if (response != null)
                StatusCode = (int)response.StatusCode;
        }
    }

    public class AtomEntryCollection : List<EventEntry>
    {
    }
}

namespace Google.GData.Extensions
{
    public class Where
    {
        public string ValueString;

        public Where(string valueString)
        {
            ValueString = valueString;
        }
    }

    public class When
    {
        public DateTime StartTime;
        public DateTime EndTime;
        public bool AllDay;

        public When(DateTime start, DateTime end, bool allDay)
        {
            StartTime = start;
            EndTime = end;
            AllDay = allDay;
        }
    }
}

namespace Google.GData.AccessControl
{
    // GarnoRia.cs and GoogleFeed.cs name this namespace; nothing in it is called.
    internal class AclNamespace
    {
    }
}

namespace Google.GData.Calendar
{
    public class EventQuery
    {
        public string Uri;
        public DateTime ModifiedSince;

        public EventQuery(string uri)
        {
            Uri = uri;
        }
    }

    public class EventFeed
    {
        public string Uri;
        public string Title;
        public DateTime Updated;
        public AtomEntryCollection Entries = new AtomEntryCollection();
    }

    public class EventEntry
    {
        internal const string Atom = "http://www.w3.org/2005/Atom";
        internal const string GData = "http://schemas.google.com/g/2005";

        public string Id;  // also the entry's URL
        public string Updated;
        public string Title;
        public string Content;
        public EventFeed Feed;  // where a new entry goes
        public ArrayList ExtensionElements = new ArrayList();  // Where and When

        /// <summary>
        /// Writes the entry as UTF-8 with its byte order mark, on one line.
        /// </summary>
        public void SaveToXml(Stream stream)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(true);
            settings.OmitXmlDeclaration = true;
            settings.NewLineHandling = NewLineHandling.Entitize;

            using (XmlWriter w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartElement("entry", Atom);
                w.WriteAttributeString("xmlns", "gd", null, GData);
                if (Id != null)
                    w.WriteElementString("id", Atom, Id);
                if (Updated != null)
                    w.WriteElementString("updated", Atom, Updated);
                w.WriteElementString("title", Atom, Title);
                w.WriteElementString("content", Atom, Content);
                foreach (object o in ExtensionElements)
                {
                    Where where = o as Where;
                    When when = o as When;
                    if (where != null)
                    {
                        w.WriteStartElement("where", GData);
                        w.WriteAttributeString("valueString", where.ValueString);
                    }
                    else
                    {
                        string format = when.AllDay ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss";
                        w.WriteStartElement("when", GData);
                        w.WriteAttributeString("startTime", when.StartTime.ToString(format));
                        w.WriteAttributeString("endTime", when.EndTime.ToString(format));
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
        }

        internal static EventEntry Parse(XmlElement xml)
        {
            EventEntry entry = new EventEntry();
            foreach (XmlElement e in xml.SelectNodes("*"))
            {
                switch (e.LocalName)
                {
                    case "id": entry.Id = e.InnerText; break;
                    case "updated": entry.Updated = e.InnerText; break;
                    case "title": entry.Title = e.InnerText; break;
                    case "content": entry.Content = e.InnerText; break;
                    case "where": entry.ExtensionElements.Add(new Where(e.GetAttribute("valueString"))); break;
                    case "when":
                        string start = e.GetAttribute("startTime");
                        entry.ExtensionElements.Add(new When(DateTime.Parse(start), DateTime.Parse(e.GetAttribute("endTime")), start.Length == 10));
                        break;
                }
            }
            return entry;
        }
    }

    public class CalendarService
    {
        private string applicationName;

        public GDataCredentials Credentials;
        public IWebProxy Proxy;

        public CalendarService(string applicationName)
        {
            this.applicationName = applicationName;
        }

        /// <summary>
        /// Reads the feed: every entry, or those updated since query.ModifiedSince when it is set.
        /// </summary>
        public EventFeed Query(EventQuery query)
        {
            string uri = query.Uri;
            if (query.ModifiedSince != DateTime.MinValue)
                uri += "?updated-min=" + Uri.EscapeDataString(XmlConvert.ToString(query.ModifiedSince, XmlDateTimeSerializationMode.Utc));

            XmlElement xml = Send("GET", uri, null);
            EventFeed feed = new EventFeed();
            feed.Uri = query.Uri;
            feed.Title = xml["title", EventEntry.Atom].InnerText;
            feed.Updated = XmlConvert.ToDateTime(xml["updated", EventEntry.Atom].InnerText, XmlDateTimeSerializationMode.Utc);
            foreach (XmlElement e in xml.GetElementsByTagName("entry", EventEntry.Atom))
                feed.Entries.Add(EventEntry.Parse(e));
            return feed;
        }

        /// <summary>
        /// Adds the entry to the feed; the entry given back holds the id that the server gave.
        /// </summary>
        public EventEntry Insert(EventFeed feed, EventEntry entry)
        {
            return EventEntry.Parse(Send("POST", feed.Uri, entry));
        }

        public EventEntry Update(EventEntry entry)
        {
            // PUTs the entry to its Id, unlike the Google Data library, which sends an update to
            // the entry's edit link.
            return EventEntry.Parse(Send("PUT", entry.Id, entry));
        }

        public void Delete(Uri uri)
        {
            Send("DELETE", uri.AbsoluteUri, null);
        }

        private XmlElement Send(string method, string uri, EventEntry entry)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.UserAgent = applicationName;
            // Signs in with HTTP Basic on every request, unlike the Google Data library, whose
            // CalendarService exchanges the username and password for an authentication token and
            // sends that token instead.
            request.Headers["Authorization"] = "Basic " +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials.Username + ":" + Credentials.Password));
            if (Proxy != null)
                request.Proxy = Proxy;

            try
            {
                if (entry != null)
                {
                    request.ContentType = "application/atom+xml";
                    using (Stream stream = request.GetRequestStream())
                        entry.SaveToXml(stream);
                }
                using (WebResponse response = request.GetResponse())
                {
                    XmlDocument doc = new XmlDocument();
                    if (method != "DELETE")
                        doc.Load(response.GetResponseStream());
                    return doc.DocumentElement;
                }
            }
            catch (WebException e)
            {
                throw new GDataRequestException(e);
            }
        }
    }
}
