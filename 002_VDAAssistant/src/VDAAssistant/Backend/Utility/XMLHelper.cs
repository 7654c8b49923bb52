using System;
using System.IO;
using System.Xml;
using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    /// <summary>
    /// Reads and writes the settings files: the log path in log4net.config and the app settings
    /// (UploadToCIS) in the app config.
    /// </summary>
    public static class XMLHelper
    {
        /// <summary>
        /// The app config: the file that APP_CONFIG_FILE names (the module sets it), else the
        /// program's config beside the back end.
        /// </summary>
        public static string AppConfigPath
        {
            get
            {
                return AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE") as string
                    ?? Path.Combine(Variable.localLogFolderPath, Constant.AppName + ".dll.config");
            }
        }

        /// <summary>
        /// Points log4net.config's file appender (of the given log4net.config, else the program's) at the given log file.
        /// </summary>
        public static void UpdateLogPath(string logPath, string configPath = null)
        {
            configPath = configPath ?? Variable.log4NetPath;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(configPath));
            XmlElement file = doc.SelectSingleNode("//appender/file") as XmlElement;
            if (file != null)
            {
                file.SetAttribute("value", logPath);
                doc.Save(configPath);
            }
        }

        /// <summary>
        /// Loads the app config, reads it with get and changes it with set (either may be null),
        /// saving it after a change. Returns what get read.
        /// </summary>
        public static bool Run(Func<XmlDocument, bool> get, Action<XmlDocument, bool> set, bool value)
        {
            bool result = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(AppConfigPath);
                if (get != null)
                {
                    result = get(doc);
                }
                if (set != null)
                {
                    set(doc, value);
                    doc.Save(AppConfigPath);
                }
            }
            catch (Exception ex)
            {
                LogFile.FileLog.Instance?.DebugFormat("App config {0}: {1}", AppConfigPath, ex.Message);
            }
            return result;
        }

        private static XmlElement FindSetting(XmlDocument doc)
        {
            return doc.SelectSingleNode(string.Format("/{0}/{1}/{2}[@{3}='{4}']", Constant.AppSettingConfiguration, Constant.AppSettings,
                Constant.AppSettingAdd, Constant.AppSettingKey, Constant.AppSettingUploadCISEnabled)) as XmlElement;
        }

        public static bool GetNodeValue(XmlDocument doc)
        {
            XmlElement setting = FindSetting(doc);
            return setting != null && bool.TryParse(setting.GetAttribute(Constant.AppSettingValue), out bool enabled) && enabled;
        }

        public static void SetNodeValue(XmlDocument doc, bool value)
        {
            XmlElement setting = FindSetting(doc);
            if (setting == null)
            {
                XmlNode settings = doc.SelectSingleNode("/" + Constant.AppSettingConfiguration + "/" + Constant.AppSettings);
                if (settings == null)
                {
                    settings = doc.DocumentElement.AppendChild(doc.CreateElement(Constant.AppSettings));
                }
                setting = (XmlElement)settings.AppendChild(doc.CreateElement(Constant.AppSettingAdd));
                setting.SetAttribute(Constant.AppSettingKey, Constant.AppSettingUploadCISEnabled);
            }
            setting.SetAttribute(Constant.AppSettingValue, value.ToString());
        }
    }
}
