/*
 * Farm handle that lists its controllers; disposing it closes its directory entries.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Cds.ADSupport
{
    public interface IAdFarm : IDisposable
    {
        System.Collections.Generic.IList<AdControllerInfo> FindControllers();
    }
}
