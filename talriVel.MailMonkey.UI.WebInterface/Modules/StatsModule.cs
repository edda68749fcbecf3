/*
 * Serves an admin-only statistics page. GET and POST on /Stats/ both read the monthly statistics
 * from the data store and map each month's entry to a view model with AutoMapper. The page renders
 * them newest first, along with the signed-in user's details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;
using AutoMapper;
using Nancy;
using Nancy.Cookies;
using Nancy.Responses.Negotiation;
using Nancy.Security;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    public class StatsModule : NancyModule
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;

        public StatsModule(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;

            this.RequiresAuthentication();

            // Only users holding a claim whose value is "Admin" get past this, after the
            // authentication check above.
            this.RequiresClaims(x => x.Value == "Admin");
            this.Get("/Stats/", args => { return GetStatsOverview(dataStore); });
            this.Post("/Stats/", args => { return GetStatsOverview(dataStore); });
        }

        public Negotiator GetStatsOverview(IDataStore dataStore)
        {
            var monthlyStats = dataStore.GetMonthlyStats();
            var statsViewModel = new StatsViewModel();
            statsViewModel.FillUserProperties(Context);
            // Sorting by year and then month, both descending, gives newest first: month 12 of a
            // year comes before month 1 of that year, which comes before month 12 of the year
            // before.
            statsViewModel.MonthlyStats = Mapper.Instance.Map<List<MonthlyStatsViewModel>>(monthlyStats.MonthStatistics)
                .OrderByDescending(x => x.Year)
                .ThenByDescending(x => x.Month)
                .ToList();
            return View["Stats/Index.html", statsViewModel];
        }
    }
}
