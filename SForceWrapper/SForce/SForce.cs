/*
 * Wraps a SOAP binding to a Salesforce-style service and moves record data in and out as
 * tab-separated text. Connect logs in and points the binding at the returned server and session.
 * That binding is shared by every later call, so Connect must succeed first. OpenConduit runs a
 * query for one table and keeps the first batch. GetRecordsAsString is then called repeatedly to
 * drain the batches. UpdateData splits posted lines into create, update and delete requests sent
 * in slices of 200. Failures are written to the log files, shown in a message box and reported as
 * false.
 */
using System;
using System.Xml;
using System.Web.Services;
using System.Windows.Forms;
using System.IO;

using SForceWrapper.SForceAPI;

namespace SForce
{    
    public partial class SForce
    {
        #region Private members

        /// <summary>
        /// An empty string turns off the matching log writer. Both paths are set only through
        /// SetLogPaths.
        /// </summary>
        private string m_sLogPath;
        private string m_sErrorLogPath;

        /// <summary>
        /// Line counters number each log entry per instance, starting at 1. ErrorLogWrite quotes
        /// the error counter in the main log so the two files can be matched.
        /// </summary>
        private int m_iLogLine = 1;
        private int m_iErrorLogLine = 1;

        /// <summary>
        /// The field list is pasted as-is into the select statement that OpenConduit builds for the
        /// Contact table.
        /// </summary>
        private string m_sContactFields = "Id, AccountId, Salutation, FirstName, LastName, Title, " +
                                          "Department, MailingStreet, MailingCity, MailingState, " +
                                          "MailingPostalCode, MailingCountry, OtherStreet, OtherCity, " +
                                          "OtherState, OtherPostalCode, OtherCountry, Email, Phone, " +
                                          "Fax, MobilePhone, HomePhone, OtherPhone, AssistantPhone, " +
                                          "AssistantName, Birthdate, Description, LastModifiedDate";

        private string m_sAccountFields = "Id, LastModifiedDate, Name, AccountNumber, Phone, Fax, Website, Description, " +
                                          "BillingCity, BillingCountry, BillingPostalCode, BillingState, BillingStreet, " +
                                          "ShippingCity, ShippingCountry, ShippingPostalCode, ShippingState, ShippingStreet";

        private string m_sEventFields = "Id, WhatId, WhoId, Subject, Location, IsAllDayEvent, ActivityDate, ActivityDateTime, " +
                                        "DurationInMinutes, Description, IsPrivate, ShowAs, LastModifiedDate, IsReminderSet, ReminderDateTime, " +
                                        "RecurrenceActivityId, IsRecurrence, RecurrenceStartDateTime, RecurrenceEndDateOnly, " +
                                        "RecurrenceTimeZoneSidKey, " +
                                        "RecurrenceType, RecurrenceInterval, RecurrenceDayOfWeekMask, RecurrenceDayOfMonth, RecurrenceInstance, " +
                                        "RecurrenceMonthOfYear";

        private string m_sTaskFields = "Id, Subject, ActivityDate, Status, Priority, Description, IsClosed, LastModifiedDate, " +
                                       "ReminderDateTime, IsReminderSet, RecurrenceActivityId, IsRecurrence, RecurrenceStartDateOnly, " +
                                       "RecurrenceEndDateOnly, RecurrenceTimeZoneSidKey, RecurrenceType, RecurrenceInterval, RecurrenceDayOfWeekMask, " +
                                       "RecurrenceDayOfMonth, RecurrenceInstance, RecurrenceMonthOfYear";

        private string m_sOpportunityFields = "Id, AccountId, LastModifiedDate, Name, Description, StageName, Probability, Amount, Type, " +
                                              "IsClosed, CloseDate, IsDeleted, IsWon";
        private string m_sNoteFields = "Id, ParentId, Title, IsPrivate, Body, LastModifiedDate";

        /// <summary>
        /// Created and logged in by Connect. It carries the session header and server URL that
        /// every later call relies on.
        /// </summary>
        private SforceService m_binding;
        /// <summary>
        /// Holds only the current batch of query rows. GetRecordsAsString replaces it with each
        /// queryMore result.
        /// </summary>
        private QueryResult   m_qRecordCollection;
        /// <summary>
        /// Count of records not yet read. It starts at the query's total size and drops by each
        /// batch's row count.
        /// </summary>
        private int m_iRecordCount;

        /// <summary>
        /// Scratch arrays for one slice of at most 200 records. They are reallocated at the start
        /// of every slice.
        /// </summary>
        private sObject[] m_soaCreateRecords;
        private sObject[] m_soaUpdateRecords;
        private string[]  m_saDeleteRecords;

