/*
 * Plain data holder for four activity strings: project, phase, responsible user, contact; unset
 * fields stay null.
 */
namespace ImapPostmanImpl
{
    public class PositiveMessageInfo
    {
        public string ActivityProjectName;
        public string ActivityProjectPhaseName;
        public string ActivityResponsibleUserName;
        public string ActivityContactName;
    }
}
