using VDAAssistant.Backend.Global;

namespace VDAAssistant.Backend.Utility
{
    public static class ResourceHelper
    {
        /// <summary>
        /// The text of a resource key (Properties/Resource.resx), formatted with the arguments
        /// when there are any. A key without text gives the key itself.
        /// </summary>
        public static string TranslateMessage(string key, params object[] args)
        {
            string text = Variable.ResourceManager.GetString(key) ?? key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
