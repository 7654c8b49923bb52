using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VDAAssistant.Backend.LogFile;

namespace VDAAssistant.Backend.Utility
{
    public static class FileUtil
    {
        /// <summary>
        /// Writes the script to a new .ps1 file in the temp folder and returns its path.
        /// </summary>
        public static string CreateTemporaryPowerShellScriptFile(string script)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ps1");
            File.WriteAllText(path, script);
            return path;
        }

        /// <summary>
        /// Deletes the file, read-only or not. True when it is gone afterwards (also when it was never
        /// there), false when it could not be deleted.
        /// </summary>
        public static bool SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return !File.Exists(path);
            }
            catch (Exception e)
            {
                FileLog.Instance.Debug(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
                return false;
            }
        }
    }

    /// <summary>
    /// Connections of this logon session to a share of another machine (mpr.dll).
    /// </summary>
    public static class NetworkNativeMethods
    {
        private const int RESOURCETYPE_DISK = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection3W", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection3(IntPtr hwndOwner, NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Connects the share (\\machine\share\...) with the account; a refusal throws its Windows
        /// error.
        /// </summary>
        public static void ConnectTarget(string share, string machine, string user, string password, IntPtr window)
        {
            int result = WNetAddConnection3(window, new NetResource { Type = RESOURCETYPE_DISK, RemoteName = share }, password, user, 0);
            if (result != 0)
            {
                throw new Win32Exception(result, string.Format("Could not connect {0} on {1}: error {2}.", share, machine, result));
            }
        }

        /// <summary>
        /// Ends the connection to the share, open files or not; a share not connected is left as it is.
        /// </summary>
        public static void DisconnectTarget(string machine, string share)
        {
            WNetCancelConnection2(share, 0, true);
        }
    }

    /// <summary>
    /// The password encoding of the Controller's XML protocol ("ctx1" in its requests) and of the
    /// launch file's ClearPassword.
    /// </summary>
    public static class PasswordEncoder
    {
        /// <summary>
        /// Each UTF-8 byte of the text, offset by 0x3D plus seven times its position (modulo 256), as
        /// two upper-case hex digits.
        /// </summary>
        public static string Encode(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder encoded = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                encoded.Append(((bytes[i] + 0x3D + 7 * i) & 0xFF).ToString("X2"));
            }
            return encoded.ToString();
        }
    }
}
