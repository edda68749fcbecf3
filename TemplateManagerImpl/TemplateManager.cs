/*
 * Stores HTML mail templates as files in a folder next to the executing assembly and keeps each
 * template's metadata (public flag, dates) in the data store, keyed by its path relative to that
 * folder. Files at the folder root are shared, while files in a subfolder named after a user's
 * Guid belong to that user; for display, folder names are turned into login names. The listing
 * methods merge what is on disk with the stored records, and the paged overload builds on the full
 * listing before adding stored data to one page. Save and delete first check the user's admin flag
 * or folder ownership, then change the disk and after that the store. Every caller-supplied
 * relative path that is read, written or deleted goes through CombineWithinTemplateFolder.
 */
using talriVel.MailMonkey.Infrastructure.Shared;
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TemplateManagerImpl
{
    public class TemplateManager : ITemplateManager
    {
        private ILoggingService _loggingService;
        private IDataStore _dataStore;

        /// <summary>
        /// The trailing separator stays in the resolved base folder, so the prefix check in
        /// CombineWithinTemplateFolder also needs the separator and a sibling such as
        /// "HtmlTemplatesOld" does not count as inside.
        /// </summary>
        private const string templateFolderName = "HtmlTemplates\\";
        private const string exampleTemplatesFolderName = "ExampleHtmlTemplates\\";

        public TemplateManager(ILoggingService loggingService, IDataStore dataStore)
        {
            _loggingService = loggingService;
            _dataStore = dataStore;
        }

        /// <summary>
        /// Reads the whole file for a path relative to the template folder. It throws
        /// ArgumentException when the path resolves outside that folder, and the usual file
        /// exception when the file is missing.
        /// </summary>
        public string GetTemplate(string templatePath)
        {
            var currentAssemblyFilenameWithPath = Assembly.GetExecutingAssembly().Location;
            var currentAssemblyFolder = Path.GetDirectoryName(currentAssemblyFilenameWithPath);

            return File.ReadAllText(CombineWithinTemplateFolder(currentAssemblyFolder, templatePath));
        }

        /// <summary>
        /// Resolves both paths to absolute form before comparing them. With base
        /// "C:\app\HtmlTemplates\", "abc\t.html" gives "C:\app\HtmlTemplates\abc\t.html", while
        /// "..\x.txt" gives "C:\app\x.txt" and throws. A rooted relativePath replaces the base in
        /// Path.Combine, so it passes only if it lies under the base anyway.
        /// </summary>
        private static string CombineWithinTemplateFolder(string currentAssemblyFolder, string relativePath)
        {
            var baseFolder = Path.GetFullPath(Path.Combine(currentAssemblyFolder, templateFolderName));
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, relativePath));

            if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The template path lies outside the template folder.", nameof(relativePath));
            }

            return fullPath;
        }

        /// <summary>
        /// Content is read first, so a missing or out-of-folder path throws before any data-store
        /// lookup. The stored record comes back with file dates already merged in.
        /// </summary>
        public TemplateExtended GetTemplateExtended(string templatePath)
        {
            string templateContent = GetTemplate(templatePath);
            Template template = GetTemplateFromDataStore(templatePath);

            var templateReturnValue = new TemplateExtended(template);
            templateReturnValue.Content = templateContent;
            templateReturnValue.IsPublic = template.IsPublic;

            // The folder part comes from the argument, but the file name comes from the record's
            // FileName. For "guid\offer.html" the result is Name "offer.html" and
            // TranslatedFileName "login\offer.html"; a root-level path keeps FileName for both.
            var directory = Path.GetDirectoryName(templatePath);

            if (string.IsNullOrEmpty(directory))
            {
                templateReturnValue.Name = templateReturnValue.FileName;
                templateReturnValue.TranslatedFileName = templateReturnValue.FileName;
            }
            else
            {
                var username = TranslateUserBoldIdIntoUserName(directory);
                var filename = Path.GetFileName(templateReturnValue.FileName);
                templateReturnValue.Name = filename;
                templateReturnValue.TranslatedFileName = username + "\\" + filename;
            }

            return templateReturnValue;
        }

        /// <summary>
        /// Builds the full list in two passes. First it takes every file in the user's own folder,
        /// whatever its public flag, and marks each one as own. Then it goes through the root
        /// folder and each direct subfolder (deeper levels are not scanned), keeping a file only
        /// for admins or when its stored record is public. Any exception is logged and gives an
        /// empty list.
        /// </summary>
        public IEnumerable<TemplateInfo> GetTemplates(bool isTemplateAdmin, Guid ownUserId)
        {
            try
            {
                var currentAssemblyFilenameWithPath = Assembly.GetExecutingAssembly().Location;
                var currentAssemblyFolder = Path.GetDirectoryName(currentAssemblyFilenameWithPath);
                var filePath = Path.Combine(currentAssemblyFolder, templateFolderName);
                filePath = Path.Combine(filePath, ownUserId.ToString());

                var templateValues = new List<TemplateInfo>();

                // A Guid string always parses, so this is the user's login or the "*FEHLER*"
                // marker when no user record exists.
                var ownUsername = TranslateUserBoldIdIntoUserName(ownUserId.ToString());

                if (Directory.Exists(filePath))
                {
                    var ownTemplateFiles = Directory.GetFiles(filePath).Select(f => Path.GetFileName(f));

                    foreach(var filename in ownTemplateFiles)
                    {
                        FileInfo fi = new FileInfo(Path.Combine(filePath, filename));
                        var ti = new TemplateInfo()
                        {
                            Name = Path.Combine(ownUsername, filename),
                            Value = Path.Combine(ownUserId.ToString(), filename),
                            CreatedAt = fi.CreationTime,
                            ModifiedAt = fi.LastWriteTime,
                            IsOwnTemplate = true
                        };

                        templateValues.Add(ti);
                    }
                }

                filePath = Path.Combine(currentAssemblyFolder, templateFolderName);

                var folders = new List<KeyValuePair<string, string>>();

                // The root gets an empty relative name, so its store keys and values are bare file
                // names.
                folders.Add(new KeyValuePair<string, string>(filePath, ""));

                // The user's own folder is listed here again; the duplicate check further down
                // keeps the first-pass entry with IsOwnTemplate true.
                foreach (var folder in Directory.GetDirectories(filePath))
                {
                    // The subfolder name is the user id.
                    var folderRelativeName = Path.GetFileName(folder);
                    folders.Add(new KeyValuePair<string, string>(folder, folderRelativeName));
                }

                foreach (var folder in folders)
                {
                    var entries = Directory.GetFiles(folder.Key);

                    foreach (var entry in entries)
                    {
                        var directoryAndFile = Path.Combine(folder.Value, Path.GetFileName(entry));

                        var template = _dataStore.GetTemplate(directoryAndFile);

                        if (isTemplateAdmin || template.IsPublic)
                        {
                            FileInfo fi = new FileInfo(entry);
                            var nameIncludingParentDir = GetNameIncludingParentDir(entry, ownUserId);

                            // Matches on the relative path (Value), so a file already added as an
                            // own template is not added a second time.
                            if (!templateValues.Any(x => x.Value == directoryAndFile))
                            {
                                // An empty name (root) gives an empty prefix, so Path.Combine
                                // leaves just the file name; a folder name that is not a Guid
                                // gives "*FEHLER*".
                                var translatedParentDir = TranslateUserBoldIdIntoUserName(folder.Value);
                                var ti = new TemplateInfo()
                                {
                                    Name = Path.Combine(translatedParentDir, Path.GetFileName(entry)),
                                    Value = directoryAndFile,
                                    CreatedAt = fi.CreationTime,
                                    ModifiedAt = fi.LastWriteTime,
                                    IsOwnTemplate = false
                                };

                                templateValues.Add(ti);
                            }
                        }
                    }
                }
                return templateValues;
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, "Error while fetching templates", ex);
            }
            return new List<TemplateInfo>();
        }

        /// <summary>
        /// Loads the stored record for a relative name. Out-of-folder names throw here through
        /// CombineWithinTemplateFolder.
        /// </summary>
        private Template GetTemplateFromDataStore(string filename)
        {
            var template = _dataStore.GetTemplate(filename);
            var currentAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            FileInfo fi = new FileInfo(CombineWithinTemplateFolder(currentAssemblyFolder, filename));

            // File system times win only when they are later than the stored ones, so a copied or
            // touched file shows its newest date. The relative name is resolved in the template
            // folder.
            if (fi.CreationTime > template.CreatedAt)
            {
                template.CreatedAt = fi.CreationTime;
            }

            // A null stored modification date is also replaced by the file's write time.
            if (fi.LastWriteTime > template.ModifiedAt || template.ModifiedAt == null)
            {
                template.ModifiedAt = fi.LastWriteTime;
            }

            return template;
        }

        /// <summary>
        /// Pairs the own user's login plus file name with the entry's parent folder name plus file
        /// name, both joined by a backslash.
        /// </summary>
        private KeyValuePair<string, string> GetNameIncludingParentDir(string entry, Guid ownUserId)
        {

            var parentDirectory = Directory.GetParent(entry);
            var parentDirectoryFilename = parentDirectory.Name;
            var filename = Path.GetFileName(entry);

            return new KeyValuePair<string, string>(TranslateUserBoldIdIntoUserName(ownUserId) + "\\" + filename, parentDirectoryFilename + "\\" + filename);
        }

        /// <summary>
        /// Empty input (the root folder) maps to an empty string. A Guid with a user maps to its
        /// login. Both an unknown user and a non-Guid name map to the same "*FEHLER*" marker.
        /// </summary>
        private string TranslateUserBoldIdIntoUserName(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return string.Empty;
            }

            if (Guid.TryParse(userId, out Guid userGuid))
            {
                var user = _dataStore.GetUser(userGuid);

                if (user != null)
                {
                    return user.Login;
                }
                return "*FEHLER*";
            }
            else
            {
                return "*FEHLER*";
            }
        }

        /// <summary>
        /// Looks the user up directly by Guid and returns its login.
        /// </summary>
        private string TranslateUserBoldIdIntoUserName(Guid userId)
        {
            var user = _dataStore.GetUser(userId);
            return user.Login;
        }

        /// <summary>
        /// Gibt aus allen Templates nur einen Teil aus, basierend auf den Parametern
        /// </summary>
        public TemplateResult GetTemplates(Guid userId, string searchtext = null, int pageNumber = 1, int pageSize = 10)
        {
            // The admin flag comes from the caller's user record. The optional filter is a
            // case-insensitive substring match on the display Name ("login\file"). Results are
            // sorted by relative path, and RowsTotal is counted after filtering but before paging.
            // Example: 25 matches, pageSize 10, page 3 skips 20 and takes 5, with RowsTotal 25;
            // any pageNumber of 1 or less gives the first page. Unlike the list overload, errors
            // are logged and rethrown.
            try
            {
                var isTemplateAdmin = _dataStore.GetUser(userId).IsTemplateAdmin;
                var templates = GetTemplates(isTemplateAdmin, userId);

                IEnumerable<Template> returnTemplates = null;

                if (string.IsNullOrEmpty(searchtext))
                {
                    returnTemplates = templates.Select(x => new Template()
                    {
                        FileName = x.Value,
                        Name = x.Name,
                        CreatedAt = x.CreatedAt,
                        ModifiedAt = x.ModifiedAt,
                        IsOwnTemplate = x.IsOwnTemplate
                    });
                }
                else
                {
                    returnTemplates = templates.Where(x => x.Name.ToLower().Contains(searchtext.ToLower())).Select(x => new Template()
                    {
                        FileName = x.Value,
                        Name = x.Name,
                        CreatedAt = x.CreatedAt,
                        ModifiedAt = x.ModifiedAt,
                        IsOwnTemplate = x.IsOwnTemplate
                    });
                }

                returnTemplates = returnTemplates.OrderBy(x => x.FileName);

                var templateResult = new TemplateResult()
                {
                    RowsTotal = returnTemplates.Count()
                };

                if (pageNumber > 1)
                {
                    returnTemplates = returnTemplates.Skip(pageSize * (pageNumber - 1));
                }

                // ToList turns the page into a fixed list. Without it, re-enumerating the lazy
                // Select would create new objects and drop the changes made in the loop below.
                returnTemplates = returnTemplates.Take(pageSize).ToList();

                foreach (var template in returnTemplates)
                {
                    // The list dates come from the file system. The stored record, already merged
                    // with file times, can only move them later.
                    var templateFromDataStore = GetTemplateFromDataStore(template.FileName);
                    template.IsPublic = templateFromDataStore.IsPublic;

                    if (templateFromDataStore.CreatedAt > template.CreatedAt)
                    {
                        template.CreatedAt = templateFromDataStore.CreatedAt;
                    }

                    if (templateFromDataStore.ModifiedAt > template.ModifiedAt)
                    {
                        template.ModifiedAt = templateFromDataStore.ModifiedAt;
                    }

                    // The folder part is the owner's Guid, which becomes the login prefix; root
                    // templates get the bare file name.
                    var parentDirectory = Path.GetDirectoryName(template.FileName);
                    var filename = Path.GetFileName(template.FileName);
                    template.Name = filename;

                    if (!string.IsNullOrEmpty(parentDirectory))
                    {
                        var username = TranslateUserBoldIdIntoUserName(parentDirectory);
                        template.TranslatedFileName = username + "\\" + filename;
                    }
                    else
                    {
                        template.TranslatedFileName = filename ?? "";
                    }
                }

                templateResult.Templates = returnTemplates.ToList();

                return templateResult;
            }
            catch (Exception ex)
            {
                _loggingService.Log(LogSeverity.Error, "Unknown exception within TemplateManager.GetTemplates().", ex);

                throw;
            }
        }

        /// <summary>
        /// For an existing template, the current file and record are loaded by the old FileName,
        /// and GetTemplateExtended throws if that file is gone. A new template starts from a blank
        /// record. Writing is allowed only when Name is a plain file name and, for non-admins, the
        /// folder is their own Guid. If allowed, the file is written at folder plus Name, the
        /// record is stored and, on a rename, orders using the old name are updated. Otherwise a
        /// warning is logged and DataStoreException is thrown.
        /// </summary>
        public TemplateExtended SaveTemplateExtended(TemplateExtended template, Guid thisUser, bool isNewTemplate)
        {
            TemplateExtended currentTemplateAtPath;
            Template templateDataFromDataStore;

            if (!isNewTemplate)
            {
                currentTemplateAtPath = GetTemplateExtended(template.FileName);
                templateDataFromDataStore = _dataStore.GetTemplate(template.FileName);
            }
            else
            {
                currentTemplateAtPath = template;
                templateDataFromDataStore = new Template();
            }

            templateDataFromDataStore.IsPublic = template.IsPublic;

            // The folder comes from the current FileName, so a save can rename within a folder but
            // not move the template. Example: "guid\old.html" with Name "new.html" becomes
            // "guid\new.html".
            var directory = Path.GetDirectoryName(template.FileName);
            var user = _dataStore.GetUser(thisUser);

            var isAllowedToWriteTemplate = true;

            // Rejects empty names and names with folder parts, such as "a\b.html", whose file-name
            // part differs from the whole.
            if (string.IsNullOrEmpty(template.Name) || Path.GetFileName(template.Name) != template.Name)
            {
                isAllowedToWriteTemplate = false;
            }

            if (!user.IsTemplateAdmin)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    isAllowedToWriteTemplate = false;
                }

                // An exact string compare against the hyphenated form that Guid.ToString produces,
                // so non-admins can never write root-level files or another user's folder.
                if (directory != thisUser.ToString())
                {
                    isAllowedToWriteTemplate = false;
                }
            }

            if (isAllowedToWriteTemplate)
            {
                var newPath = Path.Combine(directory, template.Name);

                // Compared case-insensitively, so "guid\Offer.html" against "guid\offer.html" is
                // not a rename. New templates never count as a rename, because their "current"
                // object is the incoming template itself.
                var isNameChange = newPath.ToLowerInvariant() != currentTemplateAtPath.FileName.ToLowerInvariant();

                if (isNewTemplate)
                {
                    isNameChange = false;
                }

                template.FileName = newPath;
                templateDataFromDataStore.FileName = newPath;

                var currentAssemblyFilenameWithPath = Assembly.GetExecutingAssembly().Location;
                var currentAssemblyFolder = Path.GetDirectoryName(currentAssemblyFilenameWithPath);

                // For a new template this is the same object changed just above, so it already
                // points at the new path; isNameChange is false, so nothing is deleted.
                var currentFilePath = CombineWithinTemplateFolder(currentAssemblyFolder, currentTemplateAtPath.FileName);

                if (File.Exists(currentFilePath))
                {
                    if (isNameChange)
                    {
                        File.Delete(currentFilePath);
                    }
                }

                var filePath = CombineWithinTemplateFolder(currentAssemblyFolder, newPath);
                var directoryName = Path.GetDirectoryName(filePath);

                // The first save into a user's folder creates that folder.
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                File.WriteAllText(filePath, template.Content);

                // The record is stored only after the file write has succeeded; a write exception
                // leaves the store untouched.
                _dataStore.StoreTemplate(templateDataFromDataStore);

                if (isNameChange)
                {
                    _dataStore.UpdateTemplateInOrders(currentTemplateAtPath.FileName, template.FileName);
                }

                _loggingService.Log(LogSeverity.Information, $"Template '{template.FileName}' von User '{thisUser}' bearbeitet.");

                return template;
            }

            _loggingService.Log(LogSeverity.Warning, $"Template '{template.FileName}' von User '{thisUser}' versucht zu bearbeiten, abgelehnt wegen fehlenden Rechten.");

            throw new DataStoreException("You are not authorized to save this template.");
        }

        /// <summary>
        /// Uses the same ownership rule as saving: admins can delete anywhere, other users only
        /// inside their own Guid folder. An out-of-folder name throws before anything is deleted.
        /// The stored record is removed even when no file exists.
        /// </summary>
        public void DeleteTemplate(string fileName, Guid thisUser)
        {
            var directory = Path.GetDirectoryName(fileName);
            var user = _dataStore.GetUser(thisUser);

            var isAllowedToDeleteTemplate = true;

            if (!user.IsTemplateAdmin)
            {
                if (string.IsNullOrEmpty(directory))
                {
                    isAllowedToDeleteTemplate = false;
                }

                if (directory != thisUser.ToString())
                {
                    isAllowedToDeleteTemplate = false;
                }
            }

            if (isAllowedToDeleteTemplate)
            {
                var currentAssemblyFilenameWithPath = Assembly.GetExecutingAssembly().Location;
                var currentAssemblyFolder = Path.GetDirectoryName(currentAssemblyFilenameWithPath);

                var filePath = CombineWithinTemplateFolder(currentAssemblyFolder, fileName);

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                _dataStore.DeleteTemplate(fileName);

                _loggingService.Log(LogSeverity.Information, $"Template '{fileName}' von User '{thisUser}' gelöscht.");
            }
            else
            {
                _loggingService.Log(LogSeverity.Warning, $"Template '{fileName}' von User '{thisUser}' versucht zu löschen, abgelehnt wegen fehlenden Rechten.");

                throw new DataStoreException("You are not authorized to delete this template.");
            }
        }

        /// <summary>
        /// Eine Funktion, die den Ordner des neuen Users anlegt und die Beispiel-Templates als initiale Templates hineinkopiert
        /// </summary>
        /// <param name="thisUser"></param>
        public void AddExampleTemplates(Guid thisUser)
        {
            // Copies only top-level files. The example folder must exist, or Directory.GetFiles
            // throws. File.Copy does not overwrite, so a second call for the same user throws at
            // the first file that already exists, and files copied before that point stay.
            string userId = thisUser.ToString();

            var currentAssemblyFilenameWithPath = Assembly.GetExecutingAssembly().Location;
            var currentAssemblyFolder = Path.GetDirectoryName(currentAssemblyFilenameWithPath);

            var exampleTemplateFilePath = Path.Combine(currentAssemblyFolder, exampleTemplatesFolderName);

            //wir haben unseren eigenen User-Ordner unterhalb von HtmlTemplates
            //wenn er noch nicht existiert, wird er angelegt
            var userTemplateFilePath = Path.Combine(currentAssemblyFolder, templateFolderName, userId);
            if(!Directory.Exists(userTemplateFilePath))
            {
                Directory.CreateDirectory(userTemplateFilePath);
            }

            //aus dem Beispiele-Ordner holen wir uns die Dateinamen und laden dann jede Datei aus dem Beispiele-Verzeichnis in das Templatedir vom Endanwender
            var files = Directory.GetFiles(exampleTemplateFilePath);
            foreach(var file in files)
            {
                var filename = Path.GetFileName(file);
                var newFilePath = Path.Combine(userTemplateFilePath, filename);
                File.Copy(file, newFilePath);
            }
        }
    }
}
