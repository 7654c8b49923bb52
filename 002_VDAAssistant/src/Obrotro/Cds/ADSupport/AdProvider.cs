/*
 * Finds a farm by the GUID of its base OU. It reads an optional controllers-group GUID from the
 * local machine registry, builds an AdFarm through AdFarm.FromGuid, and keeps that farm so
 * disposing the provider also disposes it. Lookup failures are logged and give null instead of an
 * exception, so callers must check the result.
 */
namespace Obrotro.Cds.ADSupport
{
    using System;
    using VDAAssistant.Backend.LogFile;
    using VDAAssistant.Backend.Utility; //ResourceHelper

    using Microsoft.Win32;

    internal class AdProvider : IAdSupportProvider
    {
        private AdFarm _mFarm;

        public IAdFarm FindFarmByGuid(string farmGuid)
        {
            // This check runs outside the try, so a null or empty GUID reaches the caller. An
            // ArgumentNullException raised inside FromGuid is caught and logged instead.
            if (string.IsNullOrEmpty(farmGuid))
            {
                throw new ArgumentNullException("farmGuid");
            }
            try
            {
                // The farm returned is the same object held in _mFarm, so the provider's Dispose
                // closes its directory entries.
                _mFarm = AdFarm.FromGuid(farmGuid, this, GetServersGroupGuid());
            }
            catch (AdSupportException e)
            {
                FileLog.Instance.Error("Fail to find farm by guid " + e.Message);
                _mFarm = null;
            }
            catch (ArgumentNullException e)
            {
                FileLog.Instance.Error("Fail to find farm by guid " + e.Message);
                _mFarm = null;
            }
            return _mFarm;
        }

        internal static string GetServersGroupGuid()
        {
            FileLog.Instance.DebugFormat("GetServersGroupGuid: path = {0}, value = {1}", AdSupportConstants.ServersGroupKeyPath, AdSupportConstants.ServersGroupGuidValue);
            string guid;
            try
            {
                // Returns null when the key or value is absent or the value is not a string.
                // AdFarm then finds the group by ServersGroupCommonName under the base OU instead
                // of binding by GUID.
                guid = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + AdSupportConstants.ServersGroupKeyPath, AdSupportConstants.ServersGroupGuidValue, null) as string;
            }
            catch (Exception e)
            {
                guid = null;
                FileLog.Instance.Error(ResourceHelper.TranslateMessage("Hint_Exception", e.Message));
            }
            return guid;
        }

        #region IDisposable
        
        /// <summary>
        /// IDisposable finalizer
        /// </summary>
        ~AdProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// IDisposable.Dispose method, which releases managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose pattern protected dispose method.
        /// </summary>
        /// <param name="disposing">
        ///  true method is called from the IDisposable.Dispose method,
        ///  false if from destructor.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the Dispose() path releases the farm; the finalizer path does nothing.
            if (disposing && (null != _mFarm))
            {
                _mFarm.Dispose();
                _mFarm = null;
            }
        }

        #endregion

    }
}
