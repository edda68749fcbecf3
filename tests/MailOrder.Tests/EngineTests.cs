/*
 * Runs Engine.ExecuteOrder on orders in the shared data store and checks how failed runs are
 * recorded. Each test builds the engine by hand with a TemplateManager, a ParserEngine over the
 * two document stores, and a MailMonkeyScheduler over an empty Autofac container that the using
 * disposes after the run. One run is stopped by the licence check, and the other fails because its
 * creator is no stored user. Both must leave the order and its single order log in Error.
 */
using System;
using System.Linq;
using Autofac;
using talriVel.MailMonkey.Core.ExecutingEngine;
using talriVel.MailMonkey.Core.Parser;
using talriVel.MailMonkey.Core.SchedulerImpl;
using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using TemplateManagerImpl;
using Xunit;

namespace MailOrder.Tests
{
    [Collection("MailOrder")]
    public class EngineTests
    {
        private readonly MailOrderFixture _f;

        public EngineTests(MailOrderFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void An_order_run_is_refused_by_the_licence_check_terminated_and_logged()
        {
            var user = new User { Id = Guid.NewGuid(), Login = "bob", Email = "bob@mail.test", IsEnabled = true };
            _f.DataStore.StoreUser(user);
            // The order reads all Projektbearbeiter through OCL and uses the default send config.
            var order = new Order { Id = Guid.NewGuid(), Name = "Licensed order", CreatedBy = user.Id, SendConfig = _f.DataStore.GetSendConfig().Id, DataSourceType = DataSourceType.OCL, DataSourceOcl = "Projektbearbeiter.allInstances" };
            _f.DataStore.StoreOrder(order);

            // The licence check fails and, as asserted below, stores no licence config, so the run
            // that follows meets an invalid licence.
            Assert.False(new LicenseService(_f.DataStore, _f.Logging).CheckAndUpdateLicense());

            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                var engine = new Engine(_f.Logging, _f.DataStore, new TemplateManager(_f.Logging, _f.DataStore), new ParserEngine(_f.Logging, new SharePointOnlineDocumentStore(), new AnzenDocumentStore()), scheduler, new SharePointOnlineDocumentStore(), new AnzenDocumentStore());
                // A refused run returns its message in Body rather than throwing.
                var result = engine.ExecuteOrder(order.Id);

                Assert.Equal("License is invalid", result.Body);
            }
            Assert.Equal(OrderStatus.Error, _f.DataStore.GetOrder(order.Id).OrderStatus);
            Assert.Equal(OrderStatus.Error, _f.DataStore.GetOrderLogs(order.Id).OrderLogs.Single().OrderStatus);
            Assert.Null(_f.DataStore.GetLicenseConfig());
            // The refusal is also written to the log, read back through GetLatestLogs.
            Assert.Contains("License is not valid. Executing of order stopped.", _f.Logging.GetLatestLogs());
        }

        [Fact]
        public void An_order_run_that_fails_is_logged_as_terminated()
        {
            // CreatedBy is a new Guid that no stored user has, and this is what makes the run
            // fail.
            var order = new Order { Id = Guid.NewGuid(), Name = "Order of a removed user", CreatedBy = Guid.NewGuid(), SendConfig = _f.DataStore.GetSendConfig().Id, DataSourceType = DataSourceType.OCL, DataSourceOcl = "Projektbearbeiter.allInstances" };
            _f.DataStore.StoreOrder(order);

            using (var scheduler = new MailMonkeyScheduler(_f.DataStore, _f.Logging, new ContainerBuilder().Build()))
            {
                var engine = new Engine(_f.Logging, _f.DataStore, new TemplateManager(_f.Logging, _f.DataStore), new ParserEngine(_f.Logging, new SharePointOnlineDocumentStore(), new AnzenDocumentStore()), scheduler, new SharePointOnlineDocumentStore(), new AnzenDocumentStore());
                // The failure shows up as ExceptionWhileGenerating on the result, not as an
                // exception out of ExecuteOrder.
                Assert.True(engine.ExecuteOrder(order.Id).ExceptionWhileGenerating);
            }
            Assert.Equal(OrderStatus.Error, _f.DataStore.GetOrder(order.Id).OrderStatus);
            Assert.Equal(OrderStatus.Error, _f.DataStore.GetOrderLogs(order.Id).OrderLogs.Single().OrderStatus);
        }
    }
}
