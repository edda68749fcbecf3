/*
 * Serves the order pages of the web interface: changing an order's owner, a five-step create/edit
 * wizard, deletion, test sends, test HTML rendering and execution. Each POST binds the form to a
 * view model and checks it. If the input is valid, a SaveOrder helper writes that step's fields to
 * the stored order and the next page is shown. If not, the same page is shown again with the
 * posted data. The wizard keeps its state only in the stored order found by the posted Id, so the
 * GET of Orders/Create must store a new order before any step can load it. Finishing marks the
 * order valid and reloads the scheduler in the background. Test and execute runs use an engine
 * taken from Startup's static container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Orders;
using AutoMapper;
using Autofac;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Newtonsoft.Json;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
	/// <summary>
	/// Nancy module whose routes are all registered in the constructor. They share the three
	/// injected services below.
	/// </summary>
	public class OrdersModule : NancyModule
	{
		private ILoggingService _loggingService;
		private IDataStore _dataStore;
		private ITemplateManager _templateManager;

		public OrdersModule(ILifetimeScope container,
												ILoggingService loggingService,
												IDataStore dataStore,
												ITemplateManager templateManager)
		{
			_loggingService = loggingService;
			_dataStore = dataStore;
			_templateManager = templateManager;
			// Together with the next line, every route of this module needs an authenticated user
			// who holds a claim whose value is "User".
			this.RequiresAuthentication();
			this.RequiresClaims(x => x.Value == "User");

			Get("Orders/ChangeOwner", args =>
			{
				var data = this.Bind<ChangeOwnerViewModel>();
				var currentUser = NancyHelpers.GetLoggedInUserId(Context);
				var order = _dataStore.GetOrder(data.Id);

				var viewModel = Mapper.Instance.Map<ChangeOwnerViewModel>(order);

				var users = _dataStore.GetActiveUsers();
				// Owner dropdown: the selected value is the string form of the order's current
				// owner, option values are the active users' Ids and labels are their logins.
				viewModel.Owners = NancyHtmlStringOptions.FromArray(order.GetOwner().ToString(),
																														users.Select(x => x.Id.ToString()).ToArray(),
																														users.Select(x => x.Login).ToArray());

				viewModel.FillUserProperties(Context);

				return View["ChangeOwner.html", viewModel];
			});


			Post("Orders/ChangeOwner", args =>
			{
				var data = this.Bind<ChangeOwnerViewModel>();
				var currentUser = NancyHelpers.GetLoggedInUserId(Context);
				var order = _dataStore.GetOrder(data.Id);

				Guid owner;
				// Only a value that parses as a Guid is stored as the new owner. Any other value
				// shows the form again with the bound data and writes nothing.
				if (Guid.TryParse(data.Owner, out owner))
				{
					order.Owner = owner;
					_dataStore.StoreOrder(order);

					var viewModel = Mapper.Instance.Map<ChangeOwnerViewModel>(order);

					return View["ChangedOwner.html", viewModel];
				}
				else
				{
					return View["ChangeOwner.html", data];
				}
			});


			Get("Orders/Create", args =>
			{
				var editModus = EditMode.Edit;
				var data = this.Bind<CreateOrEditOrderViewModel>();
				var currentUser = NancyHelpers.GetLoggedInUserId(this.Context);

				Order Order;
				// An empty Id starts a new order. It is stored at once with defaults so the later
				// wizard steps can load it by Id. EditMode switches to Create. Any other Id opens
				// the stored order for editing.
				if (data.Id == Guid.Empty)
				{
					Order = new Order()
					{
						CreatedAt = DateTime.UtcNow,
						CreatedBy = currentUser,
						DataSourceType = DataSourceType.OCL,
						Name = string.Empty
					};

					if (!string.IsNullOrEmpty(data.DataSourceFolderId))
					{
						// The folder id is only set when one is passed in the query.
						// NumberStyles.Integer accepts surrounding whitespace and a sign, so " -7
						// " gives -7, while "4.2" makes long.Parse throw.
						Order.DataSourceFolderId = long.Parse(data.DataSourceFolderId, NumberStyles.Integer);
					}

					Order.ModifiedAt = DateTime.UtcNow;
					Order.ModifiedBy = currentUser;
					_dataStore.StoreOrder(Order);
					editModus = EditMode.Create;
				}
				else
				{
					Order = _dataStore.GetOrder(data.Id);
				}

				var viewModel = Mapper.Instance.Map<CreateOrEditOrderViewModel>(Order);

				var sendConfigs = _dataStore.GetActiveSendConfigs();
				// Send configuration dropdown: the order's current SendConfig is preselected,
				// values are config Ids and labels are names.
				viewModel.SendConfigOptions = NancyHtmlStringOptions.FromArray(Order.SendConfig.ToString(),
																																			 sendConfigs.Select(x => x.Id.ToString()).ToArray(),
																																			 sendConfigs.Select(x => x.Name).ToArray());

				var user = _dataStore.GetUser(currentUser);

				// Which templates are listed depends on the user's IsTemplateAdmin flag and id, as
				// passed to the template manager. The same list feeds both template dropdowns
				// below.
				var templates = _templateManager.GetTemplates(user.IsTemplateAdmin, currentUser);

				viewModel.TemplateOptions = NancyHtmlStringOptions.FromArray(Order.Template,
																																		 templates.Select(x => x.Value).ToArray(),
																																		 templates.Select(x => x.Name).ToArray());

				// Same options as the template list, plus an extra true argument. SaveOrderStep1
				// treats an empty value or "--ohne--" as no master template.
				viewModel.MasterTemplateOptions = NancyHtmlStringOptions.FromArray(Order.MasterTemplate,
																						 templates.Select(x => x.Value).ToArray(),
																						 templates.Select(x => x.Name).ToArray(),
																						 true);
				viewModel.EditMode = editModus;
				viewModel.FillUserProperties(Context);
				return View["Create.html", viewModel];
			});


			Post("Orders/Create", args =>
			{
				var data = this.Bind<CreateOrEditOrderViewModel>();
				// Step 1. After saving, the order is read back and mapped again, so Create2 shows
				// the stored values. EditMode is copied from the posted form so Create and Edit
				// mode carry through every step.
				if (data.IsValidStep1())
				{
					SaveOrderStep1(data);
					var newOrder = _dataStore.GetOrder(data.Id);

					var viewModel = Mapper.Instance.Map<CreateOrEditOrderViewModel>(newOrder);
					viewModel.EditMode = data.EditMode;
					viewModel.FillUserProperties(Context);

					return View["Create2.html", viewModel];
				}
				else
				{
					// The bound model has no dropdown lists, so before showing Create.html again
					// they are rebuilt as in the GET, preselecting the posted values.
					var currentUser = NancyHelpers.GetLoggedInUserId(Context);
					var user = _dataStore.GetUser(currentUser);
					var templates = _templateManager.GetTemplates(user.IsTemplateAdmin, currentUser);
					var sendConfigs = _dataStore.GetActiveSendConfigs();
					data.SendConfigOptions = NancyHtmlStringOptions.FromArray(data.SendConfig.ToString(),
																																		sendConfigs.Select(x => x.Id.ToString()).ToArray(),
																																		sendConfigs.Select(x => x.Name).ToArray());

					data.TemplateOptions = NancyHtmlStringOptions.FromArray(data.Template,
																																	templates.Select(x => x.Value).ToArray(),
																																	templates.Select(x => x.Name).ToArray());

					data.MasterTemplateOptions = NancyHtmlStringOptions.FromArray(data.MasterTemplate,
																																				templates.Select(x => x.Value).ToArray(),
																																				templates.Select(x => x.Name).ToArray(),
																																				true);
					data.FillUserProperties(Context);
					return View["Create.html", data];
				}
			});

			Post("Orders/Create2", args =>
			{
				var data = this.Bind<CreateOrEditOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);
				// DataSourceType is taken from the stored order, where step 1 wrote it, not from
				// the form. It is set before IsValidStep2 is called.
				data.DataSourceType = order.DataSourceType;
				if (data.IsValidStep2())
				{
					SaveOrderStep2(data);
					var newOrder = _dataStore.GetOrder(data.Id);

					var viewModel = Mapper.Instance.Map<CreateOrEditOrderViewModel>(newOrder);
					viewModel.EditMode = data.EditMode;
					viewModel.FillUserProperties(Context);

					return View["Create3.html", viewModel];
				}
				else
				{
					data.FillUserProperties(Context);
					return View["Create2.html", data];
				}
			});

			Post("Orders/Create3", args =>
			{
				var data = this.Bind<CreateOrEditOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);
				// Name comes from the stored order, since the step 3 form does not provide it.
				data.Name = order.Name;

				if (data.IsValidStep3())
				{
					SaveOrderStep3(data);
					var newOrder = _dataStore.GetOrder(data.Id);

					var viewModel = Mapper.Instance.Map<CreateOrEditOrderViewModel>(newOrder);
					viewModel.EditMode = data.EditMode;
					// IsScheduled, just saved by SaveOrderStep3, picks the branch. Scheduled
					// orders go on to steps 4 and 5. Otherwise the order is finished here.
					if (data.IsScheduled)
					{
						viewModel.FillUserProperties(Context);
						return View["Create4.html", viewModel];
					}
					else
					{
						// wenn kein Scheduler gewählt wurde, ist schon alles fertig
						SaveOrderAsFinished(data);
						viewModel.FillUserProperties(Context);
						return View["CreateFinished.html", viewModel];
					}
				}
				else
				{
					data.FillUserProperties(Context);
					return View["Create3.html", data];
				}
			});


			Post("Orders/Create4", args =>
			{
				var data = this.Bind<CreateOrEditOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);

				if (data.IsValidStep4())
				{
					// Step 4 stores the scheduler type and start time. Step 5 reads that type back
					// from the store.
					SaveOrderStep4(data);
					var newOrder = _dataStore.GetOrder(data.Id);

					var viewModel = Mapper.Instance.Map<CreateOrEditOrderViewModel>(newOrder);
					viewModel.EditMode = data.EditMode;
					viewModel.FillUserProperties(Context);

					return View["Create5.html", viewModel];
				}
				else
				{
					data.FillUserProperties(Context);
					return View["Create4.html", data];
				}
			});

			Post("Orders/Create5", args =>
			{
				var data = this.Bind<CreateOrEditOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);
				data.Name = order.Name;
				// SchedulerType comes from the stored order, as saved in step 4, and is passed to
				// IsValidStep5. Which step 5 fields are checked therefore depends on the type
				// chosen earlier.
				data.SchedulerType = order.SchedulerType;

				if (data.IsValidStep5(data.SchedulerType))
				{
					// Step 5 must be stored first. SaveOrderAsFinished reads the order again and
					// would otherwise store it without the cron and interval values.
					SaveOrderStep5(data);
					SaveOrderAsFinished(data);

					data.FillUserProperties(Context);

					// Unlike the finish in step 3, this view gets the bound form data rather than
					// an order read back from the store.
					return View["CreateFinished.html", data];
				}
				else
				{
					data.FillUserProperties(Context);
					return View["Create5.html", data];
				}
			});

			Get("Orders/Delete", args =>
			{
				var data = this.Bind<DeleteOrderViewModel>();
				var Order = _dataStore.GetOrder(data.Id);

				var viewModel = Mapper.Instance.Map<DeleteOrderViewModel>(Order);
				viewModel.FillUserProperties(Context);

				return View["Delete.html", viewModel];
			});

			Post("Orders/Delete", args =>
			{
				var data = this.Bind<DeleteOrderViewModel>();
				// btDelete is bound from the form. If true, the order is deleted and the scheduler
				// reloaded. If false, the confirmation page is shown again for the same order.
				if (data.btDelete)
				{
					_dataStore.DeleteOrder(data.Id);
					ReloadScheduler();
					var viewModel = new MasterViewModel();
					viewModel.FillUserProperties(Context);
					// Every breadcrumb links to "/". Only the last one is marked active.
					viewModel.BreadCrumb = new List<BreadCrumb>
					{
						new BreadCrumb {Name = "Auftragsübersicht", Url = "/", IsActive = false},
						new BreadCrumb {Name = "Auftrag", Url = "/", IsActive = false},
						new BreadCrumb {Name = "Löschen", Url = "/", IsActive = true},
					};
					return View["Deleted.html", viewModel];
				}
				else
				{
					var Order = _dataStore.GetOrder(data.Id);
					var viewModel = Mapper.Instance.Map<DeleteOrderViewModel>(Order);
					viewModel.FillUserProperties(Context);

					return View["Delete.html", viewModel];
				}
			});

			Get("Orders/Test", args =>
			{
				var data = this.Bind<TestOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);
				var viewModel = Mapper.Instance.Map<TestOrderViewModel>(order);
				var currentUser = NancyHelpers.GetLoggedInUserId(this.Context);

				var user = _dataStore.GetUser(currentUser);

				// The form starts at test email number 1, with the logged-in user's email as
				// recipient.
				viewModel.TestEmailNumber = 1;
				viewModel.FillUserProperties(Context);
				viewModel.RecipientEmailForTestEmail = user.Email;

				return View["Test.html", viewModel];
			});

			Post("Orders/Test", args =>
			{
				var data = this.Bind<TestOrderViewModel>();

				if (data.IsValid())
				{
					// The engine is resolved from the static container on Startup, not from the
					// module's injected services.
					var container = Startup._containerFromWindowsService;
					var executingEngine = container.Resolve<IExecutingEngine>();
					// Task.Run is not awaited, so the page returns before sending finishes. Any
					// exception thrown inside the task does not reach this request.
					Task.Run(() =>
					{
						// wir starten das neu da es zum einen nicht blockiert und zum anderen auch nicht abhängig von der Datenbasis sein soll
						executingEngine.ExecuteOrder(data.Id, data.RecipientEmailForTestEmail, data.TestEmailNumber, data.TestMode);
					});

					var viewModel = new MasterViewModel();
					viewModel.BreadCrumb = new List<BreadCrumb>
					{
						new BreadCrumb {Name = "Auftragsübersicht", Url = "/", IsActive = false},
						new BreadCrumb {Name = "Auftrag", Url = "/", IsActive = false},
						new BreadCrumb {Name = "Testen", Url = "/", IsActive = true},
					};
					viewModel.FillUserProperties(Context);

					return View["Tested.html", viewModel];
				}
				else
				{
					// The bound model has no order name, so it is read from the store before
					// Test.html is shown again.
					var order = _dataStore.GetOrder(data.Id);
					data.Name = order.Name;
					data.FillUserProperties(Context);
					return View["Test.html", data];
				}
			});


			Post("Orders/GenerateTestHtml", args =>
			{
				var data = this.Bind<GenerateTestHtmlViewModel>();
				var container = Startup._containerFromWindowsService;
				var executingEngine = container.Resolve<IExecutingEngine>();
				// Unlike the Test route, this runs synchronously with an empty recipient,
				// SingleTestEmail mode and an extra true argument. The result is serialized to a
				// JSON string and returned as the response body.
				var renderOrderResult = executingEngine.ExecuteOrder(data.Id, string.Empty, data.TestEmailNumber, Infrastructure.Shared.DataObjects.TestMode.SingleTestEmail, true);
				
				return JsonConvert.SerializeObject(renderOrderResult);
			});


			Get("Orders/Execute", args =>
			{
				var data = this.Bind<ExecuteOrderViewModel>();
				var order = _dataStore.GetOrder(data.Id);
				// Only the order name is filled in for the confirmation page. The order is not
				// changed here.
				data.Name = order.Name;

				data.FillUserProperties(Context);

				return View["Execute.html", data];
			});

			Post("Orders/Execute", args =>
			{
				var data = this.Bind<ExecuteOrderViewModel>();
				var container = Startup._containerFromWindowsService;
				var executingEngine = container.Resolve<IExecutingEngine>();
				// The order runs without validation and without waiting, using only its Id. The
				// confirmation page is returned right away.
				Task.Run(() =>
				{
					// wir starten den mail versand neu da es zum einen nicht blockiert und zum anderen auch nicht abhängig von der Datenbasis sein soll
					executingEngine.ExecuteOrder(data.Id);
				});

				var viewModel = new MasterViewModel();
				viewModel.BreadCrumb = new List<BreadCrumb>
				{
					new BreadCrumb {Name = "Auftragsübersicht", Url = "/", IsActive = false},
					new BreadCrumb {Name = "Auftrag", Url = "/", IsActive = false},
					new BreadCrumb {Name = "Ausführen", Url = "/", IsActive = true},
				};
				viewModel.FillUserProperties(Context);

				return View["Executed.html", viewModel];
			});

		}

		/// <summary>
		/// Each SaveOrder helper follows the same pattern. It reads the current order by Id,
		/// overwrites only its own step's fields, stamps ModifiedAt in UTC and ModifiedBy with the
		/// logged-in user, and stores the order. This step stores the cron and interval settings.
		/// </summary>
		private void SaveOrderStep5(CreateOrEditOrderViewModel data)
		{
			var Order = _dataStore.GetOrder(data.Id);

			Order.SchedulerCron = data.SchedulerCron;
			Order.SchedulerIntervalType = data.SchedulerIntervalType;
			Order.SchedulerIntervalValue = data.SchedulerIntervalValue;
			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);
			_dataStore.StoreOrder(Order);
		}

		/// <summary>
		/// Stores the scheduler type and start time chosen in step 4.
		/// </summary>
		private void SaveOrderStep4(CreateOrEditOrderViewModel data)
		{
			var Order = _dataStore.GetOrder(data.Id);

			Order.SchedulerType = data.SchedulerType;
			Order.SchedulerStartDateTime = data.SchedulerStartDateTime;
			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);
			_dataStore.StoreOrder(Order);
		}

		/// <summary>
		/// Marks the order valid once the wizard ends, either after step 3 for unscheduled orders
		/// or after step 5. The scheduler is then reloaded so it picks up the order.
		/// </summary>
		private void SaveOrderAsFinished(CreateOrEditOrderViewModel data)
		{
			var Order = _dataStore.GetOrder(data.Id);
			Order.IsValid = true;

			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);
			_dataStore.StoreOrder(Order);

			ReloadScheduler();
		}

		/// <summary>
		/// Resolves the scheduler from Startup's static container and calls Reload on a background
		/// task. Callers return without waiting for it.
		/// </summary>
		private void ReloadScheduler()
		{
			var container = Startup._containerFromWindowsService;
			var scheduler = container.Resolve<IMailMonkeyScheduler>();
			Task.Run(() =>
			{
				scheduler.Reload();
			});
		}

		/// <summary>
		/// Stores the notification, EML, scheduling and XML server command settings from step 3.
		/// The stored IsScheduled value has the same source as the value Create3 branches on.
		/// </summary>
		private void SaveOrderStep3(CreateOrEditOrderViewModel data)
		{
			var Order = _dataStore.GetOrder(data.Id);

			Order.SaveEml = data.SaveEml;
			Order.SendMsgToUserOnJobStart = data.SendMsgToUserOnJobStart;
			Order.SendMsgToUserOnJobFailure = data.SendMsgToUserOnJobFailure;
			Order.SendOrderReportWhenJobFinished = data.SendOrderReportWhenJobFinished;
			Order.IsScheduled = data.IsScheduled;
			Order.ExecuteXMLServerCommandOnSuccess = data.ExecuteXMLServerCommandOnSuccess;
			Order.XMLServerCommandOnSuccess = data.XMLServerCommandOnSuccess;

			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);
			_dataStore.StoreOrder(Order);
		}

		/// <summary>
		/// Step 1 covers name, remark, send configuration, templates, data source type and the
		/// template-from-folder flag.
		/// </summary>
		private void SaveOrderStep1(CreateOrEditOrderViewModel createOrEditOrderViewModel)
		{
			var Order = _dataStore.GetOrder(createOrEditOrderViewModel.Id);
			Order.Name = createOrEditOrderViewModel.Name;
			Order.Remark = createOrEditOrderViewModel.Remark;
			Order.SendConfig = createOrEditOrderViewModel.SendConfig;
			Order.Template = createOrEditOrderViewModel.Template;
			// An empty value or the "--ohne--" option both store an empty string as master
			// template. Any other value is stored as posted.
			if (!string.IsNullOrEmpty(createOrEditOrderViewModel.MasterTemplate) && createOrEditOrderViewModel.MasterTemplate != "--ohne--")
			{
				Order.MasterTemplate = createOrEditOrderViewModel.MasterTemplate;
			}
			else
			{
				Order.MasterTemplate = string.Empty;
			}
			Order.DataSourceType = createOrEditOrderViewModel.DataSourceType;
			Order.UseTemplateFromDataSourceFolder = createOrEditOrderViewModel.UseTemplateFromDataSourceFolder;

			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);
			_dataStore.StoreOrder(Order);
		}

		private void SaveOrderStep2(CreateOrEditOrderViewModel createOrEditOrderViewModel)
		{
			var Order = _dataStore.GetOrder(createOrEditOrderViewModel.Id);

			// Unlike the GET of Orders/Create, an empty folder id here clears the stored value to
			// null. A non-empty value is parsed as in that route, so " 42 " becomes 42 and a
			// non-integer throws.
			if (!string.IsNullOrEmpty(createOrEditOrderViewModel.DataSourceFolderId))
			{
				Order.DataSourceFolderId = long.Parse(createOrEditOrderViewModel.DataSourceFolderId, NumberStyles.Integer);
			}
			else
			{
				Order.DataSourceFolderId = null;
			}

			// The OCL expressions for data source, sender, subject and recipients are copied as
			// posted.
			Order.DataSourceOcl = createOrEditOrderViewModel.DataSourceOcl;
			Order.DataSourceOclCondition = createOrEditOrderViewModel.DataSourceOclCondition;
			Order.DataSourceOclSingleObjectCondition = createOrEditOrderViewModel.DataSourceOclSingleObjectCondition;

			Order.SenderNameOcl = createOrEditOrderViewModel.SenderNameOcl;
			Order.SenderEmailOcl = createOrEditOrderViewModel.SenderEmailOcl;
			Order.SubjectOcl = createOrEditOrderViewModel.SubjectOcl;
			Order.RecipientOcl = createOrEditOrderViewModel.RecipientOcl;
			Order.SendOnlyOneEmailToTheSameRecipient = createOrEditOrderViewModel.SendOnlyOneEmailToTheSameRecipient;
			Order.RecipientCcOcl = createOrEditOrderViewModel.RecipientCcOcl;
			Order.RecipientBccOcl = createOrEditOrderViewModel.RecipientBccOcl;

			Order.ModifiedAt = DateTime.UtcNow;
			Order.ModifiedBy = NancyHelpers.GetLoggedInUserId(this.Context);

			_dataStore.StoreOrder(Order);
		}
	}
}
