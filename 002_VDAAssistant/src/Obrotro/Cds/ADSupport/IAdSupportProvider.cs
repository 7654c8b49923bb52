/*
 * Entry point for farm lookup; disposing it also disposes the last farm found.
 */
using System;

namespace Obrotro.Cds.ADSupport
{
    public interface IAdSupportProvider : System.IDisposable
    {
        IAdFarm FindFarmByGuid(string farmGuid);
    }
}
