/*
 * Tests the rules that the on-premises Exchange connector applies when it turns entries into
 * Exchange items: time zones, absence durations, the free/busy fallback, contact pictures, paging
 * while fetching, and the entry hash. Most tests go through CreateInMailbox. It builds a
 * Configuration aimed at program.EwsUrl, fetches the mailbox's appointments, lets the test's
 * delegate create one item, and reads back the only item of the given folder as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using talriVel.MailConnector.SharedDTOs;
using talriVel.VertecOfficeConnector.ExchangeSync;
using talriVel.VertecOfficeConnector.ExchangeSync.Config;
using talriVel.VertecOfficeConnector.ExchangeSync.Dtos;
using talriVel.VertecOfficeConnector.ExchangeSync.Logging;
using talriVel.VertecOfficeConnector.ExchangeSync.Sync;
using Xunit;
using Ews = Microsoft.Exchange.WebServices.Data;

namespace ExchangeSync.Tests
{
    /// <summary>The on-premises connector fed with Vertec entries directly, its result read from the EWS stand-in.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The delegate gets the connector, the sync config and the configuration built here, so
        /// the test's entry is created exactly as the connector would create it.
        /// </summary>
        static JObject CreateInMailbox(SyncProgram program, Action<ExchangeOnPremConnector, SyncConfig, Configuration> create, SyncConfig syncConfig, string folder = "Calendar")
        {
            var configuration = new Configuration
            {
                ExchangeCredentials = new ExchangeCredentials { ExchangeEwsApiUrl = program.EwsUrl },
                SyncOptions = new SyncOptions()
            };
            // Overrides any postbox that the caller set, so every item lands in the one test
            // mailbox.
            syncConfig.SmtpMailTargetExchangePostbox = "alice@mail.test";
            var connector = new ExchangeOnPremConnector(new LoggingService(), configuration, false);
            // The fetch runs on the same connector and with the same sync config before the
            // delegate creates the item.
            connector.FetchAppointmentsFromExchange(syncConfig);
            create(connector, syncConfig, configuration);
            // Single throws when the folder holds no item or more than one, so each delegate must
            // create exactly one item.
            return (JObject)program.Mailbox("alice@mail.test", folder).Single();
        }

        [Fact]
        public void An_activity_is_moved_from_the_Vertec_time_zone_into_the_target_time_zone()
        {
            using (var program = new SyncProgram())
            {
                var syncConfig = new SyncConfig();
                // The two expression definitions match the activity's expression values by
                // position: the source zone comes first, then the target zone.
                syncConfig.AdditionalExpressions.Add(new AdditionalExpression { ExchangeFieldTypeId = (int)OutlookField.TimeZoneVertec });
                syncConfig.AdditionalExpressions.Add(new AdditionalExpression { ExchangeFieldTypeId = (int)OutlookField.TimeZoneTarget });
                var activity = new Activity
                {
                    Id = 7, Titel = "Call", Datum = new DateTime(2030, 1, 15), KalenderVon = new DateTime(2030, 1, 15, 9, 0, 0), KalenderDauer = 60,
                    AdditionalExpressions = new List<string> { "Europe/Zurich", "America/New_York" }
                };

                var appointment = CreateInMailbox(program, (c, s, conf) => c.CreateAppointmentInExchange(activity, s, conf), syncConfig);

                Assert.Equal(new DateTime(2030, 1, 15, 3, 0, 0), (DateTime)appointment["Start"]);
                Assert.Equal(new DateTime(2030, 1, 15, 4, 0, 0), (DateTime)appointment["End"]);
                Assert.Equal("America/New_York", (string)appointment["_startTimeZone"]);
            }
        }

        /// <summary>
        /// Every case starts at 8:00. With no minutes, the absence ends at 17:00 on its last day.
        /// 150 minutes on one day are expected to end at 10:00. Over three days, 1200 minutes (20
        /// hours) end at 12:00 and 1440 minutes (24 hours) end at 16:00, which is 8:00 plus 4 and 8
        /// hours once 8 hours are counted for each of the two earlier days.
        /// </summary>
        [Theory]
        [InlineData("2030-03-04", null, null, "2030-03-04T08:00", "2030-03-04T17:00")]
        [InlineData("2030-03-04", "2030-03-04", 150, "2030-03-04T08:00", "2030-03-04T10:00")]
        [InlineData("2030-03-04", "2030-03-06", null, "2030-03-04T08:00", "2030-03-06T17:00")]
        [InlineData("2030-03-04", "2030-03-06", 1200, "2030-03-04T08:00", "2030-03-06T12:00")]
        [InlineData("2030-03-04", "2030-03-06", 1440, "2030-03-04T08:00", "2030-03-06T16:00")]
        public void An_absence_lasts_its_minutes_on_one_day_and_ends_after_the_hours_of_its_last_day(string datum, string bisDatum, int? minuten, string start, string end)
        {
            using (var program = new SyncProgram())
            {
                // A null bisDatum gives a null BisDatum, and the minutes stay nullable.
                var absence = new Absence
                {
                    Id = 9, Typ = "Ferien", Datum = DateTime.Parse(datum), BisDatum = bisDatum == null ? (DateTime?)null : DateTime.Parse(bisDatum),
                    MinutenAbwesend = minuten, AdditionalExpressions = new List<string>()
                };

                var appointment = CreateInMailbox(program, (c, s, conf) => c.CreateAppointmentAbsenceInExchange(absence, s, conf), new SyncConfig());

                Assert.Equal(DateTime.Parse(start), (DateTime)appointment["Start"]);
                Assert.Equal(DateTime.Parse(end), (DateTime)appointment["End"]);
                // Each absence case is expected to be out of office.
                Assert.Equal((int)Microsoft.Exchange.WebServices.Data.LegacyFreeBusyStatus.OOF, (int)appointment["LegacyFreeBusyStatus"]);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_unknown_free_busy_status_is_left_out_and_the_entry_is_saved(bool absence)
        {
            using (var program = new SyncProgram())
            {
                var syncConfig = new SyncConfig();
                syncConfig.AdditionalExpressions.Add(new AdditionalExpression { ExchangeFieldTypeId = (int)OutlookField.FreeBusyVertec });
                // away is not a name in LegacyFreeBusyStatus, which uses names such as Free, Busy
                // and OOF.
                var expressions = new List<string> { "away" };

                var appointment = CreateInMailbox(program, (c, s, conf) =>
                {
                    if (absence)
                        c.CreateAppointmentAbsenceInExchange(new Absence { Id = 9, Typ = "Ferien", Datum = new DateTime(2030, 3, 4), AdditionalExpressions = expressions }, s, conf);
                    else
                        c.CreateAppointmentInExchange(new Activity { Id = 7, Titel = "Call", Datum = new DateTime(2030, 1, 15), AdditionalExpressions = expressions }, s, conf);
                }, syncConfig);

                // With the value left out, each entry keeps its own status: out of office for an
                // absence and free for an activity.
                var status = absence ? Ews.LegacyFreeBusyStatus.OOF : Ews.LegacyFreeBusyStatus.Free;
                Assert.Equal((int)status, (int)appointment["LegacyFreeBusyStatus"]);
            }
        }

        [Fact]
        public void A_contact_picture_expression_becomes_the_picture_of_the_contact()
        {
            using (var program = new SyncProgram())
            {
                var syncConfig = new SyncConfig();
                syncConfig.AdditionalExpressions.Add(new AdditionalExpression { ExchangeFieldTypeId = (int)OutlookField.Picture });
                // The expression value is the six ASCII characters of a GIF header, which become
                // the picture's bytes.
                var contact = new Contact { Id = 31, Name = "Berger", AdditionalExpressions = new List<string> { "GIF89a" } };

                // Contacts are read from the Contacts folder, and creating a contact takes no
                // Configuration.
                var item = CreateInMailbox(program, (c, s, conf) => c.CreateContactInExchange(contact, s), syncConfig, "Contacts");

                Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString((byte[])item["_contactPicture"]));
            }
        }

        /// <summary>
        /// 101 items are one more than a full page of 100, so the fetch has to ask for a second
        /// page.
        /// </summary>
        [Fact]
        public void A_calendar_of_one_full_page_and_one_item_more_is_fetched_whole()
        {
            using (var program = new SyncProgram())
            {
                // Impersonates the test mailbox, so the items are saved where the connector will
                // look for them.
                var service = new Ews.ExchangeService(Ews.ExchangeVersion.Exchange2013_SP1)
                {
                    Url = new Uri(program.EwsUrl),
                    ImpersonatedUserId = new Ews.ImpersonatedUserId(Ews.ConnectingIdType.SmtpAddress, "alice@mail.test")
                };
                // Each appointment gets a named integer property in the PublicStrings set, with
                // the values 1 to 101 set in the loop below.
                var vertecId = new Ews.ExtendedPropertyDefinition(Ews.DefaultExtendedPropertySet.PublicStrings,
                    "VertecBoldId", Ews.MapiPropertyType.Integer);
                for (int id = 1; id <= 101; id++)
                {
                    var appointment = new Ews.Appointment(service) { Subject = "Call " + id, Start = new DateTime(2030, 1, 15) };
                    appointment.SetExtendedProperty(vertecId, id);
                    appointment.Save(Ews.SendInvitationsMode.SendToNone);
                }
                var configuration = new Configuration { ExchangeCredentials = new ExchangeCredentials { ExchangeEwsApiUrl = program.EwsUrl } };

                var fetched = new ExchangeOnPremConnector(new LoggingService(), configuration, false)
                    .FetchAppointmentsFromExchange(new SyncConfig { SmtpMailTargetExchangePostbox = "alice@mail.test" });

                // All 101 items must come back, including the one on the second page.
                Assert.Equal(101, fetched.ExchangeItems.Count);
            }
        }

        [Fact]
        public void The_hash_of_an_entry_leaves_out_its_id_and_changes_with_any_field_or_expression()
        {
            // Builds contacts that differ only in the parts given, so each assertion changes a
            // single field.
            Contact Contact(long id, string phone, params string[] expressions) =>
                new Contact { Id = id, Name = "Keller", PhoneNo = phone, AdditionalExpressions = expressions.ToList() };

            var hash = Contact(1, "044", "a", "b").GetSHA1Hash();

            // Changing only the id from 1 to 2 keeps the hash.
            Assert.Equal(hash, Contact(2, "044", "a", "b").GetSHA1Hash());
            // An entry's GetHashCode equals the GetHashCode of its SHA1 hash string.
            Assert.Equal(hash.GetHashCode(), Contact(1, "044", "a", "b").GetHashCode());
            Assert.NotEqual(hash, Contact(1, "043", "a", "b").GetSHA1Hash());
            // The same expressions in the opposite order give a different hash, so the order of
            // the expressions counts.
            Assert.NotEqual(hash, Contact(1, "044", "b", "a").GetSHA1Hash());
        }
    }
}
