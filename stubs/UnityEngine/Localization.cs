// Stand-in for Unity's Localization package: a localized string looked up in the game's string
// tables, and the component that shows one. Own code: the members the plugin and the stand-in game call.
namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public LocalizedString(string tableReference, string tableEntryReference)
        {
            TableReference = tableReference;
            TableEntryReference = tableEntryReference;
        }

        public string TableReference { get; }
        public string TableEntryReference { get; }

        public string GetLocalizedString() => LocalizationManager.GetString(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Components
{
    // Shows its string as it was when last refreshed: on a language change, or when RefreshString is called.
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference;
        public string Text { get; private set; } = "";

        public void RefreshString() => Text = StringReference != null ? StringReference.GetLocalizedString() : "";
    }
}
