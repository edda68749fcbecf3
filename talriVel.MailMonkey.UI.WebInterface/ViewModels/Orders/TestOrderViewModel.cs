/*
 * Form model for sending test mails for an order. It holds the recipient, the test email number
 * and the test mode, and builds the mode dropdown options from three German labels. IsValid
 * records which fields failed in TestValidationInfo, for the view to show.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders
{
    public class TestValidationInfo
    {
        public bool Invalid { get; set; }
        public bool RecipientEmailForTestEmailIsInvalid { get; set; }
    }

    public class TestOrderViewModel : MasterViewModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string RecipientEmailForTestEmail { get; set; }
        public int TestEmailNumber { get; set; }
        public TestMode TestMode { get; set; }
        /// <summary>
        /// Built again on each read, with the current TestMode as the selected value and the three
        /// labels passed in the order given.
        /// </summary>
        public List<NancyHtmlEnumOption> TestModeOptions { get { return NancyHtmlEnumOptions.FromEnum((int)TestMode, typeof(TestMode), new string[] {
            "Eine einzige Testemail versenden",
            "Alle Testemails versenden",
            "nur eine Liste der Empfänger versenden"
        }); } }
        public TestValidationInfo TestValidationInfo { get; set; }

        /// <summary>
        /// The only rule checked is that the recipient is not empty; its format is not checked.
        /// Each call replaces TestValidationInfo, and the result is true when nothing failed.
        /// </summary>
        internal bool IsValid()
        {
            var testValidationInfo = new TestValidationInfo();
            var invalid = false;

            // Empfänger für Testmails
            if (string.IsNullOrEmpty(this.RecipientEmailForTestEmail))
            {
                invalid = true;
                testValidationInfo.RecipientEmailForTestEmailIsInvalid = true;
            }

            testValidationInfo.Invalid = invalid;
            this.TestValidationInfo = testValidationInfo;
            return !invalid;
        }
    }
}
