/*
 * Handles template management for any signed-in user: a paged, searchable list, adding example
 * templates, a delete page that first shows which orders use a template, and an edit page that
 * both creates and updates templates. Each route binds its view model from the request, calls the
 * template manager or data store, often passing the logged-in user's id, and renders a view.
 * UnauthorizedAccessException, SecurityException and IOException from file work become a
 * NoFileAccess flag on the model rather than an error. The file name and CreationMode travel back
 * and forth between the edit GET and POST through the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using talriVel.MailMonkey.UI.WebInterface.Helpers;
using talriVel.MailMonkey.UI.WebInterface.ViewModels;
using talriVel.MailMonkey.UI.WebInterface.ViewModels.Templates;
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.Security;

namespace talriVel.MailMonkey.UI.WebInterface.Modules
{
    public class TemplatesModule : NancyModule
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;
        private ITemplateManager _templateManager;

        public TemplatesModule(ILoggingService loggingService, IDataStore dataStore, ITemplateManager templateManager)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
            _templateManager = templateManager;

            // Every route below needs a signed-in user, but no admin claim is checked.
            this.RequiresAuthentication();

            this.Get("/Templates/", args => { return GetTemplatesOverview(dataStore, templateManager); });
            // POST renders the same overview, so the search and paging form can post its fields
            // back.
            this.Post("/Templates/", args => { return GetTemplatesOverview(dataStore, templateManager); });

            this.Get("/Templates/AddExamples", args =>
            {
                // GET only shows the confirmation form; the examples are added on POST.
                AddExamplesTemplatesViewModel model = this.Bind();
                return View["Templates/AddExamples.html", model];
            });

            this.Post("/Templates/AddExamples", args =>
            {
                AddExamplesTemplatesViewModel model = this.Bind();
                Guid loggedInUserId = NancyHelpers.GetLoggedInUserId(Context);
                // If copying the examples fails on access or I/O, the AddedExamples view is still
                // shown, with NoFileAccess set so it can report the problem.
                try
                {
                    _templateManager.AddExampleTemplates(loggedInUserId);
                }
                catch (UnauthorizedAccessException e)
                {
                    model.NoFileAccess = true;
                }
                catch (SecurityException e)
                {
                    model.NoFileAccess = true;
                }
                catch (IOException e)
                {
                    model.NoFileAccess = true;
                }

                return View["Templates/AddedExamples.html", model];
            });

            this.Get("/Templates/Delete", args =>
            {
                DeleteTemplateViewModel model = this.Bind();
                // Lists the orders that use this template, so the user sees what the deletion
                // affects before confirming it.
                var concernedOrders = _dataStore.GetOrdersByTemplate(model.FileName);
                var concernedOrdersModel = Mapper.Instance.Map<List<OrderViewModel>>(concernedOrders);
                foreach (var orderViewModel in concernedOrdersModel)
                {
                    // Each creator id is resolved to a login; if no user is found, the mapped
                    // value is left unchanged.
                    var user = _dataStore.GetUser(orderViewModel.CreatedBy);
                    if (user != null)
                    {
                        orderViewModel.CreatedByHumanReadable = user.Login;
                    }
                }
                model.ConcernedOrders = concernedOrdersModel;
                model.FillUserProperties(Context);
                return View["Templates/Delete.html", model];
            });

            this.Post("/Templates/Delete", args =>
            {
                DeleteTemplateViewModel model = this.Bind();
                Guid loggedInUserId = NancyHelpers.GetLoggedInUserId(Context);
                // The Deleted view gets a fresh model that holds only the user details.
                _templateManager.DeleteTemplate(model.FileName, loggedInUserId);
                var deletedTemplateViewModel = new DeletedTemplateViewModel();
                deletedTemplateViewModel.FillUserProperties(Context);
                return View["Templates/Deleted.html", deletedTemplateViewModel];
            });

            this.Get("/Templates/Edit", args =>
            {
                EditTemplateViewModel model = this.Bind();
                // A file name means an existing template is being edited; without one, the page
                // opens in create mode.
                if (model.FileName != null)
                {
                    var template = templateManager.GetTemplateExtended(model.FileName);
                    model.Name = template.Name;
                    model.Content = template.Content;
                    model.IsPublic = template.IsPublic;
                }
                else
                {
                    // Create mode...
                    var loggedInUserId = NancyHelpers.GetLoggedInUserId(Context);
                    // Suggests a name under a folder named after the user id, such as
                    // "<id>\NewTemplate.html". CreationMode makes the POST build a new template
                    // instead of loading one.
                    model.NewFileName = loggedInUserId + @"\" + "NewTemplate.html";
                    model.CreationMode = true;
                }
                model.FillUserProperties(Context);
                return View["Templates/Edit.html", model];
            });

            this.Post("/Templates/Edit", args =>
            {
                EditTemplateViewModel model = this.Bind();
                // Invalid input skips saving and re-renders the form with the bound values.
                if (model.IsValid())
                {
                    try
                    {
                        var fileName = model.FileName;
                        // Template has been renamed, so use new filenames :)
                        if (!String.IsNullOrEmpty(model.NewFileNameB64))
                        {
                            fileName = model.NewFileNameFromBase64();
                        }
                        
                        TemplateExtended template;
                        // An existing template is loaded first, so fields the form does not carry
                        // are kept; in create mode an empty template is built around the chosen
                        // name.
                        if (!model.CreationMode)
                        {
                            template = templateManager.GetTemplateExtended(fileName);
                        }
                        else
                        {
                            template = new TemplateExtended(new Template());
                            template.FileName = fileName;
                        }
                        template.Name = model.Name;
                        template.IsPublic = model.IsPublic;
                        template.Content = model.Content;
                        var loggedInUserId = NancyHelpers.GetLoggedInUserId(Context);
                        var savedTemplate = templateManager.SaveTemplateExtended(template, loggedInUserId, model.CreationMode);
                        // The form takes the name the manager returns. Clearing CreationMode makes
                        // the next post of this form load and update that template instead of
                        // creating another.
                        model.NewFileName = savedTemplate.FileName;
                        model.CreationMode = false;
                        model.SuccessfulSaved = true;
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        // On a file-access failure the form stays filled in and NoFileAccess is
                        // flagged for the view.
                        model.TemplateValidationInfo.NoFileAccess = true;
                    }
                    catch (SecurityException e)
                    {
                        model.TemplateValidationInfo.NoFileAccess = true;
                    }
                    catch (IOException e)
                    {
                        model.TemplateValidationInfo.NoFileAccess = true;
                    }
                }
                model.FillUserProperties(Context);
                return View["Templates/Edit.html", model];
            });
        }

        public Negotiator GetTemplatesOverview(IDataStore dataStore, ITemplateManager templateManager)
        {
            // Works out the page from the bound form in this order: a page below 1 is raised to 1,
            // the search is cleared if asked, the page steps forward or back, and then an explicit
            // Page overrides both. For example, CurrentPage 2 with NextPage and Page 5 gives 5.
            TemplatesViewModel model = this.Bind();

            if (model.CurrentPage < 1)
            {
                model.CurrentPage = 1;
            }

            if (model.ResetSearch)
            {
                // Cleared before searchText is read, so the reset search is the one that gets
                // queried.
                model.SearchText = "";
            }
            // Search...
            var searchText = model.SearchText;
            if (model.NextPage)
            {
                model.CurrentPage = model.CurrentPage+1;
            }

            if (model.PrevPage)
            {
                model.CurrentPage = model.CurrentPage - 1;
                if (model.CurrentPage < 1)
                {
                    model.CurrentPage = 1;
                }
            }

            if (model.Page.HasValue)
            {
                model.CurrentPage = model.Page.Value;
            }
            var loggedInUserId = NancyHelpers.GetLoggedInUserId(Context);

            var templateResult = templateManager.GetTemplates(loggedInUserId, searchText, model.CurrentPage, Constants.PageSizeTemplates);

            var templates = Mapper.Instance.Map<List<TemplateViewModel>>(templateResult.Templates).ToList();

            // Ceiling division: 25 rows with a page size of 10 gives (25 + 9) / 10 = 3 pages.
            var maxPages = (templateResult.RowsTotal + Constants.PageSizeTemplates - 1) / Constants.PageSizeTemplates;

            // A page past the end, such as 7 of 3, is pulled back to the last page, and that page
            // is fetched again. With no rows, maxPages is 0, so CurrentPage becomes 0 for the
            // repeated query.
            if (model.CurrentPage > maxPages)
            {
                model.CurrentPage = maxPages;
                templates = Mapper.Instance.Map<List<TemplateViewModel>>(templateManager.GetTemplates(loggedInUserId, searchText, model.CurrentPage, Constants.PageSizeTemplates).Templates).ToList();
            }

            var availablePages = PageHelper.GenerateAvailablePages(maxPages, model.CurrentPage);

            var isPrevPageEnabled = model.CurrentPage > 1;

            var isNextPageEnabled = model.CurrentPage < maxPages;
            
            // A new model is built so the view gets only these fields, not the bound model with
            // its NextPage, PrevPage and ResetSearch flags.
            var templatesModel = new TemplatesViewModel()
            {
                SearchText = searchText,
                Templates = templates,
                AvailablePages = availablePages,
                IsPrevPageEnabled = isPrevPageEnabled,
                IsNextPageEnabled = isNextPageEnabled,
                CurrentPage = model.CurrentPage
            };

            templatesModel.FillUserProperties(Context);
            // Each row's view model also gets the user's details, besides the page model.
            foreach (var templateViewModel in templates)
            {
                templateViewModel.FillUserProperties(Context);
            }
            
            return View["Templates/index.html", templatesModel];
        }
    }
}
