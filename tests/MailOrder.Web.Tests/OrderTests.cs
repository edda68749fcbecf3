/*
 * Drives the mail-order web interface over HTTP through the shared ServiceFixture, then reads the
 * fixture's DataStore to confirm what each request stored. It covers login, order search, the
 * five-step creation wizard, owner change, deletion, and the test and execute actions. Orders are
 * either written straight into the data store by StoreOrder or built through the forms with the
 * fixture's logged-in Admin browser. Because all classes in the "Service" collection share one
 * running service, each test gives its orders fresh ids and distinct names, so searches and
 * lookups do not pick up another test's data. Background work of the service is awaited by polling
 * with WaitFor.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Xunit;

namespace MailOrder.Web.Tests
{
    /// <summary>
    /// Joins the "Service" collection, so xUnit builds one ServiceFixture for every class in it and
    /// does not run those classes in parallel.
    /// </summary>
    [Collection("Service")]
    public class OrderTests
    {
        /// <summary>
        /// The shared running service, its data store and the admin session; anything written
        /// through it stays visible to later tests.
        /// </summary>
        private readonly ServiceFixture _f;

        public OrderTests(ServiceFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>
        /// Writes a valid OCL order owned by the admin user straight into the data store, bypassing
        /// the wizard. Each call gets a new Guid, so calls never collide; the name is what the
        /// search and delete pages are checked against.
        /// </summary>
        private Order StoreOrder(string name)
        {
            var order = new Order { Id = Guid.NewGuid(), Name = name, CreatedBy = _f.DataStore.GetUser("admin").Id, SendConfig = _f.DataStore.GetSendConfig().Id, DataSourceType = DataSourceType.OCL, DataSourceOcl = "Projektbearbeiter.allInstances", Template = "Beispiel-Adresse.html", IsValid = true };
            _f.DataStore.StoreOrder(order);
            return order;
        }

        /// <summary>
        /// Polls the condition every 100 ms for at most 100 tries, about ten seconds. It then
        /// asserts the condition once more, so a condition that is still false fails the test
        /// instead of returning silently.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void A_user_logs_in_and_out_and_a_wrong_password_is_refused()
        {
            // A fresh Browser has no cookie, so the root page redirects to the login form, passing
            // the requested path "/" URL-encoded as returnUrl.
            var browser = new Browser(_f.Url);
            Assert.Equal("/Login/?returnUrl=%2F", browser.Get("/").Headers.Location.OriginalString);

            // A wrong password answers with the login form and an error rather than a redirect,
            // and sets no session, so the next request to the root is still redirected with 303
            // See Other.
            Assert.Contains("Anmeldung fehlgeschlagen", browser.Submit("/Login/", ("Username", "admin"), ("Password", "wrong")));
            Assert.Equal(HttpStatusCode.SeeOther, browser.Get("/").StatusCode);

            // The correct login redirects back to the root; the session cookie kept by the Browser
            // then makes the page show the user name.
            Assert.Equal("/", browser.Login("admin", "secret").Headers.Location.OriginalString);
            Assert.Contains("<span class=\"user\">admin</span>", browser.Page("/"));

            // After logout the cookie no longer grants access, so the root redirects again.
            browser.Get("/Login/Logout/");
            Assert.Equal(HttpStatusCode.SeeOther, browser.Get("/").StatusCode);
        }

        [Fact]
        public void The_start_loads_the_scheduled_orders_into_the_scheduler()
        {
            // The fixture stored ScheduledOrder before calling Program.Start. A next-run time
            // equal to its start date therefore shows that start-up read the stored schedule.
            Assert.Equal(_f.ScheduledOrder.SchedulerStartDateTime, _f.DataStore.GetOrder(_f.ScheduledOrder.Id).CalculatedNextRunDateTime);
        }

        [Fact]
        public void The_order_list_finds_orders_by_a_search()
        {
            // The two names share no search word, so each search can match one and exclude the
            // other; "rundbrief" finding "Alpha Rundbrief" also shows that matching ignores case.
            StoreOrder("Alpha Rundbrief");
            StoreOrder("Beta Einladung");

            var found = _f.Admin.Page("/?searchterm=rundbrief");
            Assert.Contains("Alpha Rundbrief", found);
            Assert.DoesNotContain("Beta Einladung", found);

            // The same search posted as the SearchText form field, checked the other way round.
            found = _f.Admin.Submit("/", ("SearchText", "Einladung"));
            Assert.Contains("Beta Einladung", found);
            Assert.DoesNotContain("Alpha Rundbrief", found);
        }

        [Fact]
        public void An_order_is_created_through_the_five_steps_and_scheduled()
        {
            // The create page issues the order id as a form field; every later step repeats it
            // with EditMode Create, so all five posts work on the same order.
            var page = _f.Admin.Page("/Orders/Create");
            var id = Browser.Field(page, "Id");
            var sendConfig = _f.DataStore.GetSendConfig().Id.ToString();
            // The send configuration from the data store must be offered as an option before step
            // one posts it.
            Assert.Contains($"<option value=\"{sendConfig}\"", page);

            // Each step posts only its own fields and answers with the next step's counter, (2/5)
            // up to (5/5); DataSourceType 1 is read back below as DataSourceType.OCL.
            page = _f.Admin.Submit("/Orders/Create", ("Id", id), ("EditMode", "Create"), ("Name", "Wochenbrief"), ("SendConfig", sendConfig), ("Template", "Beispiel-Adresse.html"), ("DataSourceType", "1"));
            Assert.Contains("(2/5)", page);
            page = _f.Admin.Submit("/Orders/Create2", ("Id", id), ("EditMode", "Create"), ("DataSourceOcl", "Person.allInstances"), ("SenderEmailOcl", "'alice@mail.test'"), ("SubjectOcl", "'Hallo'"), ("RecipientOcl", "defaultEmail.zieladresse"));
            Assert.Contains("(3/5)", page);
            page = _f.Admin.Submit("/Orders/Create3", ("Id", id), ("EditMode", "Create"), ("SaveEml", "on"), ("IsScheduled", "on"));
            Assert.Contains("(4/5)", page);
            // Tomorrow at 07:00 local time, formatted to the minute, so the value the service
            // parses can equal start exactly in the comparison below.
            var start = DateTime.Today.AddDays(1).AddHours(7);
            page = _f.Admin.Submit("/Orders/Create4", ("Id", id), ("EditMode", "Create"), ("SchedulerType", "0"), ("SchedulerStartDateTime", start.ToString("yyyy-MM-dd HH:mm")));
            Assert.Contains("(5/5)", page);
            // SchedulerIntervalType 1 with value 2 is read back below as
            // SchedulerIntervalType.Hours, so the order runs every two hours.
            page = _f.Admin.Submit("/Orders/Create5", ("Id", id), ("EditMode", "Create"), ("SchedulerIntervalType", "1"), ("SchedulerIntervalValue", "2"));
            Assert.Contains("Auftrag 'Wochenbrief' gespeichert", page);

            var order = _f.DataStore.GetOrder(Guid.Parse(id));
            Assert.True(order.IsValid);
            Assert.Equal(DataSourceType.OCL, order.DataSourceType);
            Assert.Equal("defaultEmail.zieladresse", order.RecipientOcl);
            Assert.True(order.SaveEml);
            Assert.Equal(SchedulerIntervalType.Hours, order.SchedulerIntervalType);
            // The next-run time is set after the save response, so it is polled until it equals
            // start rather than asserted at once.
            WaitFor(() => _f.DataStore.GetOrder(order.Id).CalculatedNextRunDateTime == start);
            // The list writes the interval text with HTML entities, so the page is decoded before
            // the text is searched.
            Assert.Contains("alle 2 Stunden, nächster Lauf", WebUtility.HtmlDecode(_f.Admin.Page("/?searchterm=Wochenbrief")));
        }

        [Fact]
        public void The_owner_of_an_order_is_changed()
        {
            // A second user is stored directly, so the change-owner form has someone besides admin
            // to offer.
            var order = StoreOrder("Besitzerwechsel");
            var bob = new User { Id = Guid.NewGuid(), Login = "bob", IsEnabled = true };
            _f.DataStore.StoreUser(bob);

            Assert.Contains($"<option value=\"{bob.Id}\">bob</option>", _f.Admin.Page("/Orders/ChangeOwner?Id=" + order.Id));
            Assert.Contains("geändert", _f.Admin.Submit("/Orders/ChangeOwner", ("Id", order.Id.ToString()), ("Owner", bob.Id.ToString())));

            // After the post, the stored order's Owner holds bob's id.
            Assert.Equal(bob.Id, _f.DataStore.GetOrder(order.Id).Owner);
        }

        [Fact]
        public void An_order_is_deleted()
        {
            var order = StoreOrder("Wegwerfauftrag");

            // The delete page names the order before the confirming post with btDelete; afterwards
            // GetOrder returns null for that id.
            Assert.Contains("Wegwerfauftrag", _f.Admin.Page("/Orders/Delete?Id=" + order.Id));
            Assert.Contains("Auftrag gelöscht", _f.Admin.Submit("/Orders/Delete", ("Id", order.Id.ToString()), ("btDelete", "true")));

            Assert.Null(_f.DataStore.GetOrder(order.Id));
        }

        [Fact]
        public void Test_and_execute_are_refused_by_the_licence_and_the_order_ends_terminated()
        {
            var order = StoreOrder("Lizenzpflichtig");

            // The test-HTML request answers with "License is invalid", yet the test and execute
            // requests are accepted and go on in the background.
            Assert.Contains("License is invalid", _f.Admin.Submit("/Orders/GenerateTestHtml", ("Id", order.Id.ToString()), ("TestEmailNumber", "1")));
            Assert.Contains("alice@mail.test", _f.Admin.Page("/Orders/Test?Id=" + order.Id));
            Assert.Contains("Test gestartet", _f.Admin.Submit("/Orders/Test", ("Id", order.Id.ToString()), ("RecipientEmailForTestEmail", "alice@mail.test"), ("TestEmailNumber", "1"), ("TestMode", "0")));
            Assert.Contains("Lizenzpflichtig", _f.Admin.Page("/Orders/Execute?Id=" + order.Id));
            Assert.Contains("Auftrag gestartet", _f.Admin.Submit("/Orders/Execute", ("Id", order.Id.ToString())));

            // Waits until the order's log holds exactly three entries with Error status; after
            // that the order itself is in Error and the list marks it.
            WaitFor(() => _f.DataStore.GetOrderLogs(order.Id).OrderLogs.Count(log => log.OrderStatus == OrderStatus.Error) == 3);
            Assert.Equal(OrderStatus.Error, _f.DataStore.GetOrder(order.Id).OrderStatus);
            Assert.Contains("--FEHLER--", _f.Admin.Page("/?searchterm=Lizenzpflichtig"));
        }
    }
}
