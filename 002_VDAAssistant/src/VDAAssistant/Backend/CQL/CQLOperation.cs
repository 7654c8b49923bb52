/*
 * Asks a Controller over HTTP for the resources a domain user may launch, then picks one that is
 * served by the target VDA and starts the configured client with a generated ICA file. GetAppInfo
 * must run first: it refreshes the shared static state (credentials, the VDA's resolved address,
 * the controller address and the resource list) and posts a RequestAppData document.
 * LaunchICASession then walks that list, desktops before applications. For each candidate,
 * GetXAInfo asks the controller for a server address and a Ticket, and stores them in static
 * fields that SaveICAFile reads. Request and response XML pass through two files in the temp
 * folder, which ClearTempFile deletes around each exchange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using VDAAssistant.Backend.Global;
using VDAAssistant.Backend.LogFile;
using VDAAssistant.Backend.Properties;
using VDAAssistant.Backend.Utility;

namespace VDAAssistant.Backend.CQL
{
    /// <summary>
    /// All state is static, so overlapping calls from two threads would share the same credentials,
    /// temp files and resource list.
    /// </summary>
    public class CQLOperation
    {

        private static string ServerAddress;
        /// <summary>
        /// Set from the same response as ServerAddress, and written into the ICA file as
        /// LogonTicket.
        /// </summary>
        private static string Ticket;
        /// <summary>
        /// Path of the ICA file that SaveICAFile wrote last; it is passed to the client process.
        /// </summary>
        private static string ICAFileLocation;

        /// <summary>
        /// Both temp paths are null until the first InitialParameter call. Until then
        /// ClearTempFile's File.Exists checks return false and it deletes nothing.
        /// </summary>
        private static string requestFilePath;
        private static string responseFilePath;
        private static string VDAAddress;
        private static string DDCAddress;
        /// <summary>
        /// InitialParameter overwrites both credentials on every GetAppInfo call, so values set
        /// from outside last only until the next call.
        /// </summary>
        public static string Username { get; set; }
        public static string Password { get; set; }
        /// <summary>
        /// Replaced with an empty list on each InitialParameter call and filled only by a
        /// successful _readFromResponseFile. LaunchICASession reads it.
        /// </summary>
        private static List<AppDataInfo> appList;

        /// <summary>
        /// Returns an empty string on success and an error text otherwise. On success appList holds
        /// the resources from the controller's reply.
        /// </summary>
        public static String GetAppInfo()
        {
            // Deletes the temp files left by an earlier call, using the paths that call stored,
            // before InitialParameter sets them again.
            ClearTempFile();
            InitialParameter();
            //The username contains a domain,the domain will be the logon credential
            if (!Username.Contains("\\"))
            {
                return "The username must contain your account's domain name.";
            }
            //check whether the VDA's FQDN is resolved successfully
            if (string.IsNullOrEmpty(VDAAddress))
            {
                return "Could not resolve the VDA's FQDN to an IP address.";
            }
            //check whether the controller's FQDN is resolved successfully
            if (string.IsNullOrEmpty(DDCAddress))
            {
                return "Could not get the Controller's FQDN from the remote VDA.";
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = false;
            settings.OmitXmlDeclaration = true;
            settings.Encoding = Encoding.UTF8;
            // The request is written to a temp file and read back below, so its contents can be
            // checked on disk until ClearTempFile runs.
            XmlWriter xmlwriter = XmlWriter.Create(requestFilePath, settings);
            xmlwriter.WriteStartDocument();
            xmlwriter.WriteStartElement("NFuseProtocol");
            xmlwriter.WriteAttributeString("version", "5.5");
            
            xmlwriter.WriteStartElement("RequestAppData");
            // Scope is written with an empty string so the element has content and is emitted with
            // a closing tag rather than self-closed.
            xmlwriter.WriteStartElement("Scope");
            xmlwriter.WriteAttributeString("Traverse", "subtree");
            xmlwriter.WriteString("");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("DesiredDetails", "rade-offline-mode");
            xmlwriter.WriteElementString("DesiredDetails", "permissions");
            xmlwriter.WriteElementString("ServerType", "all");
            xmlwriter.WriteElementString("ClientType", "ica30");
            xmlwriter.WriteElementString("ClientType", "rade");
            xmlwriter.WriteElementString("ClientType", "content");
            xmlwriter.WriteStartElement("Credentials");
            xmlwriter.WriteElementString("UserName", Username.Substring(Username.IndexOf("\\") + 1));
            xmlwriter.WriteStartElement("Password");
            xmlwriter.WriteAttributeString("encoding", "ctx1");
            xmlwriter.WriteString(PasswordEncoder.Encode(Password));
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("Domain");
            xmlwriter.WriteAttributeString("type", "NT");
            xmlwriter.WriteString(Username.Substring(0, Username.IndexOf("\\")));
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("Clientname", Dns.GetHostName());
            xmlwriter.WriteStartElement("ClientAddress");
            xmlwriter.WriteAttributeString("addresstype", "dot");
            // Sends the first IPv4 address of the local host. If the host has none, FirstOrDefault
            // yields null and ToString throws, outside any try block, so the exception reaches the
            // caller.
            xmlwriter.WriteString(Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndDocument();
            xmlwriter.Flush();
            xmlwriter.Close();

            string url = "http://" + DDCAddress + ":" + Variable.LiveSessionCheckParameters.DDCXmlPort + "/scripts/wpnbr.dll";

            string requestXml = "";
            XmlDocument doc = new XmlDocument();
            doc.Load(requestFilePath);
            requestXml = doc.OuterXml;
            byte[] sendData = Encoding.UTF8.GetBytes(requestXml);
            WebRequest request = WebRequest.Create(url);
            // Errors while opening or writing the request stream are reported as a failure to
            // connect. Errors while reading the reply are reported separately below.
            try
            {
                request.ContentType = "text/xml";
                request.ContentLength = sendData.Length;
                request.Method = "POST";
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(sendData, 0, sendData.Length);
                requestStream.Close();
            }
            catch (Exception e)
            {
                ClearTempFile();
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return "Could not connect to the Controller.";
            }
            try
            {
                using WebResponse response = request.GetResponse();
                using StreamReader sr = new StreamReader(response.GetResponseStream());
                using StreamWriter sw = File.CreateText(responseFilePath);
                string responseClientData = sr.ReadToEnd();
                // Strips the DOCTYPE line, so the saved file carries no reference to the external
                // DTD when XmlDocument loads it later.
                responseClientData = responseClientData.Replace("<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">", "");
                sw.WriteLine(responseClientData);
                sw.Close();
            }
            catch (Exception e)
            {
                ClearTempFile();
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return "Could not get a response from the Controller.";
            }
            return _readFromResponseFile();
        }

        /// <summary>
        /// Returns an empty string when the response parses, or an error text. A missing response
        /// file also yields an empty string and leaves appList empty.
        /// </summary>
        private static string _readFromResponseFile()
        {
            string message = "";
            //the response and request files are generated under windows\temp 
            if (File.Exists(responseFilePath))
            {
                try
                {
                    StreamReader sr = File.OpenText(responseFilePath);
                    string[] sResLines = sr.ReadToEnd().Split('\n');
                    foreach (string line in sResLines)
                    {
                        //If there is error id item, it means that there are errors occurred during getting app info
                        if (line.Contains("<ErrorId>"))
                        {
                            // Trace for the line "<ErrorId>abc</ErrorId>": the start is 0+9=9 and
                            // the length is 12-0=12, so the substring is "abc</ErrorId". Replace
                            // then leaves "abc". This works only when both tags are on the same
                            // line.
                            string errString = line.Substring(line.IndexOf("<ErrorId>") + 9, line.IndexOf("</ErrorId>") - line.IndexOf("<ErrorId>")).Replace("</ErrorId", "");
                            message = "Errors occurred while getting app information from the Controller: " + errString;
                            sr.Close();
                            ClearTempFile();
                            break;
                        }
                    }
                    // Runs again after an early break has already closed the reader. Closing a
                    // reader twice is harmless.
                    sr.Close();
                    if (!string.IsNullOrEmpty(message))
                    {
                        return message;
                    }
                    XmlDocument doc = new XmlDocument();
                    // Resolves to the same path as responseFilePath.
                    doc.Load(System.IO.Path.GetTempPath() + "\\response.xml");
                    foreach (XmlNode appData in doc.GetElementsByTagName("AppData"))
                    {
                        // Child 0 and child 1 of each AppData node become InName and FName.
                        // IsDesktop is true when the node lists an rdp ClientType. A node with
                        // fewer than two children throws, and the catch below reports a parse
                        // failure.
                        AppDataInfo info = new AppDataInfo(appData.ChildNodes.Item(0).InnerText.Trim(), appData.ChildNodes.Item(1).InnerText.Trim(), appData.InnerXml.Contains("<ClientType>rdp</ClientType>"));
                        appList.Add(info);
                    }
                }
                catch (Exception)
                {
                    message = "Can not parse response from DDC.";
                }


            }
            return message;
        }

        /// <summary>
        /// One entry of the controller's resource list. InName names the resource both in the
        /// address request and in the ICA file.
        /// </summary>
        internal class AppDataInfo
        {
            public string InName { get; set; }
            public string FName { get; set; }
            public bool IsDesktop { get; set; }
            public AppDataInfo(string InName, string FName, bool IsDesktop)
            {
                this.InName = InName;
                this.FName = FName;
                this.IsDesktop = IsDesktop;
            }
        }

        /// <summary>
        /// LaunchICASession is a settable delegate, so callers can replace the launch step. By
        /// default it points to launchICASession.
        /// </summary>
        public delegate bool Delegate_LaunchICASession(ref string message);
        public static Delegate_LaunchICASession LaunchICASession { get; set; } = launchICASession;
        /// <summary>
        /// Returns false with message set when nothing could be launched or an exception occurred.
        /// It needs appList, the credentials and VDAAddress from a prior GetAppInfo.
        /// </summary>
        private static bool launchICASession(ref string message)
        {
            bool result = true;
            try
            {
                bool launched = false;
                //Firstly, try to find desktop type published resources
                foreach (AppDataInfo info in appList)
                {
                    if (info.IsDesktop && GetXAInfo(info.InName) && ServerAddress.Substring(0, ServerAddress.IndexOf(':')).Equals(VDAAddress))
                    {
                        launched = true;
                        // The false flag writes a windowed desktop layout with a connection bar.
                        // The application branch below passes true to get seamless mode.
                        SaveICAFile(info, false);
                        // Process.Start returns once the client process has started. The session
                        // itself is not awaited.
                        System.Diagnostics.Process.Start(Variable.LiveSessionCheckParameters.ICAClientPath, new[] { ICAFileLocation });
                        break;
                    }
                }
                //If there is no desktop-type resource, find published app
                if (!launched)
                {
                    foreach (AppDataInfo info in appList)
                    {
                        if (!info.IsDesktop && GetXAInfo(info.InName) && ServerAddress.Substring(0, ServerAddress.IndexOf(':')).Equals(VDAAddress))
                        {
                            launched = true;
                            SaveICAFile(info, true);
                            System.Diagnostics.Process.Start(Variable.LiveSessionCheckParameters.ICAClientPath, new[] { ICAFileLocation });
                            break;
                        }
                    }
                }
                if (!launched)
                {
                    // Reached when appList is empty or no entry resolved to the target VDA.
                    message = ResourceHelper.TranslateMessage("CQL_No_Resource");
                    result = false;
                }
            }
            catch (Exception e)
            {
                message = ResourceHelper.TranslateMessage("Hint_Exception", e.Message);
                result = false;
            }
            return result;
        }

        private static void InitialParameter()
        {
            // Cleared first, so a failed lookup below leaves them empty rather than those of an
            // earlier call.
            VDAAddress = null;
            DDCAddress = null;
            try
            {
                appList = new List<AppDataInfo>();
                // Credentials come from the alternate-login settings when IsLoginOtherUser is set,
                // and otherwise from the remote user.
                Username = Variable.LiveSessionCheckParameters.IsLoginOtherUser ? Variable.LiveSessionCheckParameters.LoginUserName : Variable.RemoteUserName;
                Password = Variable.LiveSessionCheckParameters.IsLoginOtherUser ? Variable.LiveSessionCheckParameters.LoginUserPassword : Variable.RemotePassword;
                requestFilePath = System.IO.Path.GetTempPath() + "\\test.xml";
                responseFilePath = System.IO.Path.GetTempPath() + "\\response.xml";
                // Takes the first address the resolver returns, which may be IPv4 or IPv6. With no
                // address, FirstOrDefault yields null and ToString throws, so the catch leaves
                // VDAAddress null.
                VDAAddress = Dns.GetHostAddresses(Variable.RemoteVDAName).FirstOrDefault().ToString();
                // The controller address is read by running a stored PowerShell script on the VDA
                // itself.
                DDCAddress = SystemInfoHelper.InvokeRemotePowerShell(Variable.RemoteVDAName, Properties.Resource.GetDDCScript);
            }
            catch (Exception e)
            {

                // Failures are only logged here. GetAppInfo detects them through the null
                // addresses.
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.ToString()));
            }

        }

        /// <summary>
        /// Posts a RequestAddress for one resource name and returns whether the reply parsed
        /// without an ErrorId. On success it has updated ServerAddress and Ticket.
        /// </summary>
        private static Boolean GetXAInfo(String app)
        {
            // Relies on the paths from InitialParameter; the hardcoded temp paths below match
            // them.
            ClearTempFile();

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = false;
            settings.OmitXmlDeclaration = true;
            settings.Encoding = Encoding.UTF8;
            XmlWriter xmlwriter = XmlWriter.Create(System.IO.Path.GetTempPath() + "\\test.xml", settings);
            xmlwriter.WriteStartDocument();
            xmlwriter.WriteStartElement("NFuseProtocol");
            xmlwriter.WriteAttributeString("version", "5.5");
            xmlwriter.WriteStartElement("RequestAddress");
            xmlwriter.WriteStartElement("Name");
            xmlwriter.WriteElementString("AppName", app);
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("Clientname", Dns.GetHostName());
            xmlwriter.WriteStartElement("ClientAddress");
            xmlwriter.WriteAttributeString("addresstype", "dot");
            xmlwriter.WriteString(Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString());
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("ServerAddress");
            xmlwriter.WriteAttributeString("addresstype", "dns-port");
            // An empty ServerAddress element with type dns-port asks the controller to fill in the
            // address in that form.
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("Flags", "multi-addr");
            xmlwriter.WriteStartElement("Credentials");
            xmlwriter.WriteElementString("UserName", Username.Substring(Username.IndexOf("\\") + 1));
            xmlwriter.WriteStartElement("Password");
            xmlwriter.WriteAttributeString("encoding", "ctx1");
            xmlwriter.WriteString(PasswordEncoder.Encode(Password));
            xmlwriter.WriteEndElement();
            xmlwriter.WriteStartElement("Domain");
            xmlwriter.WriteAttributeString("type", "NT");
            xmlwriter.WriteString(Username.Substring(0, Username.IndexOf("\\")));
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("ClientType", "ica30");
            xmlwriter.WriteElementString("DeviceId", Dns.GetHostName());
            xmlwriter.WriteStartElement("SessionSettings");
            xmlwriter.WriteElementString("ColorDepth", "24bpp");
            xmlwriter.WriteElementString("EncryptionLevel", "basic");
            // Domain and UserName appear twice, once in Credentials and once in SessionSettings,
            // both split from Username at the backslash.
            xmlwriter.WriteElementString("Domain", Username.Substring(0, Username.IndexOf("\\")));
            xmlwriter.WriteElementString("UserName", Username.Substring(Username.IndexOf("\\") + 1));
            xmlwriter.WriteStartElement("FarmName");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteElementString("SpecialFolderRedirection", "Off");
            xmlwriter.WriteElementString("VirtualCOMPortEmulation", "On");
            xmlwriter.WriteElementString("DisplaySize", "seamless");
            xmlwriter.WriteElementString("TWIDisableSessionSharing", "Off");
            xmlwriter.WriteElementString("EnableSessionSharing", "On");
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndElement();
            xmlwriter.WriteEndDocument();
            xmlwriter.Flush();
            xmlwriter.Close();

            string url = "http://" + DDCAddress + ":" + Variable.LiveSessionCheckParameters.DDCXmlPort + "/scripts/wpnbr.dll";

            string requestXml = "";
            XmlDocument doc = new XmlDocument();
            doc.Load(System.IO.Path.GetTempPath() + "\\test.xml");
            requestXml = doc.OuterXml;
            byte[] sendData = Encoding.UTF8.GetBytes(requestXml);
            WebRequest request = WebRequest.Create(url);
            try
            {
                request.ContentType = "text/xml";
                request.ContentLength = sendData.Length;
                request.Method = "POST";
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(sendData, 0, sendData.Length);
                requestStream.Close();
            }
            catch (Exception)
            {
                ClearTempFile();
                return false;
            }
            try
            {
                using WebResponse response = request.GetResponse();
                using StreamReader sr = new StreamReader(response.GetResponseStream());
                using StreamWriter sw = File.CreateText(System.IO.Path.GetTempPath() + "\\response.xml");
                string responseClientData = sr.ReadToEnd();
                responseClientData = responseClientData.Replace("<!DOCTYPE NFuseProtocol SYSTEM \"NFuse.dtd\">", "");
                sw.WriteLine(responseClientData);
                sw.Close();
            }
            catch (Exception)
            {
                ClearTempFile();
                return false;
            }
            bool succeeded = _readXAInfoResponse();
            // Temp files are removed even on success, because the values needed later are already
            // in static fields.
            ClearTempFile();
            return succeeded;
        }

        /// <summary>
        /// Returns false on an ErrorId or a parse error. A missing response file counts as success
        /// and leaves ServerAddress and Ticket unchanged.
        /// </summary>
        private static Boolean _readXAInfoResponse()
        {
            bool succeeded = true;
            //the response and request files are generated under windows\temp 
            if (File.Exists(System.IO.Path.GetTempPath() + "\\response.xml"))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(System.IO.Path.GetTempPath() + "\\response.xml");
                    foreach (XmlNode responseAddress in doc.GetElementsByTagName("ResponseAddress"))
                    {
                        // The controller signals failure by placing ErrorId as the first child of
                        // ResponseAddress.
                        if (responseAddress.ChildNodes.Item(0).Name.Contains("ErrorId"))
                        {
                            ClearTempFile();
                            succeeded = false;
                            break;
                        }
                        // Every ResponseAddress is scanned, so with several of them the last one
                        // found sets the fields.
                        _iterateDocNodes(responseAddress);
                    }
                }
                catch (Exception)
                {
                    ClearTempFile();
                    succeeded = false;
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Only ServerAddress and Ticket are taken from the reply. Name matching for the first is
        /// by substring and for the second is exact.
        /// </summary>
        private static void _iterateDocNodes(XmlNode responseAddress)
        {
            foreach (XmlNode node in responseAddress.ChildNodes)
            {
                //some item do not has inner text, so we had better judge its type
                if (node.Name.Contains("ServerAddress"))
                {
                    ServerAddress = node.InnerText.Trim();
                }
                if (node.Name.Equals("Ticket"))
                {
                    Ticket = node.InnerText.Trim();
                }
            }
        }

        private static void SaveICAFile(AppDataInfo app, bool isSeamless)
        {
            //add random number to the temporary ica file name to avoid file locked
            Random random = new Random();
            // Next(1, 50) gives 1 to 49, so at most 49 distinct file names rotate, and an existing
            // file with the chosen name is overwritten.
            ICAFileLocation = System.IO.Path.GetTempPath() + "\\ObrotroQuickLaunch" + random.Next(1, 50) + ".ica";
            try
            {
                using System.IO.StreamWriter sw = new System.IO.StreamWriter(ICAFileLocation, false);
                sw.WriteLine("[Encoding]");
                sw.WriteLine("InputEncoding = ISO8859_1");
                sw.WriteLine("[WFClient]");
                sw.WriteLine("Version=2");
                sw.WriteLine("RemoveICAFile=Yes");
                sw.WriteLine("ProxyType=Auto");
                // Desktops get a connection bar with TWIMode off. Applications get TWIMode on for
                // seamless windows.
                if (!isSeamless)
                {
                    sw.WriteLine("ConnectionBar=1");
                    sw.WriteLine("TWIMode = False");
                }
                else
                {
                    sw.WriteLine("TWIMode = True ");
                }
                sw.WriteLine();
                sw.WriteLine("[ApplicationServers]");
                // The resource's InName names both the entry under ApplicationServers and its own
                // section below, so the two must match.
                sw.WriteLine(app.InName + "=");
                sw.WriteLine();
                sw.WriteLine("[" + app.InName + "]");
                sw.WriteLine("Address=" + ServerAddress);
                sw.WriteLine("InitialProgram=#" + app.InName);
                sw.WriteLine("TRWD=0");
                // The same PasswordEncoder output sent to the controller is written into the
                // launch file.
                sw.WriteLine("ClearPassword=" + PasswordEncoder.Encode(Password));
                sw.WriteLine("LogonTicketType=CTXS1");
                sw.WriteLine("LogonTicket=" + Ticket);
                sw.WriteLine("CGPAddress=*2598");
                sw.WriteLine("ClientAudio=On");
                sw.WriteLine("DesiredColor=8");
                sw.WriteLine("KeyboardTimer = 0");
                sw.WriteLine("MouseTimer = 0");
                sw.WriteLine("ConnectionBar=1");
                sw.WriteLine("Username=" + Username.Substring(Username.IndexOf("\\") + 1));
                sw.WriteLine("Domain=" + Username.Substring(0, Username.IndexOf("\\")));
                sw.WriteLine("TransportDriver=TCP/IP");
                sw.WriteLine("WinStationDriver=ICA 3.0");
                sw.WriteLine("BrowserProtocol=HTTPonTCP");
                sw.WriteLine("HDXoverUDP=Preferred");
                sw.WriteLine("UDPCGPPort = " + ServerAddress.Substring(0, ServerAddress.Length - 5) + ":2598");
                sw.WriteLine("UDPICAPort = " + ServerAddress);
                sw.WriteLine("Compress=On");
                sw.WriteLine("EncryptionLevelSession=Encrypt");
                sw.WriteLine("[Encrypt]");
                sw.WriteLine("DriverNameWin32=PDCRYPTN.DLL");
                sw.WriteLine("DriverNameWin16=PDCRYPTW.DLL");
                sw.WriteLine("[Compress]");
                sw.WriteLine("DriverName=PDCOMP.DLL");
                sw.WriteLine("DriverNameWin16=PDCOMPW.DLL");
                sw.WriteLine("DriverNameWin32=PDCOMPN.DLL");
                sw.Close();
            }
            catch (Exception e)
            {
                // The client is not started without a whole launch file; launchICASession reports
                // the error.
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                throw;
            }
        }

        /// <summary>
        /// Deletes both temp files if present. Any error is logged at debug level and never thrown,
        /// so callers may use it freely in error paths.
        /// </summary>
        private static void ClearTempFile()
        {
            try
            {
                if (File.Exists(requestFilePath))
                {
                    File.Delete(requestFilePath);
                }
                if (File.Exists(responseFilePath))
                {
                    File.Delete(responseFilePath);
                }
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug("Exception happens when deleting files." + "The exception detail: " + e.Message);
            }

        }
    }
}
