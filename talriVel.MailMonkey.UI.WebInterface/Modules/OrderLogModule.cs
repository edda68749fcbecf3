/*
 * Serves the order log web pages: paged lists of an order's runs and of a run's mails, a run's log
 * text, single-mail downloads, and bounce recognition and inactivation. The constructor registers
 * every route. Paging, search and the user filter are shared by both overview methods, with a
 * fixed page size of 5. Callers with an OrderAdmin claim get a null user id in the list, log and
 * download lookups, while the bounce routes always pass the caller's own id. Bounce recognition
 * and inactivation run on services resolved from Startup._containerFromWindowsService in Task.Run,
 * and the request returns without waiting; the status page reads their progress back from the data
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.OrderLog;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using Autofac;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    /// <summary>
    /// Nancy module whose constructor applies the security checks and maps each URL to a handler.
    /// </summary>
    public class OrderLogModule : NancyModule
    {
        /// <summary>
        /// Same instance as the dataStore constructor parameter, which the route lambdas pass to
        /// the helper methods while those methods also read this field.
        /// </summary>
        private ILoggingService _loggingService;
        private IDataStore _dataStore;

        public OrderLogModule(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;

            // Applies to every route of this module, so unauthenticated requests never reach a
            // handler.
            this.RequiresAuthentication();

            // Only the claim's value is compared, not its type, so any claim whose value is "User"
            // passes.
            this.RequiresClaims(x => x.Value == "User");

            // Each list, log and download URL maps GET and POST to the same handler, so
            // query-string links and form posts reach the same binding and paging logic.
            Get("/OrderLog/", args =>
            {
                return GetOrderLogsOverview(dataStore);
            });
            Post("/OrderLog/", args =>
            {
                return GetOrderLogsOverview(dataStore);
            });

            Get("/OrderLog/OrderLogMails", args =>
            {
                return GetOrderLogMailsOverview(dataStore);
            });
            Post("/OrderLog/OrderLogMails", args =>
            {
                return GetOrderLogMailsOverview(dataStore);
            });

            // Only fills the confirmation page with the order name and run start time; recognition
            // itself starts on the POST below.
            Get("/OrderLog/OrderLogBounces", args =>
            {
                var model = this.Bind<OrderLogMailOverviewViewModel>();
                var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

                var order = _dataStore.GetOrder(model.OrderId);
                var orderLog = _dataStore.GetOrderLog(model.OrderId, model.OrderLogId, thisUser);

                model.OrderName = order.Name;
                model.OrderStartedAt = orderLog.OrderStartedAt;

                return View["OrderLog/StartBounceRecognition.html", model];
            });

            Post("/OrderLog/OrderLogBounces", args =>
            {
                var indexViewModel = this.Bind<OrderLogMailOverviewViewModel>();
                var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

                var order = _dataStore.GetOrder(indexViewModel.OrderId);
                var orderLog = _dataStore.GetOrderLog(indexViewModel.OrderId, indexViewModel.OrderLogId, thisUser);

                indexViewModel.OrderName = order.Name;
                indexViewModel.OrderStartedAt = orderLog.OrderStartedAt;

                // The recognizer comes from the container held in
                // Startup._containerFromWindowsService, not from this module's constructor
                // injection.
                var itemContainer = Startup._containerFromWindowsService;

                var bounceRecognizer = itemContainer.Resolve<IBounceRecognizer>();
                // Recognition runs on a thread-pool thread and the handler returns without waiting
                // for it, so progress is read later by the status route.
                var task = Task.Run(() =>
                {
                    // SendConfig is read with .Value, so the order must have a send configuration
                    // or this throws inside the background task.
                    return bounceRecognizer.RecognizeBounces(order.SendConfig.Value, order.Id, indexViewModel.OrderLogId, thisUser);
                });

                // A 303 See Other makes the browser fetch the status page with GET, carrying both
                // ids in the query string, so reloading that page does not start recognition
                // again.
                return Response.AsRedirect(string.Format("/OrderLog/OrderLogBouncesStatus?OrderId={0}&OrderLogId={1}", indexViewModel.OrderId, indexViewModel.OrderLogId), Nancy.Responses.RedirectResponse.RedirectType.SeeOther);
            });

            // Shows whether recognition is still running, its progress, and the bounces stored so
            // far; reloading the page shows newer values.
            Get("/OrderLog/OrderLogBouncesStatus", args =>
            {
                var model = this.Bind<OrderLogBounceStatusViewModel>();
                var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

                var order = _dataStore.GetOrder(model.OrderId);
                var orderLog = _dataStore.GetOrderLog(model.OrderId, model.OrderLogId, thisUser);
                var orderLogStatus = _dataStore.GetOrderLogStatus(model.OrderId, model.OrderLogId, thisUser);

                model.OrderName = order.Name;
                model.OrderStartedAt = orderLog.OrderStartedAt;

                model.BounceRecognitionIsRunning = orderLogStatus.BounceRecognitionIsRunning;
                model.BounceRecognitionProgress = orderLogStatus.BounceRecognitionProgress;
                var foundBounces = _dataStore.GetOrderLogFoundBounces(model.OrderId, model.OrderLogId, thisUser);

                // AutoMapper turns the stored bounce records into the same mail view model used by
                // the mail list.
                model.FoundBounces = Mapper.Map<List<OrderLogMailViewModel>>(foundBounces);

                return View["OrderLog/OrderLogBouncesStatus.html", model];
            });

            // Lists the found bounces for confirmation before anything is inactivated.
            Get("/OrderLog/OrderLogInactivateBounces", args =>
            {
                var model = this.Bind<OrderLogBounceStatusViewModel>();
                var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

                var order = _dataStore.GetOrder(model.OrderId);                
                var orderLog = _dataStore.GetOrderLog(model.OrderId, model.OrderLogId, thisUser);
                                
                model.OrderName = order.Name;
                model.OrderStartedAt = orderLog.OrderStartedAt;

                var foundBounces = _dataStore.GetOrderLogFoundBounces(model.OrderId, model.OrderLogId, thisUser);

                model.FoundBounces = Mapper.Map<List<OrderLogMailViewModel>>(foundBounces);

                return View["OrderLog/OrderLogInactivateBounces.html", model];
            });

            // Reads the found bounces again, collects their VertecId values and hands them to the
            // executing engine in the background.
            Post("/OrderLog/OrderLogInactivateBounces", args =>
            {
                var model = this.Bind<OrderLogBounceStatusViewModel>();
                var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

                var order = _dataStore.GetOrder(model.OrderId);
                var orderLog = _dataStore.GetOrderLog(model.OrderId, model.OrderLogId, thisUser);

                model.OrderName = order.Name;
                model.OrderStartedAt = orderLog.OrderStartedAt;

                var foundBounces = _dataStore.GetOrderLogFoundBounces(model.OrderId, model.OrderLogId, thisUser);

                // ToList evaluates the query here, so the background task gets a fixed list rather
                // than a deferred query over foundBounces.
                var vertecIds = foundBounces.Select(x => x.VertecId).ToList();

                var itemContainer = Startup._containerFromWindowsService;

                var mailService = itemContainer.Resolve<IExecutingEngine>();
                var thisOrder = order;
                var task = Task.Run(() =>
                {
                    mailService.InactivateBouncedObjects(thisOrder.Id, vertecIds);
                });

                // The confirmation view is returned at once; inactivation may still be running
                // when it is shown.
                return View["OrderLog/OrderLogInactivatedBounces.html", model];
            });

            Get("/OrderLog/DownloadOrderLogMail", args =>
            {
                return DownloadOrderLogMail(dataStore);
            });
            Post("/OrderLog/DownloadOrderLogMail", args =>
            {
                return DownloadOrderLogMail(dataStore);
            });

            Get("/OrderLog/OrderLogContent", args =>
            {
                return GetOrderLogsLogContent(dataStore);
            });
            Post("/OrderLog/OrderLogContent", args =>
            {
                return GetOrderLogsLogContent(dataStore);
            });
        }

        /// <summary>
        /// Builds the log text page for one run, where the bound Id is the order log id.
        /// </summary>
        public Negotiator GetOrderLogsLogContent(IDataStore dataStore)
        {
            var viewModel = this.Bind<OrderLogViewModel>();

            var currentUser = this.Context.CurrentUser;

            var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

            var userId = new Guid?(thisUser);
            // Callers with an OrderAdmin claim pass null instead of their own id to the log and
            // run lookups.
            if (currentUser.HasClaim(x => x.Value == "OrderAdmin"))
            {
                userId = null;
            }

            var logContent = dataStore.GetOrderLogLogContent(viewModel.OrderId, viewModel.Id, userId);
            // Each line is HTML-encoded before joining, so log text shows as text and only the
            // <br/> separators are markup; a line "a<b" becomes "a&lt;b".
            var logContentString = string.Join("<br/>", logContent.Select(System.Net.WebUtility.HtmlEncode));

            var order = _dataStore.GetOrder(viewModel.OrderId);
            var orderLog = _dataStore.GetOrderLog(viewModel.OrderId, viewModel.Id, userId);

            var model = new OrderLogLogContentViewModel()
            {
                OrderName = order.Name,
                OrderId = viewModel.OrderId,
                OrderStartedAt = orderLog != null ? orderLog.OrderStartedAt : DateTime.Now,
                LogContent = logContentString,
            };

            model.FillUserProperties(this.Context);

            return View["OrderLog/LogContent.html", model];
        }

        /// <summary>
        /// Builds one page of runs for an order from the bound search and paging fields.
        /// </summary>
        public Negotiator GetOrderLogsOverview(IDataStore dataStore)
        {
            var indexViewModel = this.Bind<OrderLogsViewModel>();
            // Pages are 1-based, so a missing or zero page becomes 1 before Next or Prev is
            // applied.
            if (indexViewModel.CurrentPage < 1)
            {
                indexViewModel.CurrentPage = 1;
            }
            // ResetSearch clears the text before it is copied into search, so both the query and
            // the returned model see the empty search.
            if (indexViewModel.ResetSearch)
            {
                indexViewModel.SearchText = "";
            }

            var search = indexViewModel.SearchText;

            if (indexViewModel.NextPage)
            {
                indexViewModel.CurrentPage = indexViewModel.CurrentPage + 1;
            }
            if (indexViewModel.PrevPage)
            {
                indexViewModel.CurrentPage = indexViewModel.CurrentPage - 1;
                if (indexViewModel.CurrentPage < 1)
                {
                    indexViewModel.CurrentPage = 1;
                }
            }
            // An explicit page number overrides the Next and Prev adjustments above.
            if (indexViewModel.Page.HasValue)
            {
                indexViewModel.CurrentPage = indexViewModel.Page.Value;
            }

            var currentUser = this.Context.CurrentUser;

            var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

            var userId = new Guid?(thisUser);
            if (currentUser.HasClaim(x => x.Value == "OrderAdmin"))
            {
                userId = null;
            }
                      
            // Requests page CurrentPage with 5 rows per page; the result also carries the total
            // row count.
            var result = dataStore.GetOrderLogs(indexViewModel.OrderId, userId, search, indexViewModel.CurrentPage, 5);
            var orderLogs = Mapper.Map<List<OrderLogViewModel>>(result.OrderLogs);

            // Ceiling division: 12 rows give (12 + 4) / 5 = 3 pages, 10 rows give 2, and 0 rows
            // give 0.
            var pages = (result.RowsTotal + 5 - 1) / 5;

            // A page past the end is moved to the last page and queried again, so a shrunken
            // result still shows rows; with no rows, pages is 0, so page 0 is requested.
            if (indexViewModel.CurrentPage > pages)
            {
                indexViewModel.CurrentPage = pages;
                orderLogs = Mapper.Map<List<OrderLogViewModel>>(dataStore.GetOrderLogs(indexViewModel.OrderId, userId, search, indexViewModel.CurrentPage, 5).OrderLogs);
            }

            var availablePages = PageHelper.GenerateAvailablePages(pages, indexViewModel.CurrentPage);
            // The previous button is enabled from page 2 on and the next button before the last
            // page.
            var prevPageEnabled = indexViewModel.CurrentPage > 1;
            var nextPageEnabled = indexViewModel.CurrentPage < pages;

            var order = _dataStore.GetOrder(indexViewModel.OrderId);

            var model = new OrderLogsViewModel()
            {
                SearchText = search,
                OrderId = indexViewModel.OrderId,
                OrderName = order.Name,
                OrderLogs = orderLogs,
                AvailablePages = availablePages,
                IsPrevPageEnabled = prevPageEnabled,
                IsNextPageEnabled = nextPageEnabled,
                CurrentPage = indexViewModel.CurrentPage
            };

            model.FillUserProperties(this.Context);

            return View["OrderLog/index.html", model];
        }

        /// <summary>
        /// Returns one stored mail of a run as a file download.
        /// </summary>
        public Response DownloadOrderLogMail(IDataStore dataStore)
        {
            var viewModel = this.Bind<OrderLogMailViewModel>();

            var currentUser = this.Context.CurrentUser;

            var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

            var userId = new Guid?(thisUser);
            if (currentUser.HasClaim(x => x.Value == "OrderAdmin"))
            {
                userId = null;
            }

            // Returns the stream and file name together; the file name sets both the attachment
            // name and the MIME type.
            var mailFileStream = dataStore.GetOrderLogMail(viewModel.OrderId, viewModel.OrderLogId, viewModel.Id, userId);

            // StreamResponse takes a delegate, but it only returns the stream already opened
            // above.
            return new Nancy.Responses.StreamResponse(() => mailFileStream.Stream, MimeTypes.GetMimeType(mailFileStream.FileName)).AsAttachment(mailFileStream.FileName); 
        }

        /// <summary>
        /// Same paging, search and user filter as GetOrderLogsOverview, applied to the mails of one
        /// run.
        /// </summary>
        public Negotiator GetOrderLogMailsOverview(IDataStore dataStore)
        {
            var indexViewModel = this.Bind<OrderLogMailOverviewViewModel>();
            if (indexViewModel.CurrentPage < 1)
            {
                indexViewModel.CurrentPage = 1;
            }
            if (indexViewModel.ResetSearch)
            {
                indexViewModel.SearchText = "";
            }

            var search = indexViewModel.SearchText;

            if (indexViewModel.NextPage)
            {
                indexViewModel.CurrentPage = indexViewModel.CurrentPage + 1;
            }
            if (indexViewModel.PrevPage)
            {
                indexViewModel.CurrentPage = indexViewModel.CurrentPage - 1;
                if (indexViewModel.CurrentPage < 1)
                {
                    indexViewModel.CurrentPage = 1;
                }
            }
            if (indexViewModel.Page.HasValue)
            {
                indexViewModel.CurrentPage = indexViewModel.Page.Value;
            }

            var currentUser = this.Context.CurrentUser;

            var thisUser = NancyHelpers.GetLoggedInUserId(this.Context);

            var userId = new Guid?(thisUser);
            if (currentUser.HasClaim(x => x.Value == "OrderAdmin"))
            {
                userId = null;
            }

            // The query result also carries the run's start time, which the model uses instead of
            // a separate run lookup.
            var result = dataStore.GetOrderLogMails(indexViewModel.OrderId, indexViewModel.OrderLogId, userId, search, indexViewModel.CurrentPage, 5);
            var orderLogMails = Mapper.Map<List<OrderLogMailViewModel>>(result.OrderLogMails);

            var pages = (result.RowsTotal + 5 - 1) / 5;

            if (indexViewModel.CurrentPage > pages)
            {
                indexViewModel.CurrentPage = pages;
                // The clamped page is fetched again; OrderStartedAt in the model still comes from
                // the first query's result.
                orderLogMails = Mapper.Map<List<OrderLogMailViewModel>>(dataStore.GetOrderLogMails(indexViewModel.OrderId, indexViewModel.OrderLogId, userId, search, indexViewModel.CurrentPage, 5).OrderLogMails);
            }

            var availablePages = PageHelper.GenerateAvailablePages(pages, indexViewModel.CurrentPage);
            var prevPageEnabled = indexViewModel.CurrentPage > 1;
            var nextPageEnabled = indexViewModel.CurrentPage < pages;

            var order = _dataStore.GetOrder(indexViewModel.OrderId);

            var model = new OrderLogMailOverviewViewModel()
            {
                SearchText = search,
                OrderId = indexViewModel.OrderId,
                OrderLogId = indexViewModel.OrderLogId,
                OrderName = order.Name,
                OrderStartedAt = result.OrderStartedAt,
                OrderLogMails = orderLogMails,
                AvailablePages = availablePages,
                IsPrevPageEnabled = prevPageEnabled,
                IsNextPageEnabled = nextPageEnabled,
                CurrentPage = indexViewModel.CurrentPage
            };

            model.FillUserProperties(this.Context);

            return View["OrderLog/OrderLogMails.html", model];
        }
    }
}
