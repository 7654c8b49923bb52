/*
 * Scans the Windows Application event log through WMI for recent error events from the
 * Streamprocess and Bnclient.exe sources and turns them into a readable report. The default
 * constructor builds the WQL query from configured event codes and a look-back window and runs it
 * at once. The other constructor accepts any IWMIObjectCollection, so CheckEventLog can run
 * against substitute data. CheckEventLog then returns false with translated text for each found
 * event, or true when none were found. Disposing the instance releases the query results when the
 * collection is disposable.
 */
using System;
using System.Collections.Generic;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Global;
using System.Security;
using System.Management;
using System.Text;
using System.Linq;
using System.Collections;
using static VDAAssistant.Backend.Utility.QueryWMIPVSData;

namespace VDAAssistant.Backend.Utility
{
    public class QueryWMIPVSData : IDisposable
    {
        public delegate bool Delegate_CheckIsPVSType();

        /// <summary>
        /// Read-only property access by name, the only part of a WMI object that CheckEventLog
        /// uses.
        /// </summary>
        public interface IWMIObject
        {
            object this[string key] { get; }
        }

        public interface IWMIObjectCollection
        {
            int Count { get; }
            IEnumerable<IWMIObject> GetObjectList();
        }

        public class WMIObject : IWMIObject
        {
            private ManagementObject real;
            public WMIObject(ManagementObject o)
            {
                real = o;
            }
            public object this[string key]
            {
                get
                {
                    return real[key];
                }
            }
        }

        /// <summary>
        /// Runs the query in its constructor and keeps the result set. The searcher is released
        /// right after Get, while the results live until Dispose.
        /// </summary>
        public class WMIObjectCollection : IWMIObjectCollection, IDisposable
        {
            private ManagementObjectCollection real;
            public WMIObjectCollection(string scopeString, string queryString)
            {
                var scope = new ManagementScope(scopeString);
                var query = new ObjectQuery(queryString);
                using var search = new ManagementObjectSearcher(scope, query);
                real = search.Get();
            }

            /// <summary>
            /// Uses the searcher's default scope when no scope string is given.
            /// </summary>
            public WMIObjectCollection(string queryString)
            {
                using var search = new ManagementObjectSearcher(queryString);
                real = search.Get();
            }

            public void Dispose()
            {
                real.Dispose();
            }

            public int Count
            {
                get
                {
                    return real.Count;
                }
            }
            public IEnumerable<IWMIObject> GetObjectList()
            {
                // ToArray wraps every result at call time, so the caller gets a fixed snapshot
                // instead of a lazy query over the collection.
                return real.OfType<ManagementObject>().Select(i => new WMIObject(i)).ToArray();
            }

        }

        /// <summary>
        /// WQL template: {0} takes the OR-joined EventCode test and {1} the quoted DMTF lower bound
        /// on TimeGenerated. EventType = 1 limits results to error entries.
        /// </summary>
        private static string wmiQueryFormat = "Select * from Win32_NTLogEvent Where Logfile = 'Application' AND ({0}) AND EventType = 1 AND (SourceName = 'Streamprocess' OR SourceName = 'Bnclient.exe') AND TimeGenerated >= {1}";

        /// <summary>
        /// Assignable field, defaulting to checkIsPVSType, so callers can swap in a different
        /// provisioning-type test.
        /// </summary>
        internal static Delegate_CheckIsPVSType CheckIsPVSType = checkIsPVSType;
        IWMIObjectCollection EventLogCollection;

        public QueryWMIPVSData(IWMIObjectCollection collection)
        {
            EventLogCollection = collection;
        }

        public QueryWMIPVSData()
        {
            // PVSEventLogCheckHours (-8) makes the scan look back over the last eight hours.
            EventLogCollection = new WMIObjectCollection(generateEventLogWmiQueryString(Constant.PVSLicenseErrorId, Constant.PVSEventLogCheckHours));
        }

        /// <summary>
        /// True only when the provisioning type reported by SystemInfoHelper is exactly
        /// "ProvisioningServices".
        /// </summary>
        public static bool checkIsPVSType()
        {
            return SystemInfoHelper.GetVDAProvisioningType().Equals("ProvisioningServices");
        }
        /// <summary>
        /// logMessage is appended to, not reset, except for event 1010. Returns false when any
        /// matching event exists and true otherwise. Example: events 6 and 26 each add "\n" plus
        /// their translated text, then a trailing newline follows.
        /// </summary>
        public bool CheckEventLog(ref string logMessage)
        {
            if (EventLogCollection.Count > 0)
            {
                FileLog.Instance.ErrorFormat("{0} error event logs have been found!", EventLogCollection.Count);
                foreach (IWMIObject eventlog in EventLogCollection.GetObjectList())
                {
                    logMessage += "\n";
                    switch (eventlog["EventCode"].ToString())
                    {
                        case "1010":
                            // Event 1010 discards all text collected so far, including what the
                            // caller passed in. The check after the switch then stops the loop, so
                            // the report shows only this message.
                            logMessage = ("\n" + ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID1010"));
                            break;

                        case "6":
                            logMessage += ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID6");
                            break;

                        case "26":
                            logMessage += ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID26");
                            break;

                        case "28":
                            logMessage += ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID28");
                            break;

                        case "30":
                            logMessage += ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID30");
                            break;

                        case "32":
                            logMessage = logMessage + ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID32");
                            break;

                        case "39":
                            logMessage = logMessage + ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID39");
                            break;

                        case "40":
                            logMessage = logMessage + ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID40");
                            break;

                        case "41":
                            logMessage = logMessage + ResourceHelper.TranslateMessage("PVS_EventLog_Error_ID41");
                            break;

                        // Unknown codes are logged but still leave the blank line added above.
                        default:
                            FileLog.Instance.InfoFormat("Can not find the message for Event ID:{0}", eventlog["EventCode"]);
                            break;
                    }

                    if (eventlog["EventCode"].ToString() == "1010")
                    {
                        break;
                    }
                }
                // The whole report is written to the error log before the trailing newline is
                // added.
                FileLog.Instance.Error(logMessage);
                logMessage += "\n";
                return false;
            }
            else
            {
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("PVS_EventLog_No_Error"));
                return true;
            }
        }

        /// <summary>
        /// Example: codes 6 and 26 give "EventCode = 6 OR EventCode = 26 OR ", and removing the
        /// last four characters drops the trailing " OR ".
        /// </summary>
        private string generateEventLogWmiQueryString(List<int> errorIDList, int checkHours)
        {
            StringBuilder errorIDExpression = new StringBuilder();
            foreach (int errorID in errorIDList)
            {
                errorIDExpression.Append("EventCode = " + errorID + " OR ");
            }
            if (errorIDExpression.Length > 0)
            {
                errorIDExpression = errorIDExpression.Remove(errorIDExpression.Length - 4, 4);
            }
            // checkHours is added to the current local time, so a negative value sets the lower
            // bound that many hours back. WMI needs the bound in DMTF format.
            string dateConditionString = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddHours(checkHours));
            return string.Format(wmiQueryFormat, errorIDExpression, "'" + dateConditionString + "'");
        }

        #region IDisposable

        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing.
            if (disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here.
                var disposableCollection = EventLogCollection as IDisposable;
                // The field is cleared before disposing, and a collection that does not implement
                // IDisposable is simply dropped.
                EventLogCollection = null;
                if (disposableCollection != null)
                {
                    disposableCollection.Dispose();
                }
            }

            disposed = true;
        }
        #endregion
    }
}
