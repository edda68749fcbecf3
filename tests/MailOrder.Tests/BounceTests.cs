using System;
using System.Collections.Generic;
using Autofac;
using talriVel.MailMonkey.Core.ExecutingEngine;
using talriVel.MailMonkey.Core.Parser;
using talriVel.MailMonkey.Core.SchedulerImpl;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using TemplateManagerImpl;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class BounceTests
    {
        private readonly MailOrderFixture _f;

        public BounceTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void A_bounced_address_is_deactivated_in_Vertec()
        {
            var user = new User { Id = Guid.NewGuid(), Login = "admin", VertecApiToken = "vertec-test-api-token", IsEnabled = true };
            _f.DataStore.StoreUser(user);
            var order = new Order { Id = Guid.NewGuid(), Name = "Bounce order", CreatedBy = user.Id };
            _f.DataStore.StoreOrder(order);

            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                var engine = new Engine(_f.Logging, _f.DataStore, new TemplateManager(_f.Logging, _f.DataStore), new ParserEngine(_f.Logging, new SharePointOnlineDocumentStore(), new AnzenDocumentStore()), scheduler, new SharePointOnlineDocumentStore(), new AnzenDocumentStore());
                engine.InactivateBouncedObjects(order.Id, new List<long> { 32 });
            }

            Assert.Equal(false, _f.Vertec.Store.Get(32).Values["aktiv"]);
        }
    }
}
