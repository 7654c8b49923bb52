/*
 * Returns a new provider on each call; the caller owns and disposes it.
 */
namespace Obrotro.Cds.ADSupport
{
    public static class AdSupport
    {
        public static IAdSupportProvider CreateProvider()
        {
            return new AdProvider();
        }
    }
}
