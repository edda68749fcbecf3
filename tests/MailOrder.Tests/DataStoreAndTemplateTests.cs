/*
 * Checks the data store and TemplateManager against the fixture's shared store. Migrating again
 * must keep the default configs single. A new store must reopen the database after another was
 * disposed. Templates go through adding from examples, creating, renaming and deleting. Users are
 * matched by part of their login. A user who is no template admin is refused when saving outside
 * the own folder.
 */
using System;
using System.IO;
using System.Linq;
using talriVel.MailMonkey.Data.DataStoreImpl;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using TemplateManagerImpl;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class DataStoreAndTemplateTests
    {
        private readonly MailOrderFixture _f;

        public DataStoreAndTemplateTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void The_data_store_migrated_from_empty_holds_the_default_configs_once()
        {
            // The fixture has already migrated, so this is a second run over existing data.
            _f.DataStore.Migrate();

            Assert.NotNull(_f.DataStore.GetVertecConfig());
            // RowsTotal counts all matches, so 1 shows the second migration added no duplicate
            // default SMTP config.
            var defaults = _f.DataStore.GetSendConfigs(Guid.Empty, "Default SMTP Connection", 1, 10);
            Assert.Equal(1, defaults.RowsTotal);
            Assert.Equal(SendMode.Smtp, defaults.SendConfigs.Single().SendMode);
        }

        [Fact]
        public void A_data_store_made_after_one_was_disposed_opens_the_database_again()
        {
            // Disposing one DataStore must leave neither a new instance nor the fixture's own
            // store with a closed database.
            new DataStore(_f.Logging).Dispose();

            Assert.NotNull(new DataStore(_f.Logging).GetVertecConfig());
            Assert.NotNull(_f.DataStore.GetVertecConfig());
        }

        [Fact]
        public void Templates_are_added_from_the_examples_listed_saved_renamed_and_deleted()
        {
            var user = new User { Id = Guid.NewGuid(), Login = "alice", IsEnabled = true };
            _f.DataStore.StoreUser(user);
            var templates = new TemplateManager(_f.Logging, _f.DataStore);
            // A template path is the user id folder plus the file name, joined with Path.Combine.
            var order = new Order { Id = Guid.NewGuid(), Name = "Template order", Template = Path.Combine(user.Id.ToString(), "neu.html") };
            _f.DataStore.StoreOrder(order);

            templates.AddExampleTemplates(user.Id);
            var created = templates.SaveTemplateExtended(new TemplateExtended(new Template { FileName = order.Template, Name = "neu.html" }) { Content = "<p>{{name}}</p>" }, user.Id, true);
            var edited = templates.GetTemplateExtended(created.FileName);
            edited.Name = "umbenannt.html";
            // The rename changes FileName. The order that pointed at the old file must follow it,
            // as checked below.
            var renamed = templates.SaveTemplateExtended(edited, user.Id, false);

            var listed = templates.GetTemplates(user.Id).Templates.Select(t => t.FileName).ToList();
            // AddExampleTemplates put Beispiel-Adresse.html into the user's folder.
            Assert.Contains(Path.Combine(user.Id.ToString(), "Beispiel-Adresse.html"), listed);
            Assert.Contains(renamed.FileName, listed);
            // The old name is gone from the list, so renaming moves the template rather than
            // copying it.
            Assert.DoesNotContain(order.Template, listed);
            Assert.Equal("<p>{{name}}</p>", templates.GetTemplate(renamed.FileName));
            Assert.Equal(renamed.FileName, _f.DataStore.GetOrder(order.Id).Template);

            templates.DeleteTemplate(renamed.FileName, user.Id);
            Assert.DoesNotContain(renamed.FileName, templates.GetTemplates(user.Id).Templates.Select(t => t.FileName));
        }

        [Fact]
        public void Users_are_found_by_part_of_their_login_ignoring_case()
        {
            _f.DataStore.StoreUser(new User { Id = Guid.NewGuid(), Login = "Carol.Clerk" });

            // The lowercase fragment finds the mixed-case login, so matching is by substring and
            // ignores case.
            Assert.Contains("Carol.Clerk", _f.DataStore.GetUsers("carol").Users.Select(u => u.Login));
        }

        /// <summary>
        /// Both a bare file name without the user folder and one climbing out with ".." must throw
        /// DataStoreException.
        /// </summary>
        [Theory]
        [InlineData("neu.html")]
        [InlineData("../neu.html")]
        public void A_user_who_is_no_template_admin_writes_only_into_the_own_folder(string fileName)
        {
            var user = new User { Id = Guid.NewGuid(), Login = "dave" };
            _f.DataStore.StoreUser(user);
            var template = new TemplateExtended(new Template { FileName = fileName, Name = "neu.html" }) { Content = "x" };

            Assert.Throws<DataStoreException>(() => new TemplateManager(_f.Logging, _f.DataStore).SaveTemplateExtended(template, user.Id, true));
        }
    }
}
