/*
 * Runs a health check on a remote VDA as a fixed series of steps. The steps copy the tool files to
 * the machine's admin share, run a PowerShell scan script against it, remove the copied files,
 * fetch the remote log, turn that log into per-step results, and, when enabled, launch a live
 * session. Each step has a rollback at the same index in a parallel list. Run walks the steps in
 * order and, on cancel or failure, calls one rollback. The steps share state through fields:
 * errorMessage goes from a failing step to Run, scriptpath from RemoteRun to RemoveFiles, tempFile
 * from CopyLog to ParseLog, and mTmpFiles from CopyFiles to RemoveTempFiles. All results, counts
 * and messages are reported through the ICheckProcess passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Properties;
using VDAAssistant.CommonInterface;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.Remote
{
    public class RemoteRunHelper
    {
        /// <summary>
        /// Full remote paths recorded by CopyFiles after each copy succeeds. RemoveTempFiles
        /// deletes them, whether it is called from the RemoveFiles step or from a rollback.
        /// </summary>
        private List<string> mTmpFiles;
        /// <summary>
        /// Local temporary PowerShell script written by RemoteRun. RemoveFiles deletes it, and its
        /// deletion result becomes that step's result.
        /// </summary>
        private string scriptpath;
        /// <summary>
        /// Local copy of the remote log. It stays null until CopyLog succeeds and is set back to
        /// null when CopyLog fails. ParseLog reads it and deletes it.
        /// </summary>
        private string tempFile;
        /// <summary>
        /// Translated message of the last step that failed. Run copies it into mrc.Message when a
        /// step returns false.
        /// </summary>
        private string errorMessage;
        /// <summary>
        /// Limit in seconds for the copy and delete retry loops. Each retry waits 1000 ms, so the
        /// loops stop once retries × 1000 reaches 30000.
        /// </summary>
        private int Timeout = 30;
        /// <summary>
        /// Receives the progress text, counters, per-step results and final status. It also
        /// supplies the cancel flag and the step list that ParseLog fills in.
        /// </summary>
        private ICheckProcess mrc;
        /// <summary>
        /// Steps in run order, each paired with its progress text. Run expects this list to have
        /// the same length and order as mStepRollBackList.
        /// </summary>
        private List<KeyValuePair<StepFunction, string>> mStepList;
        /// <summary>
        /// Rollback for the step at the same index in mStepList, paired with its cancel text. Run
        /// calls at most one of these per run.
        /// </summary>
        private List<KeyValuePair<StepFunction, string>> mStepRollBackList;
        
        /// <summary>
        /// Equals the length of mStepList when the flag reads the same as it did at construction: 5
        /// fixed steps, or 6 with the live session step.
        /// </summary>
        public static int StepCount
        {
            get { return Variable.LiveSessionCheckParameters.CQLCheckEnabled ? fixedStepCount + 1 : fixedStepCount; }
        }

        /// <summary>
        /// The live session step is appended last so that it runs after ParseLog has filled in
        /// every reported step. Its rollback goes to index 5 so that both lists stay aligned.
        /// </summary>
        public RemoteRunHelper(ICheckProcess checkProcess)
        {
            mrc = checkProcess;
            tempFile = null;
            mTmpFiles = new List<string>();
            mStepList = new List<KeyValuePair<StepFunction, string>>
            {
               new KeyValuePair<StepFunction, string>(CopyTool, "Copying files to your remote VDA..."),
               new KeyValuePair<StepFunction, string>(RemoteRun, "Analyzing your remote VDA..."),
               new KeyValuePair<StepFunction, string>(RemoveFiles, "Removing files from your remote VDA..."),
               new KeyValuePair<StepFunction, string>(CopyLog, "Copying log from your remote VDA..."),
               new KeyValuePair<StepFunction, string>(ParseLog, "Showing your remote VDA result...")
            };
            mStepRollBackList = new List<KeyValuePair<StepFunction, string>>
            {
               new KeyValuePair<StepFunction, string>(CopyToolRollBack, "Cancel copying files to your remote VDA..."),
               new KeyValuePair<StepFunction, string>(RemoteRunRollBack, "Cancel analyzing your remote VDA..."),
               new KeyValuePair<StepFunction, string>(RemoveFilesRollBack, "Cancel removing files from your remote VDA..."),
               new KeyValuePair<StepFunction, string>(CopyLogRollBack, "Cancel copying log from your remote VDA..."),
               new KeyValuePair<StepFunction, string>(ParseLogRollBack, "Cancel showing your remote VDA result...")
            };
            if (Variable.LiveSessionCheckParameters.CQLCheckEnabled)
            {
                mStepList.Add(new KeyValuePair<StepFunction, string>(LaunchLiveSession, "Launch a live session to your remote VDA..."));
                mStepRollBackList.Add(new KeyValuePair<StepFunction, string>(LaunchLiveSessionRollBack, "Cancel launching a live session to your remote VDA..."));
            }
        }

        /// <summary>
        /// i counts completed steps, so it indexes the step about to run. The cancel flag is only
        /// read between steps, never while a step is running. When every step returns true, Run
        /// sets no final status; postSuccessResult, postFailureResult or LaunchLiveSession set it.
        /// </summary>
        public void Run()
        {
            try
            {
                int i = 0;
				FileLog.Instance.Info("");
                FileLog.Instance.Info("Start VDA health remote check...");
                foreach (KeyValuePair<StepFunction, string> step in mStepList)
                {
                    // On cancel, only the last completed step is rolled back. For example, a
                    // cancel before RemoveFiles (i = 2) runs RemoteRunRollBack, which also removes
                    // the copied files. A cancel before the first step runs no rollback.
                    if (mrc.CancelFlag)
                    {
                        if (i > 0)
                        {
                            mrc.CurrentProgressBarMessage = mStepRollBackList[i - 1].Value;
                            mStepRollBackList[i - 1].Key();
                        }
                        mrc.RemoteCancelFlag = true;
                        mrc.IsFinished = true;
                        mrc.Result = CheckStatus.Cancelled;
                        mrc.Message = "Current VDA health remote check was cancelled.";
                        // Index i is the step that would have run next. Its cancel text is what
                        // gets logged.
                        FileLog.Instance.InfoFormat("VDA health remote check was cancelled at {0}", mStepRollBackList[i].Value);
                        FileLog.Instance.Info(mrc.Message);
                        Variable.ReturnCode = (int)mrc.Result;
                        break;
                    }
                    mrc.CurrentProgressBarMessage = step.Value;
                    // On failure, the failed step's own rollback undoes its partial work. For
                    // example, CopyToolRollBack removes the files copied before the error. The
                    // return values of rollbacks are ignored.
                    if (!step.Key())
                    {
                        FileLog.Instance.InfoFormat("VDA health remote check was failed at {0}", mStepRollBackList[i].Value);
                        mrc.CurrentProgressBarMessage = mStepRollBackList[i].Value;
                        mStepRollBackList[i].Key();
                        mrc.RemoteErrorFlag = true;
                        mrc.IsFinished = true;
                        mrc.Result = CheckStatus.Failed;
                        // This is an assignment, not an increment, so a run that fails at this
                        // level reports one failure whatever earlier parsing counted.
                        mrc.FailureCheckStepsCount = 1;
                        mrc.Message = errorMessage;
                        break;
                    }
                    // FinishCheckStepsCount grows only for steps that returned true, so a
                    // cancelled or failed run leaves it at the number of steps done.
                    i++;
                    mrc.FinishCheckStepsCount++;
                }
            }
            catch (Exception e)
            {
                // Most steps catch their own exceptions. Errors that reach this point come from
                // LaunchLiveSession, which has no catch, or from the failure handling here, and
                // they are reported as ExecuteError rather than Failed.
                mrc.RemoteErrorFlag = true;
                mrc.IsFinished = true;
                mrc.Result = CheckStatus.ExecuteError;
                mrc.ExceptionMessage = string.Format("VDA health remote check FAILED: {0}", e.Message);
                FileLog.Instance.ErrorFormat("VDA health remote check FAILED: {0}", e);
            }
            finally
            {
                // Runs after success, cancel, failure and exceptions alike. It releases the
                // connection to whatever share Variable.adminShare currently holds.
                NetworkNativeMethods.DisconnectTarget(Variable.RemoteVDAName, Variable.adminShare);
            }
        }
        
        /// <summary>
        /// Connects to the admin share with the remote credentials and copies every file in
        /// Variable.fileList from the local folder. Any exception, including a copy that ran out of
        /// time in CopyFiles, makes the step return false. Files copied before the error stay in
        /// mTmpFiles for the rollback.
        /// </summary>
        private bool CopyTool()
        {
            try
            {
                // The result has the form \\machine\Admin$\Temp. It is stored globally because
                // RemoteRunRollBack, CopyLog and Run's finally block all read it.
                Variable.adminShare = @"\\" + Variable.RemoteVDAName + @"\Admin$\Temp";
                NetworkNativeMethods.ConnectTarget(Variable.adminShare, Variable.RemoteVDAName, Variable.RemoteUserName, Variable.RemotePassword, IntPtr.Zero);
                // Relative names are placed under the admin share, while rooted names are used as
                // they are (see CopyFiles).
                foreach (string file in Variable.fileList)
                {
                    CopyFiles(Variable.adminShare, Path.Combine(Variable.localLogFolderPath, file), file);
                }
                // The copied program logs into the folder that CopyLog fetches its log from.
                XMLHelper.UpdateLogPath(Path.Combine(Variable.logFolderName, "ObrotroHealthAssistant.log"), Path.Combine(Variable.adminShare, "log4net.config"));
                return true;
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Copy_Tool");
                FileLog.Instance.Info(errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Undoes CopyTool by deleting whatever it managed to copy. RemoveTempFiles handles its own
        /// retries, so the catch only covers errors outside that loop.
        /// </summary>
        private bool CopyToolRollBack()
        {
            try
            {
                RemoveTempFiles();
                return true;
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Runs the embedded scan script from a local runspace. The script is given the remote
        /// machine and credentials, and it is expected to run the checks there and leave its log in
        /// the share folder that CopyTool configured. Success means the pipeline produced no error
        /// records, and any exception also fails the step.
        /// </summary>
        private bool RemoteRun()
        {
            try
            {
                // The script text comes from the resources and is written to a temporary file,
                // because Command is built from a script path.
                scriptpath = FileUtil.CreateTemporaryPowerShellScriptFile(Resource.RemoteScanScript);
                // Both the runspace and the PowerShell object are disposed at the end of this
                // method, whether it returns or throws.
                using var executerunspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
                executerunspace.Open();
                using var scriptinvoker = PowerShell.Create(executerunspace);
                var pipeline = executerunspace.CreatePipeline();
                var myCommand = new Command(scriptpath);
                var parameterCollection = new Collection<CommandParameter>();
                // Name/value pairs. The loop below reads them two at a time, so the array must
                // keep an even length with each name directly before its value.
                var arguments = new[] { "-ComputerName", Variable.RemoteVDAName, "-UserName", Variable.RemoteUserName, "-Password", Variable.RemotePassword };
                for (int i = 0; i < arguments.Length; i += 2)
                {
                    var cmdpara = new CommandParameter(arguments[i], arguments[i + 1]);
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }

                // This flag is sent as the integer 1 or 0, whereas the PVS and UPM flags below are
                // sent as the strings "yes" or "no". The script receives whichever form is given.
                if (Variable.UploadCISEnabled)
                {
                    var cmdpara = new CommandParameter("-UploadCISEnabled", 1);
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }
                else
                {
                    var cmdpara = new CommandParameter("-UploadCISEnabled", 0);
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }

                if (Variable.PVSCheckEnabled)
                {
                    var cmdpara = new CommandParameter("-PVSCheckEnabled", "yes");
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }
                else
                {
                    var cmdpara = new CommandParameter("-PVSCheckEnabled", "no");
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }

                if (Variable.UPMCheckEnabled)
                {
                    var cmdpara = new CommandParameter("-UPMCheckEnabled", "yes");
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }
                else
                {
                    var cmdpara = new CommandParameter("-UPMCheckEnabled", "no");
                    parameterCollection.Add(cmdpara);
                    myCommand.Parameters.Add(cmdpara);
                }

                // Invoke blocks until the script finishes. Errors the script writes do not throw;
                // they are collected in pipeline.Error, which is checked next.
                pipeline.Commands.Add(myCommand);
                pipeline.Invoke();
                // Success depends only on whether the pipeline wrote any errors; the script's
                // output is not checked. The count is taken before the errors are read off.
                bool succeeded = pipeline.Error.Count == 0;
                if (!succeeded)
                {
                    // ReadToEnd takes every error the script wrote, each an error record.
                    foreach (var errorRecord in pipeline.Error.ReadToEnd())
                    {
                        FileLog.Instance.Debug("Remote execution failure: " + errorRecord);
                    }
                    errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Remote_Run");
                    FileLog.Instance.Info(errorMessage);
                }
                executerunspace.Close();
                // This is only reached if no exception was thrown. On an exception the runspace is
                // closed when it is disposed.
                return succeeded;
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Remote_Run");
                FileLog.Instance.Info(errorMessage);
                FileLog.Instance.Info(ResourceHelper.TranslateMessage("Remote_Error_Remote_Run_Suggestion"));
                return false;
            }
        }

        /// <summary>
        /// Used when RemoteRun fails or when a cancel arrives just before RemoveFiles. It removes
        /// the copied tools and the local script, then the remote log and its folder.
        /// Directory.Delete is not recursive, so a missing folder or one with leftover files
        /// throws, and the rollback returns false.
        /// </summary>
        private bool RemoteRunRollBack()
        {
            try
            {
                // The result of RemoveFiles is not checked here; the log cleanup goes ahead in any
                // case.
                RemoveFiles();
                FileUtil.SafeDelete(Path.Combine(Variable.adminShare, Variable.logFolderName, "ObrotroHealthAssistant.log"));
                Directory.Delete(Path.Combine(Variable.adminShare, Variable.logFolderName));
                return true;
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Deletes the copied tool files, then the local script. The step's result is the return
        /// value of FileUtil.SafeDelete on the script, because RemoveTempFiles catches its own
        /// errors for each file.
        /// </summary>
        private bool RemoveFiles()
        {
            try
            {
                RemoveTempFiles();
                return FileUtil.SafeDelete(scriptpath);
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Remove_Files");
                FileLog.Instance.Info(errorMessage);
                return false;
            }
        }

        /// <summary>
        /// Deleted files cannot be restored, so this rollback has nothing to undo.
        /// </summary>
        private bool RemoveFilesRollBack()
        {
            return true;
        }

        /// <summary>
        /// Moves the remote log to a local temporary file, then removes the remote log and its
        /// folder. A failure at any point, including a folder that still holds other files, fails
        /// the step and resets tempFile to null.
        /// </summary>
        private bool CopyLog()
        {
            try
            {
                // GetTempFileName creates an empty file. The copy below overwrites it, which is
                // why CopyTo is called with overwrite set to true.
                tempFile = Path.GetTempFileName();
                FileInfo remoteLog = new FileInfo(Path.Combine(Variable.adminShare, Variable.logFolderName, "ObrotroHealthAssistant.log"));
                remoteLog.CopyTo(tempFile, true);
                remoteLog.Delete();
                FileLog.Instance.DebugFormat("Remove file {0} successfully.", remoteLog.Name);
                // The folder is deleted only after its log has been copied and removed, since a
                // non-recursive delete throws on a folder that is not empty.
                Directory.Delete(Path.Combine(Variable.adminShare, Variable.logFolderName));
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Copy_Log");
                FileLog.Instance.Info(errorMessage);
                tempFile = null;
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Deletes the local log copy. After a failed CopyLog, tempFile is null, so the FileInfo
        /// constructor throws, the catch returns false, and Run ignores that result.
        /// </summary>
        private bool CopyLogRollBack()
        {
            try
            {
                new FileInfo(tempFile).Delete();
                return true;
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Copies a single file to the share, retrying once a second while the target is still
        /// missing. A file that already exists on the share counts as copied: no copy is made, but
        /// the file is still recorded for removal.
        /// </summary>
        private void CopyFiles(string adminShare, string localFilePath, string remoteFileName, bool bKeepSrc = false)
        {
            var remoteFile = string.Empty;

            // Path.Combine would also return the rooted name unchanged. This branch keeps
            // remoteFile as exactly the caller's string.
            if (Path.IsPathRooted(remoteFileName))
            {
                remoteFile = remoteFileName;
            }
            else
            {
                remoteFile = Path.Combine(adminShare, remoteFileName);
            }
            var retryTimes = 0;
            var waitTime = 1000;

            // With Timeout at 30 and waitTime at 1000, retries continue while retryTimes is 29 or
            // less, which allows at most 30 attempts, about 30 seconds.
            while (!File.Exists(remoteFile) && (retryTimes * waitTime) < (Timeout * 1000))
            {
                try
                {
                    // A successful copy makes File.Exists true, which ends the loop. retryTimes is
                    // increased only in the catch.
                    File.Copy(localFilePath, remoteFile, true);
                }
                catch (Exception e)
                {
                    string s = string.Format("Try to copy file: {0}, retry time: {1}", remoteFileName, ++retryTimes);
                    FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception",e.Message));
                    Thread.Sleep(waitTime);
                }
            }
            if (!File.Exists(remoteFile))
            {
                // Every try failed until the time limit; CopyTool reports the failure.
                throw new IOException(string.Format("The file {0} could not be copied to the VDA.", remoteFileName));
            }
            FileLog.Instance.DebugFormat("Copy file {0} successfully.", remoteFileName);
            // Only files confirmed to exist are recorded, so RemoveTempFiles never sees a path
            // whose copy never landed.
            mTmpFiles.Add(remoteFile);
        }

        /// <summary>
        /// Deletes each recorded remote file, retrying once a second. Errors for each file are
        /// caught and logged, so this method does not throw for an undeletable file; the loop gives
        /// up when the time runs out.
        /// </summary>
        private void RemoveTempFiles()
        {
            foreach (string tmpFile in mTmpFiles)
            {
                // retryTimes starts at 1. After k failed attempts it equals k + 1, and the loop
                // stops once that reaches 30, so each file gets at most 29 attempts.
                int retryTimes = 1;
                int waitTime = 1000;
                do
                {
                    try
                    {
                        // The read-only attribute is cleared first, because File.Delete cannot
                        // remove a read-only file.
                        File.SetAttributes(tmpFile, FileAttributes.Normal);
                        File.Delete(tmpFile);
                    }
                    catch (FileNotFoundException)
                    {
                        FileLog.Instance.DebugFormat("The file {0} has already been deleted.", tmpFile);
                    }
                    catch (Exception e)
                    {
                        string s = string.Format("Try to remove file: {0}, Retry time: {1}.", tmpFile, retryTimes++);
                        FileLog.Instance.DebugFormat(s, e.Message);
                        Thread.Sleep(waitTime);
                    }
                } while (File.Exists(tmpFile) && (retryTimes * waitTime) < Timeout * 1000);
                FileLog.Instance.DebugFormat("Remove file {0} successfully.", tmpFile);
            }
        }

        /// <summary>
        /// Turns the fetched remote log into step results and appends a copy of it to a local log
        /// under &lt;assembly folder&gt;\&lt;log folder&gt;\Remote\&lt;VDA name&gt;. AppendText
        /// adds to the file from earlier runs instead of replacing it. The method returns true even
        /// when the log ends early; in that case the outcome is reported through mrc.
        /// </summary>
        private bool ParseLog()
        {
            string line;
            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string VDTDir = Path.Combine(currentDir, Variable.logFolderName, "Remote", Variable.RemoteVDAName);
            try
            {
                if (!Directory.Exists(VDTDir))
                {
                    Directory.CreateDirectory(VDTDir);
                }
                if (currentDir != null)
                {
                    FileInfo tempLogFile = new FileInfo(tempFile);
                    using StreamReader sr = new StreamReader(tempFile);
                    using StreamWriter sw = File.AppendText(Path.Combine(VDTDir, "ObrotroHealthAssistant.log"));
                    int i = 0;
                    // The live session step is the last entry in AllCheckSteps and runs locally in
                    // LaunchLiveSession, so the remote log reports one fewer result when that
                    // check is enabled.
                    int max = Variable.LiveSessionCheckParameters.CQLCheckEnabled ? mrc.AllCheckSteps.Count - 1 : mrc.AllCheckSteps.Count;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // parseLine advances i by at most one per call, so checking after each
                        // call finds i == max exactly when the last reported step has been parsed.
                        parseLine(line, sr, sw, ref i);
                        if (i == max)
                        {
                            // The summary line follows the last result. postSuccessResult consumes
                            // and rewrites it, and the remaining lines are copied unchanged.
                            postSuccessResult(sr, sw);
                            while ((line = sr.ReadLine()) != null)
                            {
                                sw.WriteLine(line);
                            }
                            sr.Close();
                            sw.Close();
                            tempLogFile.Delete();
                            return true;
                        }
                    }
                    sr.Close();
                    sw.Close();
                    tempLogFile.Delete();
                    // The log ended early. If no more than two results were parsed, the remaining
                    // steps are marked Skipped. Otherwise they are left unfinished, and the run
                    // fails.
                    handleSkippedSteps(ref i, max);
                    postFailureResult(i, max);
                }
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                errorMessage = ResourceHelper.TranslateMessage("Remote_Error_Parse_Log");
                FileLog.Instance.Info(errorMessage);
                return false;
            }
            // Reached after an early end of the log. The step still succeeds, because the skipped
            // or failed outcome has already been written to mrc.
            return true;
        }

        /// <summary>
        /// mc is the End Test match, whose message group holds the status word, for example
        /// "Passed" from "T End. Test Passed. &gt;&gt;&gt;&gt;". nc is the Step-prefixed match of
        /// the same line. This method sets the current step's result and counters and files the
        /// step into the list for its flow type.
        /// </summary>
        private void parseResult(MatchCollection mc, MatchCollection nc)
        {
            if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.UpmConfig))
            {
                // For UPM steps, nc must have matched. Without the "Step N: name" prefix, nc[0]
                // throws, and ParseLog's catch fails the step.
                mrc.CurrentCheckStep.Name = nc[0].Groups["message"].Value;//update UPM_Config_Check step's name
                // A single trailing ".", "?" or "!" is dropped, or two characters when it is
                // followed by a space. For example, "Path is set. " becomes "Path is set". The "."
                // test cannot catch ". ", because that text ends with a space.
                if (mrc.CurrentCheckStep.Message.EndsWith(".") || mrc.CurrentCheckStep.Message.EndsWith("?") || mrc.CurrentCheckStep.Message.EndsWith("!"))
                    mrc.CurrentCheckStep.Message = mrc.CurrentCheckStep.Message.Substring(0, mrc.CurrentCheckStep.Message.Length - 1);
                else if (mrc.CurrentCheckStep.Message.EndsWith(". ") || mrc.CurrentCheckStep.Message.EndsWith("? ") || mrc.CurrentCheckStep.Message.EndsWith("! "))
                    mrc.CurrentCheckStep.Message = mrc.CurrentCheckStep.Message.Substring(0, mrc.CurrentCheckStep.Message.Length - 2);
            }
            // This runs before the result is set, using the same status word, so link selection
            // sees the raw log status.
            PreprocessForAllChecks(mrc.CurrentCheckStep, mc[0].Groups["message"].Value);

            // "Passed" and "Warning" count as passing; only the fallthrough (for example "Failed")
            // increases FailureCheckStepsCount. Warnings are not counted in
            // SuccessCheckStepsCount.
            if (mc[0].Groups["message"].Value.Equals("Passed"))
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Passed;
                mrc.SuccessCheckStepsCount++;
            }
            else if (mc[0].Groups["message"].Value.Equals("Warning"))
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Warning;
            }
            else if (mc[0].Groups["message"].Value.Equals("Skipped"))
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Skipped;
            }
            else
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Failed;
                mrc.FailureCheckStepsCount++;
            }
            mrc.CurrentCheckStep.IsFinished = true;
            mrc.FinishedCheckSteps.Add(mrc.CurrentCheckStep);
            // Every flow type not named in these branches, the time zone check included, goes to
            // TimezoneRedirectionCheckSteps.
            if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.VDARegistration))
            {
                mrc.VDARegistrationCheckSteps.Add(mrc.CurrentCheckStep);
            }
            else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.SessionLaunch))
            {
                mrc.SessionLaunchCheckSteps.Add(mrc.CurrentCheckStep);
            }
            else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.PVSLicenseStatus))
            {
                mrc.PVSCheckSteps.Add(mrc.CurrentCheckStep);
            }
            else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.UpmConfig))
            {
                mrc.UpmConfigCheckSteps.Add(mrc.CurrentCheckStep);
            }
            else
            {
                mrc.TimezoneRedirectionCheckSteps.Add(mrc.CurrentCheckStep);
            }
        }

        /// <summary>
        /// The caller's i is the index of the next step in AllCheckSteps. It only advances when a
        /// UI Message line is followed by an End Test line, and both lines are consumed together.
        /// controllerPattern lines supply the controller name used for the time sync recheck.
        /// </summary>
        private void parseLine(string line, StreamReader sr, StreamWriter sw, ref int i)
        {
            // Gives the timestamp and the message text of a UI Message line. The step's identity
            // is not read from the line; it comes from its position i in AllCheckSteps.
            string uiMessagePattern = "^(?<timestamp>.+)\\[UI Message\\]+(?<message>.+)$";
            // For example, "T End. Test Failed. >>>>" gives timestamp "T " and message "Failed".
            string endTestPattern = "^(?<timestamp>.+)End. Test +(?<message>.+). >>>>$";
            // For example, "T Step 3: UPM Settings End. Test Passed. >>>>" gives message "UPM
            // Settings". parseResult uses that text as the UPM step's name.
            string stepEndTestPattern = "^(?<timestamp>.+)Step \\d+: +(?<message>.+) End. Test [A-Za-z]+. >>>>$";
            // Captures the text after the last "Controller:" on the line, because the leading .*
            // is greedy.
            string controllerPattern = "^.*Controller:+(?<message>.+)$";
            MatchCollection mr = null;
            // The list is created anew on each call, so the time sync recheck only receives a
            // controller found on the same line as the UI Message. If there is none, it gets an
            // empty list.
            List<string> TimeSyncDDCList = new List<string>();
            MatchCollection mc1 = Regex.Matches(line, uiMessagePattern, RegexOptions.Singleline);
            MatchCollection mcController = Regex.Matches(line, controllerPattern, RegexOptions.Singleline);
            if (mcController.Count > 0)
                TimeSyncDDCList.Add(mcController[0].Groups["message"].Value);

            // The log must list UI Message lines in the same order as AllCheckSteps, because the
            // nth such line is assigned to AllCheckSteps[n].
            if (mc1.Count > 0)
            {
                mrc.CurrentCheckStep = mrc.AllCheckSteps[i];
                // Any time sync message other than the success text plus "." triggers a local
                // recheck. The recheck can replace the script's verdict with Passed, Warning or
                // Failed.
                if (mrc.CurrentCheckStep.Name.Equals("Time Sync with Controller") && !mc1[0].Groups["message"].Value.Trim().Equals(ResourceHelper.TranslateMessage("G_Success_Time_Sync_With_DDC") + "."))
                {
                    // doReCheckForTimeSync updates the counters itself. This step bypasses
                    // parseResult and PreprocessForAllChecks, so it is filed into
                    // VDARegistrationCheckSteps here.
                    doReCheckForTimeSync(TimeSyncDDCList);
                    mrc.CurrentCheckStep.IsFinished = true;
                    mrc.FinishedCheckSteps.Add(mrc.CurrentCheckStep);
                    mrc.VDARegistrationCheckSteps.Add(mrc.CurrentCheckStep);
                    // The original UI Message line is replaced by the recheck's message and link
                    // text. The End Test line below is rewritten with the recheck's result.
                    sw.WriteLine("{0}[UI Message] {1}", mc1[0].Groups["timestamp"].Value, mrc.CurrentCheckStep.Message + mrc.CurrentCheckStep.RefLinkText + ".");
                    // ReadLine returns null at the end of the file, which matches nothing here.
                    line = sr.ReadLine();
                    MatchCollection mc2 = Regex.Matches(line ?? "", endTestPattern, RegexOptions.Singleline);
                    if (mc2.Count > 0)
                    {
                        sw.WriteLine("{0}End. Test {1}. >>>>", mc2[0].Groups["timestamp"].Value, mrc.CurrentCheckStep.Result);
                    }
                    // i advances even when the next line is not an End Test line. That line is
                    // then not written to the local log.
                    i++;
                }
                else
                {
                    // The UI Message line and the line after it are both copied as they are. The
                    // message text is stored before parseResult trims it and picks its link.
                    sw.WriteLine(line);
                    mrc.CurrentCheckStep.Message = mc1[0].Groups["message"].Value;
                    // A log that ends here gives null, which matches nothing, so the step is left
                    // for ParseLog to handle with the other unreported steps.
                    line = sr.ReadLine();
                    // When the log has ended, line is null, and WriteLine writes an empty line.
                    sw.WriteLine(line);
                    MatchCollection mc2 = Regex.Matches(line ?? "", endTestPattern, RegexOptions.Singleline);
                    // stepEndTestPattern is tested on the End Test line itself. It only matches when that line
                    // also carries the "Step N: name" prefix.
                    mr = Regex.Matches(line ?? "", stepEndTestPattern, RegexOptions.Singleline);
                    // When there is no End Test match, i stays put and the consumed line is not
                    // checked for a UI Message, so the same step waits for the next UI Message
                    // line.
                    if (mc2.Count > 0)
                    {
                        parseResult(mc2, mr);
                        i++;
                    }
                }
            }
            else
            {
                sw.WriteLine(line);
            }
        }

        /// <summary>
        /// Sets the time sync step's result and message from ReCheckForTimeSync. It adds to the
        /// success or failure counter to match, and a Warning adds to neither.
        /// </summary>
        private void doReCheckForTimeSync(List<string> listOfDDC)
        {
            string message = "";
            if (ReCheckForTimeSync(listOfDDC, ref message))
            {
                // A true result with a message means at least one controller was in tolerance
                // while another failed, so the outcome is a warning rather than a pass.
                if (message.Length > 0)
                {
                    mrc.CurrentCheckStep.Result = CheckStatus.Warning;
                    // The wording depends only on the last failure recorded. The unreachable text
                    // is used when that failure was a controller time that could not be read.
                    if (message.Equals(ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time")))
                        mrc.CurrentCheckStep.Message = ResourceHelper.TranslateMessage("G_Warning_Time_Sync_With_DDC_Unreachable");
                    else
                        mrc.CurrentCheckStep.Message = ResourceHelper.TranslateMessage("G_Warning_Time_Sync_With_DDC");
                }
                else
                {
                    mrc.CurrentCheckStep.Result = CheckStatus.Passed;
                    mrc.CurrentCheckStep.Message = ResourceHelper.TranslateMessage("G_Success_Time_Sync_With_DDC");
                    mrc.SuccessCheckStepsCount++;
                }
            }
            else
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Failed;
                mrc.CurrentCheckStep.Message = message;
                // The spacing and the trailing "see " follow the form PreprocessAllChecksMessage
                // produces. The link text set below completes the sentence when parseLine writes
                // message + RefLinkText.
                mrc.CurrentCheckStep.Message = " " + mrc.CurrentCheckStep.Message + " For more information, see ";
                mrc.CurrentCheckStep.RefLink = ResourceHelper.TranslateMessage("RefLink_CTX227517");
                mrc.CurrentCheckStep.RefLinkText = ResourceHelper.TranslateMessage("RefLinkText_CTX227517");
                mrc.FailureCheckStepsCount++;
            }
        }

        /// <summary>
        /// Replaces the log's summary line with one built from the local counts, since a recheck
        /// may have changed the outcome. When the live session check is enabled, the final status
        /// is left to LaunchLiveSession.
        /// </summary>
        private void postSuccessResult(StreamReader sr, StreamWriter sw)
        {
            string keyWord1 = "All tests passed.";
            string keyWord2 = "One or more tests failed.";
            string output = "";
            // The line after the last result must exist. If the log ends there, line is null,
            // Regex.Split throws, and ParseLog fails.
            string line = sr.ReadLine();
            // Keeps only the prefix, usually the timestamp, before either summary phrase. For
            // example, "T All tests passed." keeps "T ". If neither phrase is found, the prefix is
            // empty.
            var splits = Regex.Split(line, keyWord1);
            if (splits.Length > 1)
            {
                output = splits[0];
            }
            else
            {
                splits = Regex.Split(line, keyWord2);
                if (splits.Length > 1)
                {
                    output = splits[0];
                }
            }

            // The written summary follows FailureCheckStepsCount, not the status the script
            // printed.
            if (mrc.FailureCheckStepsCount > 0)
            {
                sw.WriteLine(output + "One or more tests failed. Review the results and recommended actions for the failed test. Then run the health check again.");
            }
            else
            {
                sw.WriteLine(output + "All tests passed. The VDA can communicate and register with the Controller.");
            }
            // The status fields are set together under PropertyLock so that readers on other
            // threads see them as one update.
            if (!Variable.LiveSessionCheckParameters.CQLCheckEnabled)
            {
                lock (mrc.PropertyLock)
                {
                    mrc.IsFinished = true;
                    mrc.IsUPMFinished = true;
                    if (mrc.FailureCheckStepsCount > 0)
                    {
                        mrc.Result = CheckStatus.Failed;
                        mrc.Message = "Please fix the issues then check again. See below list for details.";
                        FileLog.Instance.Info("One or more tests failed. Review the results and recommended actions for the failed test. Then run the health check again.");
                    }
                    else
                    {
                        mrc.Result = CheckStatus.Passed;
                        mrc.Message = "Your VDA is able to register itself to Controller.";
                        FileLog.Instance.Info("All tests passed. The VDA can communicate and register with the Controller.");
                    }
                    Variable.ReturnCode = (int)mrc.Result;
                }
            }
        }

        /// <summary>
        /// Steps that were never reported are marked Skipped only when the log stopped within the
        /// first two results. The steps past that point are assumed not to have run. The live
        /// session step, past max, is left to LaunchLiveSession.
        /// </summary>
        private void handleSkippedSteps(ref int i, int max)
        {
            // For example, with max 10 and the log ending after two results (i = 2), steps 2 to 9
            // are marked Skipped and i becomes 10, so postFailureResult then changes nothing.
            if (i <= 2)
            {
                while (i < max)
                {
                    // Each skipped step is filed by flow type, following the same rules as
                    // parseResult.
                    mrc.CurrentCheckStep = mrc.AllCheckSteps[i];
                    mrc.CurrentCheckStep.Result = CheckStatus.Skipped;
                    mrc.CurrentCheckStep.Message = ResourceHelper.TranslateMessage("Step_Skipped");
                    mrc.CurrentCheckStep.IsFinished = true;
                    mrc.FinishedCheckSteps.Add(mrc.CurrentCheckStep);
                    if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.VDARegistration))
                    {
                        mrc.VDARegistrationCheckSteps.Add(mrc.CurrentCheckStep);
                    }
                    else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.SessionLaunch))
                    {
                        mrc.SessionLaunchCheckSteps.Add(mrc.CurrentCheckStep);
                    }
                    else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.PVSLicenseStatus))
                    {
                        mrc.PVSCheckSteps.Add(mrc.CurrentCheckStep);
                    }
                    else if (mrc.CurrentCheckStep.FlowType.Equals(CheckType.UpmConfig))
                    {
                        mrc.UpmConfigCheckSteps.Add(mrc.CurrentCheckStep);
                    }
                    else
                    {
                        mrc.TimezoneRedirectionCheckSteps.Add(mrc.CurrentCheckStep);
                    }
                    i++;
                }
            }
        }
        /// <summary>
        /// Called with i after handleSkippedSteps has run. It therefore only acts when the log
        /// stopped after more than two results.
        /// </summary>
        private void postFailureResult(int i, int max)
        {
            // This only changes anything when the log ended early past the first two results: the
            // steps after the last result never ran, which counts as one more failure.
            if (i < max)
            {
                lock (mrc.PropertyLock)
                {
                    mrc.IsFinished = true;
                    mrc.IsUPMFinished = true;
                    mrc.FailureCheckStepsCount++;
                    if (mrc.FailureCheckStepsCount > 0)
                    {
                        mrc.Result = CheckStatus.Failed;
                        mrc.Message = "Please fix the issues then check again. See below list for details.";
                        FileLog.Instance.Info("One or more tests failed. Review the results and recommended actions for the failed test. Then run the health check again.");
                    }
                    else
                    {
                        mrc.Result = CheckStatus.Passed;
                        mrc.Message = "Your VDA is able to register itself to Controller.";
                        FileLog.Instance.Info("All tests passed. The VDA can communicate and register with the Controller.");
                    }
                    Variable.ReturnCode = (int)mrc.Result;
                }
            }
        }

        /// <summary>
        /// Parsing only writes local results and the local log copy, so there is nothing remote to
        /// undo.
        /// </summary>
        private bool ParseLogRollBack()
        {
            return true;
        }

        /// <summary>
        /// Runs the final live session step locally and then sets the overall status. It has no
        /// try/catch, so an exception from StartStep reaches Run's catch and becomes ExecuteError.
        /// </summary>
        private bool LaunchLiveSession()
        {
            // The live session step is always the last entry in AllCheckSteps, one past the max
            // that ParseLog used.
            mrc.CurrentCheckStep = mrc.AllCheckSteps[mrc.AllCheckSteps.Count - 1];
            mrc.SessionLaunchCheckSteps.Add(mrc.CurrentCheckStep);
            // The session is only started when every earlier step passed or warned. Any failure,
            // including the extra one added by postFailureResult, makes this step Skipped.
            if (mrc.FailureCheckStepsCount == 0)
            {
                mrc.CurrentCheckStep.StartStep();
            }
            else
            {
                mrc.CurrentCheckStep.Result = CheckStatus.Skipped;
                mrc.CurrentCheckStep.Message = "The step is skipped";
            }
            mrc.CurrentCheckStep.IsFinished = true;
            mrc.FinishedCheckSteps.Add(mrc.CurrentCheckStep);
            // Only a Failed result adds to the failure count. A Skipped or Warning result leaves
            // it unchanged.
            if (mrc.CurrentCheckStep.Result == CheckStatus.Failed)
            {
                mrc.FailureCheckStepsCount++;
            }

            // This sets the final status even when ParseLog already did, so the live session
            // outcome is included in it.
            lock (mrc.PropertyLock)
            {
                mrc.IsFinished = true;
                mrc.IsUPMFinished = true;
                if (mrc.FailureCheckStepsCount > 0)
                {
                    mrc.Result = CheckStatus.Failed;
                    mrc.Message = "Please fix the issues then check again. See below list for details.";
                    FileLog.Instance.Info("One or more tests failed. Review the results and recommended actions for the failed test. Then run the health check again.");
                }
                else
                {
                    mrc.Result = CheckStatus.Passed;
                    mrc.Message = "Your VDA is able to register itself to Controller.";
                    FileLog.Instance.Info("All tests passed. The VDA can communicate and register with the Controller.");
                }
                Variable.ReturnCode = (int)mrc.Result;
            }
            return true;
        }

        /// <summary>
        /// Starting a session cannot be undone here, so this rollback has nothing to do.
        /// </summary>
        private bool LaunchLiveSessionRollBack()
        {
            return true;
        }

        /// <summary>
        /// Compares this machine's reading of the VDA clock with each controller's clock. The
        /// difference is computed in whole minutes. For example, 1 day
        /// and 3 minutes gives 1443. It returns true if any controller is within tolerance. message
        /// is overwritten by each failure, so it holds the last one. An empty list returns false
        /// with an empty message.
        /// </summary>
        private bool ReCheckForTimeSync(List<string> listOfDDC, ref string message)
        {
            // Counts the controllers found in tolerance. One is enough for a true result.
            int inSync = 0;
            foreach (string ddc in listOfDDC)
            {
                try
                {
                    if (!string.IsNullOrEmpty(ddc))
                    {
                        // The VDA's time is read again for each controller, so each comparison
                        // uses a fresh reading.
                        DateTime VDATime = SystemInfoHelper.GetDdcTimeV1(Variable.RemoteVDAName).ToUniversalTime();
                        DateTime ddcTime = SystemInfoHelper.GetDdcTimeV1(ddc);
                        // DateTime.MinValue marks a controller time that could not be read. That
                        // controller is skipped, and the unreachable message is recorded.
                        if (ddcTime.Equals(DateTime.MinValue))
                        {
                            message = ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time");
                            continue;
                        }
                        TimeSpan timeDifference = VDATime.Subtract(ddcTime.ToUniversalTime());
                        // Seconds are dropped. For example, 4 minutes 59 seconds gives 4. When the
                        // VDA is behind, every component is negative, so -1 day -3 minutes gives
                        // -1443 and Math.Abs makes it 1443.
                        int minutes = Math.Abs(timeDifference.Days * 24 * 60 + timeDifference.Hours * 60 + timeDifference.Minutes);
                        // A return value of 2 is treated as out of tolerance. Any other value
                        // counts the controller as in sync.
                        if (SystemInfoHelper.DisplayDifferenceOutput(minutes) == 2)
                        {
                            message = ResourceHelper.TranslateMessage("G_Fail_Time_Sync_With_DDC", minutes.ToString());
                        }
                        else
                        {
                            inSync++;
                        }
                    }
                    else
                    {
                        message = ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time");
                    }
                }
                catch (Exception e)
                {
                    FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                    message = ResourceHelper.TranslateMessage("G_Fail_Obtain_DDC_Time");
                }
            }
            // A controller that fails still overwrites message even when another was in sync.
            // doReCheckForTimeSync uses that mix to choose Warning.
            if (inSync > 0)
                return true;
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Steps not on this name list keep their message and links unchanged. For listed steps,
        /// the message is first trimmed down to the text before its link sentence. Passed clears
        /// the links. Warning or Failed picks the first matching link rule.
        /// </summary>
        private void PreprocessForAllChecks(ICheckStep checkStep, string result)
        {
            // Names of the steps whose messages end in a link sentence. A step renamed in the log,
            // such as a UPM step, is matched under its new name.
            List<string> ObrotroPolicyWithLinkList = new List<string> {
                    "Microsoft Group Policy Settings",
                    "Obrotro Group Policy Settings",
                    "Obrotro Hotfix Installation",
                    "Windows Hotfix Installation",
                    "VDA Remote Desktop Services Client Access Licenses",
                    "Session Launch Communication Port Availability",
                    "Session Launch Services Status",
                    "Session Launch Windows Firewall Configuration",
                    "VDA Software Installation",
                    "VDA Machine Domain Membership",
                    "VDA Communication Port Availability",
                    "VDA Services Status",
                    "Windows Firewall Configuration",
                    "Communication with Controller",
                    "Time Sync with Controller",
                    "VDA Registration Status",
                    "Obrotro Provisioning Licensing Status"
            };
            if (!ObrotroPolicyWithLinkList.Contains(checkStep.Name))
                return;
            // PreprocessAllChecksMessage reads and writes mrc.CurrentCheckStep, which is the step
            // parseResult passes in here.
            checkStep.Message = PreprocessAllChecksMessage(checkStep.Message);
            if (result.Equals("Passed"))
            {
                checkStep.RefLinkText = "";
                checkStep.RefLink = "";
                return;
            }
            // Compares the trimmed, translated template against the trimmed message using
            // MessageUUIDHelper's format match.
            Func<string, bool> IsMatchFormat = (key) => MessageUUIDHelper.IsMessageMatchFormat(ResourceHelper.TranslateMessage(key).Trim(), checkStep.Message.Trim());
            if (result.Equals("Warning"))
            {

                // The order of these rules matters, because fillStepLink takes the first true one.
                // The two rules based on the step name at the end act as fallbacks for hotfix
                // steps that matched no message.
                List<KeyValuePair<bool, string>> WarningList = new List<KeyValuePair<bool, string>>();
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Could_Not_Find_ICATS760WX64054"), "RefLink_CTX214888"));
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Could_Not_Find_ICAWS760WX86043"), "RefLink_CTX202353"));
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Could_Not_Find_ICAWS760WX64043"), "RefLink_CTX202354"));
                // This rule's key is empty. As the first match, it stops the later rules from
                // applying to these messages.
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Does_Not_Support_Before76")||IsMatchFormat("Failure_No_ICA_Session_Login"),""));
                WarningList.Add(new KeyValuePair<bool, string>(checkStep.Message.Trim().IndexOf(ResourceHelper.TranslateMessage("TS_License_In_Grace_Period").Trim())>=0, "RefLink_RDS_MicroSoft_Link"));
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Check_Allow_Time_Zone_Redirection_Policy"), "RefLink_CTX126099"));
                WarningList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_No_Use_Local_Time_Of_Client_Policy"), "RefLink_CTX126099"));
                WarningList.Add(new KeyValuePair<bool, string>(checkStep.Name == "Windows Hotfix Installation", "RefLink_Microsoft_Support"));
                WarningList.Add(new KeyValuePair<bool, string>(checkStep.Name == "Obrotro Hotfix Installation", "RefLink_CTX214888"));
                fillStepLink(WarningList, checkStep);
            }
            else if (result.Equals("Failed"))
            {
                // A status other than Passed, Warning or Failed, such as Skipped, falls through
                // both lists. Only its message is trimmed, and its links stay unchanged.
                List<KeyValuePair<bool, string>> ErrorList = new List<KeyValuePair<bool, string>>();
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("C_Fail_Access_Permission") || IsMatchFormat("C_Fail_Port_Occupied"), "RefLink_CTX227521"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("D_Fail_VDA_Service_Not_Found") || IsMatchFormat("D_Fail_VDA_Event_Logs") || IsMatchFormat("D_Fail_VDA_Service_Not_Running")|| IsMatchFormat("D_Fail_VDA_Service_Not_Permission"), "RefLink_CTX227526"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("Failure_Windows_Firewall_Check") || IsMatchFormat("E_Fail_Windows_Firewall_In") || IsMatchFormat("E_Fail_Windows_Firewall_Out"), "RefLink_CTX227516"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("TS_License_Error"), "RefLink_RDS_MicroSoft_Link"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("A_Fail_VDA_Software_Installation"), "RefLink_CTX227529"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("B_Fail_Contact_DC"), "RefLink_CTX235416"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("B_Fail_Domain_MemberShip") || IsMatchFormat("B_Fail_Retrieve_SID"), "RefLink_CTX227387"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("F_Fail_AD_Config") || IsMatchFormat("F_Fail_Invalid_DDC") || IsMatchFormat("F_Fail_List_DDC_Empty") || IsMatchFormat("F_Fail_Ping_DDC_WCF_Port") || IsMatchFormat("F_Fail_Reslove_Host") || IsMatchFormat("F_Fail_System_Host_File"), "RefLink_CTX227388"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("G_Fail_Obtain_DDC_Time") || IsMatchFormat("G_Fail_Time_Sync_With_DDC") || IsMatchFormat("Fail_Time_Sync_With_DDC_1") || IsMatchFormat("Fail_Time_Sync_With_DDC_2"), "RefLink_CTX227517"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("H_Failure_Registered"), "RefLink_CTX136668"));
                ErrorList.Add(new KeyValuePair<bool, string>(IsMatchFormat("PVS_EventLog_Error"), "RefLink_CTX233590"));
                // When no rule matches, RefLink and RefLinkText keep whatever values they had
                // before.
                fillStepLink(ErrorList, checkStep);
            }
        }

        /// <summary>
        /// Applies the first rule whose condition is true and stops. The text key is derived from
        /// the link key, so "RefLink_X" gives "RefLinkText_X". Replace changes every occurrence of
        /// "RefLink" in the key.
        /// </summary>
        public void fillStepLink(List<KeyValuePair<bool,string>> list, ICheckStep checkStep)
        {
            foreach (KeyValuePair<bool, string> rule in list)
            {
                if (rule.Key)
                {
                    checkStep.RefLinkText = ResourceHelper.TranslateMessage(rule.Value.Replace("RefLink", "RefLinkText"));
                    checkStep.RefLink = ResourceHelper.TranslateMessage(rule.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// Drops the final character of the current step's message, then cuts the message at the
        /// link sentence of the first template that matches. It returns " &lt;text before
        /// marker&gt;&lt;marker&gt; ", with the link text to be appended later.
        /// </summary>
        private string PreprocessAllChecksMessage(string message)
        {
            var keyWordList = new string[]{
                "Failure_Could_Not_Find_ICATS760WX64054",
                "Failure_Could_Not_Find_ICAWS760WX86043",
                "Failure_Could_Not_Find_ICAWS760WX64043",
                "Failure_Check_Allow_Time_Zone_Redirection_Policy",
                "Failure_Check_Allow_Time_Zone_Redirection_Disabled",
                "Failure_Use_Server_Timezone_Is_Selected",
                "Failure_No_Use_Local_Time_Of_Client_Policy",
                "Failure_KB2870165_Is_Not_Installed",
                "Failure_KB2998527_Is_Not_Installed",
                "Failure_Both_KB2870165_And_KB2998527_Are_Not_Installed",
                "Failure_Does_Not_Support_Before76",
                "TS_License_In_Grace_Period",
                "C_Fail_Access_Permission",
                "C_Fail_Port_Occupied",
                "D_Fail_VDA_Service_Not_Found",
                "D_Fail_VDA_Event_Logs",
                "D_Fail_VDA_Service_Not_Running",
                "D_Fail_VDA_Service_Not_Permission",
                "Failure_Windows_Firewall_Check",
                "E_Fail_Windows_Firewall_In",
                "E_Fail_Windows_Firewall_Out",
                "TS_License_Error",
                "A_Fail_VDA_Software_Installation",
                "B_Fail_Contact_DC",
                "B_Fail_Domain_MemberShip",
                "B_Fail_Retrieve_SID",
                "F_Fail_AD_Config",
                "F_Fail_Invalid_DDC",
                "F_Fail_List_DDC_Empty",
                "F_Fail_Ping_DDC_WCF_Port",
                "F_Fail_Reslove_Host",
                "F_Fail_System_Host_File",
                "G_Fail_Obtain_DDC_Time",
                "G_Fail_Time_Sync_With_DDC",
                "Fail_Time_Sync_With_DDC_1",
                "Fail_Time_Sync_With_DDC_2",
                "H_Failure_Registered",
                "PVS_EventLog_Error"
            };

            // This is unconditional and also updates the step. For example, "Port busy. For more
            // information, see X." becomes "Port busy. For more information, see X". An empty
            // message makes Substring throw, which ParseLog's catch turns into a failed step.
            message = mrc.CurrentCheckStep.Message = mrc.CurrentCheckStep.Message.Substring(0, mrc.CurrentCheckStep.Message.Length - 1);
            // Only the first matching keyword is used. When nothing matches, the result is the
            // message with its last character removed.
            foreach (string keyWord in keyWordList)
            {
                if (MessageUUIDHelper.IsMessageMatchFormat(ResourceHelper.TranslateMessage(keyWord), message))
                {
                    // The two hotfix messages end with a download sentence instead of the usual
                    // "For more information" marker.
                    if (keyWord.Equals("Failure_KB2870165_Is_Not_Installed") || keyWord.Equals("Failure_KB2998527_Is_Not_Installed"))
                    {
                        int index = mrc.CurrentCheckStep.Message.IndexOf("To avoid such impact, download and install this hotfix from", 0);
                        message = mrc.CurrentCheckStep.Message.Substring(0, index);
                        message = " " + message + "To avoid such impact, download and install this hotfix from ";
                    }
                    else if (keyWord.Equals("H_Failure_Registered"))
                    {
                        int i = mrc.CurrentCheckStep.Message.IndexOf("perform the tasks described in the following Obrotro article", 0);
                        message = mrc.CurrentCheckStep.Message.Substring(0, i);
                        message = " " + message + "perform the tasks described in the following Obrotro article: ";
                    }
                    else
                    {
                        // The marker must be present. Without it, IndexOf returns -1, Substring
                        // throws, and ParseLog fails. For example, "Port busy. For more
                        // information, see X" returns " Port busy. For more information, see ".
                        int index = mrc.CurrentCheckStep.Message.IndexOf("For more information, see", 0);
                        message = mrc.CurrentCheckStep.Message.Substring(0, index);
                        message = " " + message + "For more information, see ";
                    }
                    break;
                }
            }
            return message;
        }

        /// <summary>
        /// The number of entries the constructor always places in mStepList. StepCount adds one
        /// when the live session step is appended.
        /// </summary>
        private static int fixedStepCount = 5;
        /// <summary>
        /// The signature shared by every step and rollback: it takes no arguments and returns true
        /// on success. Run acts only on the steps' return values.
        /// </summary>
        private delegate bool StepFunction();


    }
}
