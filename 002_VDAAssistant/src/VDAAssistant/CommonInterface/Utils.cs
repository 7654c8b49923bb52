namespace VDAAssistant.CommonInterface.Utils
{
    /// <summary>
    /// The namespace of the shared helpers; the module imports it.
    /// </summary>
    public static class Namespace
    {
    }
}