        #endregion

        /// <summary>
        /// Only stores the two paths and always returns true. An empty string for either path turns
        /// that log off.
        /// </summary>
        public bool SetLogPaths(string sLogPath, string sErrorLogPath)
        {
            this.m_sLogPath = sLogPath;
            this.m_sErrorLogPath = sErrorLogPath;
                    
            return true;
        }

        /// <summary>
        /// Returns false and shows a message box if login throws. On success the binding is ready
        /// for queries and changes.
        /// </summary>
        public bool Connect(string sUsername, string sPassword)
        {
            m_binding = new SforceService();

            try
            {
                LoginResult loginResult = m_binding.login(sUsername, sPassword);

                // The session id from login must ride on every later request. The URL must also
                // switch to the server that login returned, or later calls would not use this
                // session.
                m_binding.SessionHeaderValue = new SessionHeader();
                m_binding.SessionHeaderValue.sessionId = loginResult.sessionId;
                m_binding.Url = loginResult.serverUrl;
                   
            }
            catch (Exception ex)
            {
                LogWrite("Exception: DLL Connect()");
                ErrorLogWrite(ex.Message, ex);
                MessageBox.Show(ex.Message, "SalesForce Login failed", MessageBoxButtons.OK,
                     MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The letter picks the table and its field list, and the query result is kept for
        /// GetRecordsAsString. Call this once per table, then call GetRecordsAsString until it
        /// returns false.
        /// </summary>
        public bool OpenConduit(char cType)
        {
            m_binding.QueryOptionsValue = new QueryOptions();
            // Up to 250 rows per query batch; the server may give fewer, so GetRecordsAsString
            // pages by the rows each batch holds.
            m_binding.QueryOptionsValue.batchSize = 250;
            m_binding.QueryOptionsValue.batchSizeSpecified = true;

            string sTable = null;
            string sFields = null;
            switch (cType)
            {
                case 'A': // Contact
                    sTable = "Contact";
                    sFields = m_sContactFields;
                    break;
                case 'B':
                    break;
                case 'C': // Account
                    sTable = "Account";
                    sFields = m_sAccountFields;
                    break;
                case 'D': // Event
                    sTable = "Event";
                    sFields = m_sEventFields;
                    break;
                case 'T': // Task
                    sTable = "Task";
                    sFields = m_sTaskFields;
                    break;
                case 'O': // Opportunity
                    sTable = "Opportunity";
                    sFields = m_sOpportunityFields;
                    break;
                case 'M': // Note
                    sTable = "Note";
                    sFields = m_sNoteFields;
                    break;
                case 'N':
                    break;
            }

            try
            {
                LogWrite("Retrieving all " + sTable + " records");

                // The query returns only the first batch plus a locator. The remaining rows come
                // from queryMore.
                m_qRecordCollection = m_binding.query("select " + sFields +
                                                      " from " + sTable);

                                
                // The size is the total across all batches, not just this one. For example, 600
                // matching rows report 600 even when the first batch holds 250.
                m_iRecordCount = m_qRecordCollection.size;

                if (m_iRecordCount > 0)
                {
                    LogWrite(m_iRecordCount + " total " + sTable + " records found");
                }
                else
                {
                    LogWrite("No " + sTable + " records found");
                }
            }
            catch (Exception ex)
            {
                LogWrite("Exception: DLL OpenConduit('" + cType + "')");
                ErrorLogWrite(ex.Message, ex);
                MessageBox.Show(ex.Message, "SalesForce Query failed", MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call returns one batch as text. Each record becomes one line ending in CRLF, with
        /// every field value encoded and followed by a tab.
        /// </summary>
        public bool GetRecordsAsString(out string sRecords)
        {
            sRecords = "";

            // Only the records in the current batch are read. The loop stops at the smaller of the
            // remaining count and the rows in this batch, so 600 records in full batches give rows
            // 0-249, 0-249, then 0-99.
            for (int i = 0; i < m_iRecordCount && i < m_qRecordCollection.records.Length; i++)
            {
                sObject thisRecord = m_qRecordCollection.records[i];

                for (int j = 0; j < thisRecord.Any.Length; j++)
                {
                    // Encoding keeps tabs, newlines and '=' inside values from breaking the column
                    // and line layout the caller parses.
                    sRecords += EncodeString(thisRecord.Any[j].InnerText) + "\t";
                }
                sRecords = sRecords + "\r\n";
            }

            // While the server reports more rows, the next batch is fetched here and true tells
            // the caller to call again. The remaining count drops by the rows just read, for
            // example 600, 350, 100.
            if (!m_qRecordCollection.done)
            {
                m_iRecordCount -= m_qRecordCollection.records.Length;
                m_qRecordCollection = m_binding.queryMore(m_qRecordCollection.queryLocator);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The three counts size the arrays that each verb's lines are copied into. Each count
        /// should equal the number of lines starting with that verb, since the arrays are not sized
        /// from the text.
        /// </summary>
        public bool UpdateData(string sPost, int iCreateCount, int iUpdateCount,
            int iDeleteCount, out string sIds)
        {            
            string[] sCreateRecords = new string[iCreateCount];
            string[] sUpdateRecords = new string[iUpdateCount];
            string[] sDeleteRecords = new string[iDeleteCount];

            int iAddCounter = 0;
            int iUpdateCounter = 0;
            int iDeleteCounter = 0;

            // Both CRLF and LF line endings end up as single LF separators before splitting.
            sPost = sPost.Replace("\r\n", "\n");            
            
            string[] sPostLines = sPost.Split("\n".ToCharArray());
            // Lines are sorted by their leading word only. Any other line, such as an empty
            // trailing one, is skipped.
            foreach (string sPostLine in sPostLines)
            {                
                if (sPostLine.StartsWith("Add"))
                {                    
                    sCreateRecords[iAddCounter] = sPostLine;
                    iAddCounter++;
                }
                else if (sPostLine.StartsWith("Update"))
                {                    
                    sUpdateRecords[iUpdateCounter] = sPostLine;
                    iUpdateCounter++;
                }
                else if (sPostLine.StartsWith("Delete"))
                {                    
                    sDeleteRecords[iDeleteCounter] = sPostLine;
                    iDeleteCounter++;
                }
            }

            // The && chain runs updates only if creates succeeded, and deletes only if updates
            // succeeded. sIds is always assigned, because CreateRecords runs first.
            bool bReturn = CreateRecords(sCreateRecords, out sIds) &&
                           UpdateRecords(sUpdateRecords) && DeleteRecords(sDeleteRecords);

            return bReturn;
        }

        /// <summary>
        /// Add lines are tab-separated as verb, type, the front end's id, then name=value columns.
        /// sIds gets one line per Add line, in order: the front end's id and the new id (empty when
        /// that record failed), each followed by a tab. Only a thrown exception returns false.
        /// </summary>
        public bool CreateRecords(string[] saCreateRecords, out string sIds)
        {
            sIds = "";
            // Example with 450 lines: slice one sends indices 0-199. The offset becomes 200 and
            // the remaining count 250. Slice two sends 200-399, and slice three sends a 50-element
            // array for 400-449.
            int iCreateCount = saCreateRecords.Length;
            int iOffset = 0;

            for (int i = 0; i < iCreateCount; i++)
            {
                // Slices of at most 200, as in UpdateRecords.
                if (i == 0)
                {
                    if (iCreateCount > 200)
                    {
                        m_soaCreateRecords = new sObject[200];
                    }
                    else
                    {
                        m_soaCreateRecords = new sObject[iCreateCount];
                    }
                }

                // The loop index counts within the current slice, so the offset gives the position
                // in the whole input.
                string sCreateRecord = saCreateRecords[iOffset + i];
                string[] saRecord = sCreateRecord.Split("\t".ToCharArray());

                m_soaCreateRecords[i] = CreateStringToObject(saRecord);

                if (i == 199 || i == iCreateCount - 1) // Max of 200 per call
                {
                    try
                    {
                        SaveResult[] iResults = m_binding.create(m_soaCreateRecords);

                        for (int x = 0; x < iResults.Length; x++)
                        {
                            // Column 2 of the matching input line is the caller's own id. Pairing
                            // it with the returned id lets the caller map each new record.
                            sIds += saCreateRecords[iOffset + x].Split("\t".ToCharArray())[2] + "\t" +
                                    iResults[x].id + "\t\r\n";

                            // A failed row is logged using only its first error message.
                            // Processing continues, so one bad record does not stop the slice.
                            if (!iResults[x].success)
                            {
                                LogWrite("Item " + x.ToString() + " had an error creating.");
                                LogWrite("The error reported was: " + iResults[x].errors[0].message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Exception: DLL CreateRecords()");
                        ErrorLogWrite(ex.Message, ex);
                        MessageBox.Show(ex.Message, "SalesForce UpdateData failed", MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                        return false;
                    }

                    // Setting i to -1 makes the loop restart at 0. That reallocates the slice
                    // buffer and measures the remaining count from the new offset.
                    iOffset += i + 1;
                    iCreateCount -= i + 1;
                    i = -1;
                }
            }

            return true;
        }

        /// <summary>
        /// Update lines are the verb, the object type, the record Id, then name=value columns.
        /// Failed rows are only logged, and a thrown exception returns false. Slicing is the same
        /// as in CreateRecords.
        /// </summary>
        public bool UpdateRecords(string[] saUpdateRecords)
        {            
            int iUpdateCount = saUpdateRecords.Length;
            int iOffset = 0;

            for (int i = 0; i < iUpdateCount; i++)
            {
                if (i == 0)
                {
                    if (iUpdateCount > 200)
                    {
                        m_soaUpdateRecords = new sObject[200];
                    }
                    else
                    {
                        m_soaUpdateRecords = new sObject[iUpdateCount];
                    }
                }

                string sUpdateRecord = saUpdateRecords[iOffset + i];
                string[] saRecord = sUpdateRecord.Split("\t".ToCharArray());

                m_soaUpdateRecords[i] = UpdateStringToObject(saRecord);

                if (i == 199 || i == iUpdateCount - 1) // Max of 200 per call
                {                                        
                    try
                    {                        
                        SaveResult[] iResults = m_binding.update(m_soaUpdateRecords);

                        for (int x = 0; x < iResults.Length; x++)
                        {
                            if (!iResults[x].success)
                            {
                                LogWrite("Item " + x.ToString() + " had an error updating.");
                                LogWrite("The error reported was: " + iResults[x].errors[0].message);
                            }
                        }                         
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Exception: DLL UpdateRecords()");
                        ErrorLogWrite(ex.Message, ex);
                        MessageBox.Show(ex.Message, "SalesForce UpdateData failed", MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                        return false;
                    }

                    iOffset += i + 1;
                    iUpdateCount -= i + 1;
                    i = -1;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Delete lines need only the verb and the record id in column 1. Ids are sent in slices of
        /// 200, and failures are logged using the id the server returns.
        /// </summary>
        public bool DeleteRecords(string[] saDeleteRecords)
        {            
            int iDeleteCount = saDeleteRecords.Length;
            int iOffset = 0;
            
            for (int i = 0; i < iDeleteCount; i++)
            {
                if (i == 0)
                {
                    if (iDeleteCount > 200)
                    {
                        m_saDeleteRecords = new string[200];
                    }
                    else
                    {
                        m_saDeleteRecords = new string[iDeleteCount];
                    }
                }

                string sDeleteRecord = saDeleteRecords[iOffset + i];                
                string[] saRecord = sDeleteRecord.Split("\t".ToCharArray()); 
                // Only the id column is kept, and any later columns on a Delete line are ignored.
                m_saDeleteRecords[i] = saRecord[1];

                if (i == 199 || i == iDeleteCount - 1) // Max of 200 per call
                {                                        
                    try
                    {                        
                        DeleteResult[] iResults = m_binding.delete(m_saDeleteRecords); 

                        for (int x = 0; x < iResults.Length; x++)
                        {
                            if (!iResults[x].success)
                            {
                                LogWrite("Couldn't delete " + iResults[x].id + " because: " +
                                    iResults[x].errors[0].message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWrite("Exception: DLL DeleteRecords()");
                        ErrorLogWrite(ex.Message, ex);
                        MessageBox.Show(ex.Message, "SalesForce DeleteRecords failed", MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation);
                        return false;
                    }

                    iOffset += i + 1;
                    iDeleteCount -= i + 1;
                    i = -1;
                }
            }            

            return true;
        }

        /// <summary>
        /// The timestamp comes back as DateTime.ToString output, so its format follows the current
        /// culture.
        /// </summary>
        public bool GetServerTime(out string sDateTime)
        {
            sDateTime = "";
            try
            {
                GetServerTimestampResult stampResults = m_binding.getServerTimestamp();
                sDateTime = stampResults.timestamp.ToString();
            }
            catch (Exception ex)
            {
                LogWrite("Exception: DLL GetServerTime()");
                ErrorLogWrite(ex.Message, ex);
                MessageBox.Show(ex.Message, "SalesForce GetServerTime failed", MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }
       
        #region Private methods

        /// <summary>
        /// Replaces '=', tab and newline with control characters so a value fits in a name=value
        /// column of a tab-separated line. DecodeString reverses this for incoming values.
        /// </summary>
        private string EncodeString(string sValue)
        {
            sValue = sValue.Replace("=", "\u0005");
            sValue = sValue.Replace("\t", "\u0006");
            sValue = sValue.Replace("\n", "\u0008");
            return sValue;
        }

        private string DecodeString(string sValue)
        {
            sValue = sValue.Replace("\u0005", "=");
            sValue = sValue.Replace("\u0006", "\t");
            sValue = sValue.Replace("\u0008", "\n");
            return sValue;
        }

        /// <summary>
        /// Each entry is written as "&lt;n&gt; (local time) text". The file is opened and closed
        /// per entry, so nothing stays open between calls.
        /// </summary>
        private void LogWrite(string sLogLine)
        {
            if (m_sLogPath != "")
            {
                StreamWriter sw;

                // An empty message truncates the file with CreateText before writing. Any other
                // message is appended.
                if (sLogLine != "")
                {
                    sw = File.AppendText(m_sLogPath);
                }
                else
                {
                    sw = File.CreateText(m_sLogPath);
                }

                string sOutputLine = "<" + m_iLogLine.ToString() + "> (" +
                    DateTime.Now.ToString() + ") " + sLogLine;

                sw.WriteLine(sOutputLine);
                sw.Close();

                m_iLogLine++;
            }
        }

        /// <summary>
        /// Writes the exception type in upper case and a numbered message to the error log. It then
        /// adds an entry to the main log pointing at that error line number.
        /// </summary>
        private void ErrorLogWrite(string sLogLine, Exception ex)
        {
            if (m_sErrorLogPath != "")
            {
                StreamWriter sw;

                if (sLogLine != "")
                {
                    sw = File.AppendText(m_sErrorLogPath);
                }
                else
                {
                    sw = File.CreateText(m_sErrorLogPath);
                }

                Type type = ex.GetType();
                string sExceptionType = type.FullName;
                sExceptionType = sExceptionType.ToUpper();

                sw.WriteLine("Encountered exception: " + sExceptionType);

                string sOutputLine = "<" + m_iErrorLogLine.ToString() + "> (" +
                    DateTime.Now.ToString() + ") " + sLogLine;

                sw.WriteLine(sOutputLine);
                sw.Close();

                // Reusing sLogLine for the pointer text makes it non-empty, so LogWrite appends
                // rather than truncates.
                sLogLine = "ERROR: See errorlog line " + m_iErrorLogLine.ToString();

                m_iErrorLogLine++;

                LogWrite(sLogLine);
            }
        }

        /// <summary>
        /// Builds a new object from a split Add line: column 1 is the type, column 2 the caller's
        /// id, and columns 3 onward are fields. Each field element sits at the same index as its
        /// column, so the first three slots stay empty.
        /// </summary>
        private sObject CreateStringToObject(string[] saRecord)
        {
            sObject sObject = new sObject();
            sObject.type = saRecord[1];

            XmlElement[] xmlRecord;
            int iColumnCount = saRecord.Length;

            xmlRecord   = new XmlElement[iColumnCount];

            XmlDocument xmlDoc = new XmlDocument();

            for (int i = 3; i < iColumnCount; i++)
            {
                string sAssigner = saRecord[i];
                int iAssignerPosition = sAssigner.IndexOf("=");

                xmlRecord[i] = xmlDoc.CreateElement(sAssigner.Substring(0, iAssignerPosition));
                xmlRecord[i].InnerText = DecodeString(sAssigner.Substring(++iAssignerPosition));
            }

            sObject.Any = xmlRecord;

            return sObject;
        }

        /// <summary>
        /// Same as CreateStringToObject, except column 2 is set as the record Id so the update
        /// targets an existing record.
        /// </summary>
        private sObject UpdateStringToObject(string[] saRecord)
        {
            sObject sObject = new sObject();

            sObject.type = saRecord[1];
            sObject.Id   = saRecord[2];

            XmlElement[] xmlRecord;
            int iColumnCount = saRecord.Length;

            xmlRecord = new XmlElement[iColumnCount];

            XmlDocument xmlDoc = new XmlDocument();

            for (int i = 3; i < iColumnCount; i++)
            {
                string sAssigner = saRecord[i];
                int iAssignerPosition = sAssigner.IndexOf("=");

                xmlRecord[i] = xmlDoc.CreateElement(sAssigner.Substring(0, iAssignerPosition));
                xmlRecord[i].InnerText = DecodeString(sAssigner.Substring(++iAssignerPosition));
            }

            sObject.Any = xmlRecord;

            return sObject;
        }

        #endregion
    }
}
