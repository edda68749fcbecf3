/*
 * Wraps a column list. The constructor keeps the given list instance, so later changes to that
 * list show through Columns.
 */
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public class VertecFolderGridDef
    {
        public List<VertecFolderColumnDef> Columns { get; private set; }

        public VertecFolderGridDef(List<VertecFolderColumnDef> cols)
        {
            Columns = cols;
        }
    }
}
