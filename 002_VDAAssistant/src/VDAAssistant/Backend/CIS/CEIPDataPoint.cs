/*
 * Holds the usage data for one check run as string properties, plus an ordered list of per-step
 * records. AddCheckStep builds a CheckStepRecord from three strings and appends it, so the list
 * keeps the order in which steps were added.
 */
using System.Collections.Generic;

namespace VDAAssistant.Backend.CIS
{
    /// <remarks>
    /// Do not apply getter/setter or field rename/removal refactoring on these classes.
    /// </remarks>
    public class CEIPDataPoint
    {
        public string CHAVerson { get; set; }
        public string VDAVersion { get; set; }
        public string VDAOSVersion { get; set; }
        public string Platform { get; set; }
        public string CheckRunningTime { get; set; }
        public string CheckBeginningTime { get; set; }
        public string LogUUID { get; set; }
        public string CheckType { get; set; }
        /// <summary>
        /// Initialized empty, so AddCheckStep can append to a new instance without a null check.
        /// </summary>
        public List<CheckStepRecord> CheckList = new List<CheckStepRecord>();

        public void AddCheckStep(string step_uuid, string message_uuid, string step_result)
        {
            //parameter validation is omitted.
            CheckList.Add(new CheckStepRecord(step_uuid, message_uuid, step_result));
        }
    }

    public class CheckStepRecord
    {
        /// <summary>
        /// Stores the three strings exactly as given; null or empty values are accepted.
        /// </summary>
        public CheckStepRecord(string step_uuid, string message_uuid, string step_result){
            this.step_uuid = step_uuid;
            this.message_uuid = message_uuid;
            this.step_result = step_result;
        }
        public string step_uuid { get; set; }
        public string message_uuid { get; set; }
        public string step_result { get; set; }        
    }
}
