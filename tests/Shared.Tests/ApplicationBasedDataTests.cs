/*
 * Parses licence values from XML fragments that have no root element, using the connector's
 * ApplicationBasedData and the mail order service's class of the same name, told apart by the
 * ConnectorData and MailOrderData aliases.
 */
using Xunit;
using ConnectorData = talriVel.ImapDropBox.Shared.ApplicationBasedData;
using MailOrderData = talriVel.MailMonkey.Infrastructure.Shared.ApplicationBasedData;

namespace Shared.Tests
{
    public class ApplicationBasedDataTests
    {
        [Fact]
        public void The_mail_connector_reads_its_licence_data_from_the_fragment()
        {
            // Three sibling elements with no enclosing root; only the connector's class is checked
            // for PaymentType.
            var data = ConnectorData.GetApplicationBasedData("<LicensedVersion>2026-1</LicensedVersion><LicensedUsers>25</LicensedUsers><PaymentType>1</PaymentType>");

            Assert.Equal("2026-1", data.LicensedVersion);
            Assert.Equal(25, data.LicensedUsers);
            Assert.Equal(1, data.PaymentType);
        }

        [Fact]
        public void The_mail_order_service_reads_its_licence_data_from_the_fragment()
        {
            var data = MailOrderData.GetApplicationBasedData("<LicensedVersion>2024-2</LicensedVersion><LicensedUsers>7</LicensedUsers>");

            Assert.Equal("2024-2", data.LicensedVersion);
            Assert.Equal(7, data.LicensedUsers);
        }

        /// <summary>
        /// A non-numeric user count and an unclosed tag; the test expects no exception from
        /// parsing, only an object whose LicensedUsers is still 0 and whose LicensedVersion is
        /// null.
        /// </summary>
        [Theory]
        [InlineData("<LicensedUsers>many</LicensedUsers>")]
        [InlineData("<LicensedUsers>3</Licensed")]
        public void A_bad_fragment_leaves_the_defaults(string fragment)
        {
            var data = ConnectorData.GetApplicationBasedData(fragment);

            Assert.Equal(0, data.LicensedUsers);
            Assert.Null(data.LicensedVersion);
        }
    }
}
