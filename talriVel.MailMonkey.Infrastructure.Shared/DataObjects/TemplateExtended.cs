/*
 * A Template plus its Content text, built from a stored Template record.
 */
namespace talriVel.MailMonkey.Infrastructure.Shared.DataObjects
{
    public class TemplateExtended : Template
    {
        /// <summary>
        /// Copies Name, FileName, IsPublic, CreatedAt and ModifiedAt. Other base fields keep
        /// default values, and Content is set separately.
        /// </summary>
        public TemplateExtended(Template dsTemplate)
        {
            Name = dsTemplate.Name;
            FileName = dsTemplate.FileName;
            IsPublic = dsTemplate.IsPublic;
            CreatedAt = dsTemplate.CreatedAt;
            ModifiedAt = dsTemplate.ModifiedAt;
        }

        public string Content { get; set; }
    }
}
