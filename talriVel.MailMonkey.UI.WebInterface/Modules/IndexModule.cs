/*
 * Serves the order overview page. GET and POST on the root route both bind the paging and search
 * form, fetch one page of orders from the data store, resolve user ids to login names and render
 * index.html. Every route requires an authenticated user with a claim whose value is "User". Users
 * with an "OrderAdmin" claim are not filtered by user id; all others get only orders matching
 * their own id.
 */
using System.Collections.Generic;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.Responses.Negotiation;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    public class IndexModule : NancyModule
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;

        public IndexModule(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;

            // These add before-request hooks to every route in this module, so requests from
            // unauthenticated users or from users without a "User" claim never reach the handlers.
            this.RequiresAuthentication();
            this.RequiresClaims(x => x.Value == "User");

            Get<Negotiator>("/", args =>
                {
                    string searchterm = null;

                    // A searchterm in the query string takes precedence over the form's
                    // SearchText; the POST route passes none, so it uses the bound form text.
                    if (Request.Query.ContainsKey("searchterm"))
                        searchterm = Request.Query["searchterm"];

                    return GetOrderOverview(dataStore, searchterm);
                });

            Post<Negotiator>("/", args =>
                {
                    return GetOrderOverview(dataStore);
                });
           
        }

        public Negotiator GetOrderOverview(IDataStore dataStore, string searchterm = null)
        {
            // The paging steps below run in a fixed order: lower bound, reset, Next, Prev, then an
            // explicit Page, which overrides the rest.
            var formModel = this.Bind<IndexViewModel>();

            // those are boundaries
            if (formModel.CurrentPage < 1)
                formModel.CurrentPage = 1;

            // ResetSearch clears only the form text; a searchterm from the query string is still
            // used.
            if (formModel.ResetSearch == true)
                formModel.SearchText = "";

            string searchString;
            if (searchterm != null)
            {
                searchString = searchterm;
            }
            else
            {
                searchString = formModel.SearchText;
            }

            if (formModel.NextPage == true)
                formModel.CurrentPage++; // we can modify model directly

            if (formModel.PrevPage == true)
            {
                formModel.CurrentPage--;
                if (formModel.CurrentPage < 1)
                    formModel.CurrentPage = 1;
            }

            // An explicit Page wins and is not bounded here; e.g. CurrentPage 3 with NextPage set
            // and Page 7 ends at 7.
            if (formModel.Page.HasValue)
                formModel.CurrentPage = formModel.Page.Value;

            var currentUser = this.Context.CurrentUser;
            var userId = NancyHelpers.GetLoggedInUserId(this.Context);

            System.Guid? assignedTo = userId;

            // Null removes the user filter, so admins see orders regardless of assignment.
            if (currentUser.HasClaim(x => x.Value == "OrderAdmin"))
            {
                assignedTo = null;
            }

            // get orders
            var orderResult = dataStore.GetOrders(assignedTo, searchString, formModel.CurrentPage, Constants.PageSizeOrders);
            // Ceiling division, e.g. 45 rows with a page size of 20 give (45 + 19) / 20 = 3 pages;
            // 0 rows give 0 pages.
            var pageCount = (orderResult.RowsTotal + Constants.PageSizeOrders - 1) / Constants.PageSizeOrders;
            // A page beyond the last (e.g. after a narrower search) is fetched as the last page.
            if (formModel.CurrentPage > pageCount)
                orderResult = dataStore.GetOrders(assignedTo, searchString, pageCount, Constants.PageSizeOrders);

            var orders = AutoMapper.Mapper.Instance.Map<List<ViewModels.OrderViewModel>>(orderResult.Orders);

            // Caches lookups by user id for this request, so each distinct id is passed to GetUser
            // once. A null result is cached too, because the key is stored either way.
            var users = new Dictionary<System.Guid?, User>();
            foreach (var order in orders)
            {
                //Get user names from their userid
                User user;

                if (users.ContainsKey(order.CreatedBy))
                {
                    user = users[order.CreatedBy];
                }
                else
                {
                    user = _dataStore.GetUser(order.CreatedBy);
                    users[order.CreatedBy] = user;
                }
               
                // If no user is found, this loop leaves the readable name unset.
                if (user != null)
                    order.CreatedByHumanReadable = user.Login;


                if (users.ContainsKey(order.ModifiedBy))
                {
                    user = users[order.ModifiedBy];
                }
                else
                {
                    user = _dataStore.GetUser(order.ModifiedBy);
                    users[order.ModifiedBy] = user;
                }

                if (user != null)
                    order.ModifiedByHumanReadable = user.Login;

                if (users.ContainsKey(order.GetOwner()))
                {
                    user = users[order.GetOwner()];
                }
                else
                {
                    user = _dataStore.GetUser(order.GetOwner());
                    users[order.GetOwner()] = user;
                }

                if (user != null)
                    order.OwnerHumanReadable = user.Login;
            }

            // The page is reduced only after fetching, so the page list and the prev/next flags
            // match the last existing page; with zero rows this sets CurrentPage to 0.
            if (formModel.CurrentPage > pageCount)
                formModel.CurrentPage = pageCount;

            var availablePages = new List<AvailablePage>();
            // Lists every page from 1 to pageCount, unlike PageHelper's windowed list; with 0
            // pages the list is empty.
            for (int pageNo = 1; pageNo <= pageCount; pageNo++)
            {
                var availablePage = new AvailablePage {PageNo = pageNo, IsActive = pageNo == formModel.CurrentPage };
                availablePages.Add(availablePage);
            }

            // E.g. on page 3 of 3 previous is enabled and next is disabled.
            var isPrevPageEnabled = formModel.CurrentPage > 1;
            var isNextPageEnabled = formModel.CurrentPage < pageCount;
            

            var model = new IndexViewModel
            {
                SearchText= searchString,
                Orders = orders,
                AvailablePages = availablePages,
                IsPrevPageEnabled = isPrevPageEnabled,
                IsNextPageEnabled = isNextPageEnabled,
                CurrentPage = formModel.CurrentPage,
                UserName = NancyHelpers.GetLoggedInUserName(this.Context)
            };

            model.FillUserProperties(this.Context);

            return View["index.html", model];
        }

    }
}
