/*
 * Categories carried by AdSupportException, whose Message prints the name, as in "Error:
 * InvalidBaseOu on <dn>"; Unknown is the default zero value.
 */
namespace Obrotro.Cds.ADSupport
{
    public enum AdSupportError
    {
        Unknown,
        InvalidBaseOu,
        AdTimeout,
        InvalidOperation,
        InvalidBaseOuStructure,
        FailedToPublishScp,
        FailedToRemoveScp,
        FailedToUpdateScp,
        FailedToGetAttributes,
        FailedToAddControllerToServersGroup,
        FailedToFindObjectGuid,
        FailedToFindObjectSid,
        FailedToFindObjectDn,
    }
}
