/*
 * Adds shared helpers to the check base class. Two static repair helpers run a fixed PowerShell
 * command against localhost through SystemInfoHelper and wrap the output, or the exception
 * message, in an AutoFixResult. The instance helpers append named Passed or Failed records to
 * ExecutedSteps and log each one.
 */
using System;
using System.Diagnostics;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Utility;
using VDAAssistant.CommonInterface;

/*
 * Class helper methods
*/
namespace VDAAssistant.Backend.CheckStep
{
    public partial class BaseCheck
    {
        /// <summary>
        /// checkName is used only in the log text; the command is the same for every caller.
        /// </summary>
        public static AutoFixResult RestartBrokerAgentService(String checkName)
        {
            AutoFixResult autoFixResult = new AutoFixResult();

            FileLog.Instance.Debug("Trying to fix problem [" + checkName + "] with following commands");
            // The pipeline starts the brokeragent service only when its status is not Running, so
            // calling this on a running service leaves it alone.
            autoFixResult.CommandForOutput = @" get-service -Name brokeragent | Where {$_.Status -ine 'Running'} | start-service " + Environment.NewLine;
            FileLog.Instance.Debug(autoFixResult.CommandForOutput);
            string res = "";
            try
            {
                res = SystemInfoHelper.InvokeRemotePowerShell("localhost", autoFixResult.CommandForOutput);
                // Success means the remote PowerShell call returned without throwing; its output
                // text becomes the result message.
                autoFixResult.Status = FixStatus.Success;
                autoFixResult.ResultMessage = res;
            }
            catch (Exception ex)
            {
                autoFixResult.Status = FixStatus.Failed;
                autoFixResult.ResultMessage = ex.Message;
                FileLog.Instance.Error(ex.Message);
            }
            FileLog.Instance.Debug(autoFixResult.ResultMessage);

            return autoFixResult;
        }


        public static AutoFixResult OutputPortOccupationDetail()
        {
            AutoFixResult autoFixResult = new AutoFixResult();
            // Lists connections on the fixed port set with each owning process name, sorted by
            // port. SilentlyContinue stops ports with no connections from raising errors, and
            // Out-String turns the objects into text.
            string command = "  get-nettcpconnection -LocalPort 80,443,1494,2598,8008,16500,16501,16502,16503,16504,16505,16506,16507,16508,16509 -ErrorAction SilentlyContinue | select LocalPort,State,@{Name='Process';Expression={(Get-Process -Id $_.OwningProcess).ProcessName}} |sort LocalPort | Out-String ";
            FileLog.Instance.InfoFormat("Ports are used by following processes: ");            
                      
            autoFixResult.CommandForOutput = command;
            
            FileLog.Instance.Info(
                autoFixResult.CommandForOutput
                );
            string res = "";

            try
            {
                res = SystemInfoHelper.InvokeRemotePowerShell("localhost", command);
                // Success only means the listing ran; it says nothing about whether any port is in
                // use.
                autoFixResult.Status = FixStatus.Success;
                autoFixResult.ResultMessage = res;
            }
            catch (Exception ex)
            {
                autoFixResult.Status = FixStatus.Failed;
                autoFixResult.ResultMessage = ex.Message;
                FileLog.Instance.Error(ex.Message);
            }
            FileLog.Instance.Info(autoFixResult.ResultMessage);
            return autoFixResult;
        }
        #region ToolMethod

        /// <summary>
        /// Result is a plain string that defaults to "Passed"; the Passed and Failed wrappers below
        /// pass fixed values.
        /// </summary>
        protected void AddCheckStepResult(string name, string result = "Passed", string message = ""){
            CheckStepResult step = new CheckStepResult() { Message = message, Name = name, Result = result };
            ExecutedSteps.Add(step);
            FileLog.Instance.DebugFormat("Add check step result:name={0},result={1},message={2}",name, result,message);
        }

        protected void AddCheckStepResultPassed(string name){
            AddCheckStepResult(name, "Passed", "");
        }

        protected void AddCheckStepResultFailed(string name, string message)
        {
            AddCheckStepResult(name, "Failed", message);
        }


        #endregion
    }
}
