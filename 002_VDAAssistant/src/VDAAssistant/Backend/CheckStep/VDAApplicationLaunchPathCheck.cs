/*
 * Verifies, on server operating systems only, that every application the broker reports for this
 * machine resolves to an executable file on disk; other systems get a Skipped result. StartStep
 * calls the list-level CheckApplicationLaunchPath, which fetches the applications, loops over them
 * and calls the per-application overload. That overload expands environment variables and, for
 * names without an extension, retries with .exe and .com. Each attempt goes through the string
 * overload, which probes the literal path, then the working directory, then each PATH entry. The
 * list-level method may write Message itself, and StartStep keeps that text over its generic
 * failure text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.PowerShellHelper;
using VDAAssistant.Backend.Utility;


namespace VDAAssistant.Backend.CheckStep
{
    //check whether all applications published on this VDA can be found.  
    public class VDAApplicationLaunchPathCheck: BaseCheck
    {
        /// <summary>
        /// Marks the step as a session-launch check that needs administrator rights.
        /// </summary>
        public VDAApplicationLaunchPathCheck()
        {
            Name = "VDA Application Launch Path";
            Description = "Check to make sure all applications for this VDA can be found";
            FlowType = CommonInterface.CheckType.SessionLaunch;
            NeedsAdminPrivilege = true;

        }

        public override void StartStep()
        {
            FileLog.Instance.InfoFormat(">>>>Step {0}: ({1})  Begin. <<<<", StepNumber, Name);
            // Message is cleared so that, after a failure, a non-empty value can only have come
            // from CheckApplicationLaunchPath listing the missing applications.
            Message = null;
            string applicationErrorMessage = "";
            if (Variable.BIsServerOs)
            {
                if (CheckApplicationLaunchPath(ref applicationErrorMessage))
                {
                    Result = CommonInterface.CheckStatus.Passed;
                    Message = ResourceHelper.TranslateMessage("AppPath_Success");
                }
                else
                {
                    // An empty Message means the failure came from an exception or a null
                    // application list; then the text passed out through the ref argument, which
                    // may still be empty, is used instead.
                    if(string.IsNullOrEmpty(Message))
                    {
                        Message = ResourceHelper.TranslateMessage("AppPath_Failure", applicationErrorMessage);
                    }
                    
                    Result = CommonInterface.CheckStatus.Failed;
                }
            }
            else
            {
                Result = CommonInterface.CheckStatus.Skipped;
                Message = ResourceHelper.TranslateMessage("Step_Skipped");
            }
            FileLog.Instance.DebugFormat("[UI Message] {0}", Message);

            IsFinished = true;
            FileLog.Instance.InfoFormat("<<<< Step {0}: {1} End. Test {2}. >>>>", StepNumber, Name, Result);
        }

        /// <summary>
        /// Returns true when no applications are published or all are found, and false otherwise.
        /// On the two named exception types the exception text is passed out through message; any
        /// other exception is only logged and leaves message as it was.
        /// </summary>
        protected bool CheckApplicationLaunchPath(ref string message)
        {
            try
            {
                //Query the Delivery Controller to obtain a list of applications that are assigned to this VDA
                IEnumerable<ApplicationDetails> applications = BrokerRequests.GetApplications();
                // A null list counts as failure without touching Message or message.
                if (applications == null)
                {
                    return false;
                }


                // An empty list is a pass, since there is nothing to look for.
                if (applications.Count() <= 0)
                {
                    FileLog.Instance.InfoFormat("No Applications are published for this VDA");
                    return true;
                }

                bool fileExistenceCheckPassed = true;

                //Split the Environment Variable PATH into its constituent components
                var path = Environment.GetEnvironmentVariable("PATH").Split(';');

                //check for presence of each application executable on this VDA
                List<string> notPresentApps = new List<string>();

                // Every application is checked even after one fails, so the final message names
                // all missing ones, e.g. "A, B".
                foreach (ApplicationDetails app in applications)
                {
                    FileLog.Instance.InfoFormat("Checking for presense of {0}", app);
                    //Check if the Executable exists. If it does not, the check fails
                    if (!CheckApplicationLaunchPath(app, path))
                    {
                        fileExistenceCheckPassed = false;
                        notPresentApps.Add(app.Name);
                        FileLog.Instance.InfoFormat("Could not find executable {0}", app.Executable);
                    }
                }
                if (!fileExistenceCheckPassed)
                {
                    Message = ResourceHelper.TranslateMessage("AppPath_Failed_Bad_Path",
                        string.Join(", ", notPresentApps.ToArray()));
                }
                return fileExistenceCheckPassed;
            }
            catch (BrokerRequests.DdcNotFoundException ex)
            {
                FileLog.Instance.InfoFormat("Failed to Check Application Paths: {0}", ex.Message);
                message = ex.Message;
            }
            catch (Obrotro.Broker.Admin.SDK.SdkOperationException ex)
            {
                FileLog.Instance.InfoFormat("Failed to Check Application Paths: {0}", ex.Message);
                message = ex.Message;                    
            }
            catch (Exception ex)
            {
                FileLog.Instance.InfoFormat("Failed to Check Application Paths: {0}", ex);
            }

            return false;
        }

        // resolve environment variables prior to calling this method.
        protected bool CheckApplicationLaunchPath(string executable, string workingDirectory, string[] path)
        {
            // Order of probes: the path as given (absolute, or relative to the current directory),
            // then workingDirectory joined with it, then each PATH entry joined with it; the first
            // hit wins.
            if (File.Exists(executable))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(workingDirectory) && File.Exists(Path.Combine(workingDirectory, executable)))
            {
                return true;
            }

            // An empty PATH entry, such as one after a trailing ';', makes Path.Combine return the
            // executable unchanged, and an absolute executable makes every combination return
            // itself.
            foreach (string pathEntry in path)
            {
                if (File.Exists(Path.Combine(pathEntry, executable)))
                {
                    return true;
                }
            }

            return false;
        }

        protected bool CheckApplicationLaunchPath(ApplicationDetails app, string[] path)
        {
            // Expand envrionment variables in the paths
            string executable = Environment.ExpandEnvironmentVariables(app.Executable);
            string workingDirectory = Environment.ExpandEnvironmentVariables(app.WorkingDirectory);

            if (CheckApplicationLaunchPath(executable, workingDirectory, path))
            {
                return true;
            }

            //The Executable for an application might not have an extension. Try the most obvious alternative extensions. 
            if (!string.IsNullOrEmpty(Path.GetExtension(executable)))
            {
                // A name such as "tool.cmd" already has an extension, so no suffix is tried;
                // "tool" would go on to "tool.exe" and then "tool.com".
                return false;
            }

            foreach (var extension in new string[] { ".exe", ".com" })
            {
                if (CheckApplicationLaunchPath(executable + extension, workingDirectory, path))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
