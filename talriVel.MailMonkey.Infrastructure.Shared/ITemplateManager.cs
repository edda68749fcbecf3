/*
 * Template access: listing as TemplateInfo filtered by admin flag and user, or paged as
 * TemplateResult. It reads raw or extended content, saves with a new-template flag, deletes by
 * file name, and adds example templates for a user.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface ITemplateManager
    {
        IEnumerable<TemplateInfo> GetTemplates(bool isTemplateAdmin, Guid ownUserId);
        string GetTemplate(string templatePath);
        TemplateResult GetTemplates(Guid userId, string searchText = null, int pageNumber = 1, int pageSize = 10);
        TemplateExtended GetTemplateExtended(string templatePath);
        TemplateExtended SaveTemplateExtended(TemplateExtended template, Guid thisUser, bool isNewTemplate);
        void DeleteTemplate(string fileName, Guid userId);
        void AddExampleTemplates(Guid thisUser);
    }
}
