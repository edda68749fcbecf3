/*
 * Checks that Validator.Validate refuses a bare LicenseInfo XML given as plain text and a text
 * that is not valid base64.
 */
using System;
using talriVel.License.LicenseValidator;
using Xunit;

namespace Shared.Tests
{
    public class LicenseTests
    {
        [Theory]
        [InlineData("<LicenseInfo><ProductId>3</ProductId></LicenseInfo>", false)]
        [InlineData("not base64 at all", true)]
        public void A_licence_text_that_does_not_validate_is_refused(string license, bool convertFromBase64)
        {
            // ThrowsAny passes for any exception type, so the test fixes only that validation
            // throws, not how.
            Assert.ThrowsAny<Exception>(() => Validator.Validate(license, convertFromBase64));
        }
    }
}
