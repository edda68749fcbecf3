/*
 * Column definition of a folder grid: title, expression, order index and sort order. They are set
 * once in the constructor and read-only afterwards.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class VertecFolderColumnDef
    {
        public string Title { get; private set; }
        public string Expression { get; private set; }
        public long OrderIdx { get; private set; }
        public long SortOrder { get; private set; }

        public VertecFolderColumnDef(string title, string expression, long orderidx, long sortorder)
        {
            Title = title;
            Expression = expression;
            OrderIdx = orderidx;
            SortOrder = sortorder;
        }
    }
}
