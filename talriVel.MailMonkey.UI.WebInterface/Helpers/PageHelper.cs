/*
 * Builds windowed pagination links: up to two pages on each side of the current page, plus links
 * to the first and last page with disabled "..." entries when the window does not reach them.
 */
using System.Collections.Generic;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;

namespace talriVel.MailMonkey.UI.WebInterface.Helpers
{
    public static class PageHelper
    {
        public static List<AvailablePage> GenerateAvailablePages(int pageCount, int currentPage)
        {
            var availablePages = new List<AvailablePage>();

            // Show 2 pages before and after page
            var from = currentPage - 2;
            var to = currentPage + 2;

            // E.g. page 6 of 10: the window is 4 to 8, so the list is 1, ..., 4, 5, 6, 7, 8, ...,
            // 10.
            if (from > 1)
            {
                availablePages.Add(new AvailablePage { PageNo = 1, Description = "1", IsActive = 1 == currentPage, IsDisabled = false });
                availablePages.Add(new AvailablePage { PageNo = 1, Description = "...", IsActive = false, IsDisabled = true });
            }

            for (var i = from; i <= to; i++)
            {
                // Window pages outside 1..pageCount are dropped, so near either end the window is
                // shorter than five.
                if ((i <= pageCount) && (i >= 1))
                {
                    var page = new AvailablePage { PageNo = i, Description = string.Format("{0}", i), IsActive = i == currentPage, IsDisabled = false };
                    availablePages.Add(page);
                }
            }

            if (to < pageCount)
            {
                if (currentPage < pageCount)
                {
                    // Ellipsis entries carry PageNo 1 but are disabled, so they are not meant to
                    // be followed.
                    availablePages.Add(new AvailablePage { PageNo = 1, Description = "...", IsActive = false, IsDisabled = true });
                }

                availablePages.Add(new AvailablePage { PageNo = pageCount, Description = string.Format("{0}", pageCount), IsActive = pageCount == currentPage, IsDisabled = false });
            }

            return availablePages;
        }

    }
}
