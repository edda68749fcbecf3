using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    /// <summary>
    /// One page of templates together with the RowsTotal count.
    /// </summary>
    public class TemplateResult
    {
        public int RowsTotal { get; set; }
        public IEnumerable<Template> Templates { get; set; }
    }
}
