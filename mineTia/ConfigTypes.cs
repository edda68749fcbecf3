/*
 * Display texts for the sync object and sync type enums; each array position matches the enum's
 * underlying value.
 */
namespace mineTia
{
    public static class ConfigTypes
    {
        public static readonly string[] ObjectTypesHumanReadable =
        {
            "Adresseinträge zu Outlook-Kontakte",
            "Aktivitäten zu Outlook-Kalender",
            "Abwesenheiten zu Outlook-Kalender",
            "Aktivitäten zu Outlook-Aufgaben"
        };

        public static readonly string[] SyncTypesHumanReadable =
        {
            "Vertec nach Outlook"
        };
    }
}
