/*
 * Expands the "{{...}}" tags of an HTML mail template into text, repeated blocks, conditional
 * blocks and file attachments. Values are read through the input block's connection, and files
 * come from document stores or the file system. ParseHtml scans the template from left to right:
 * plain tags are replaced by expression values, and tags starting with "@" go to handlers that
 * rewrite the surrounding text. The loop handlers call ParseHtml again on the loop body once per
 * object id. The block being parsed lives in a field that each nested call overwrites, so the loop
 * branches write the saved base object id back after a nested parse. Expression, condition, list,
 * SQL and folder lookups go through a ParserCache first, and attachments from every level are
 * merged into the returned block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using talriVel.MailMonkey.Infrastructure.Shared;

using talriVel.MailMonkey.Data.DocumentStoreExtensions;
using System.IO;

namespace talriVel.MailMonkey.Core.Parser
{
    /// <summary>
    /// Implements IHtmlParser with one ParserCache and the two document stores given to the
    /// constructor. ParseHtml is the entry point for a template, and the private handlers all read
    /// the base object id and connection of the block currently held in _htmlParserInputBlock, so
    /// calls on one instance have to run one after another.
    /// </summary>
    public class ParserEngine : IHtmlParser
    {
        /// <summary>
        /// Tags are the text between these pairs, e.g. "{{Name}}"; a single "{" or "}" is left as
        /// text.
        /// </summary>
        const string _openBrackets = "{{";
        const string _closingBrackets = "}}";

        const int _openBracketsLength = 2;
        const int _closingBracketsLength = 2;

        /// <summary>
        /// A tag whose inner text starts with this character goes to a command handler instead of
        /// being evaluated as an expression. The text is not trimmed first, so a leading space
        /// makes it an expression.
        /// </summary>
        const string _mailMonkeyCommandPrefix = "@";

        const string _mailMonkeyCommandForEach = "@foreach";
        const string _mailMonkeyCommandForEachEnd = "@endforeach";

        const string _mailMonkeyCommandRenderFolder = "@renderfolder";

        const string _mailMonkeyCommandForEachFolderEntry = "@foreachfolderentry";
        const string _mailMonkeyCommandForEachFolderEntryEnd = "@endforeachfolderentry";

        const string _mailMonkeyCommandIf = "@if";
        const string _mailMonkeyCommandIfEnd = "@endif";

        /// <summary>
        /// Both attach commands remove their tag from the text and add files to the output instead
        /// of text.
        /// </summary>
        const string _mailMonkeyCommandAttachFile = "@attachfile";
        const string _mailMonkeyCommandAttachDocument = "@attachdocument";

        /// <summary>
        /// Taken around the check-and-set of document store credentials in AttachFileExpression, so
        /// only one thread at a time can find them missing and set them from the connection.
        /// </summary>
        object lockObject = new object();

        /// <summary>
        /// Shared by all lookups of this engine, nested parses included; the public cache methods
        /// forward to it.
        /// </summary>
        ParserCache _cache;

        ILoggingService _loggingService;

        SharePointOnlineDocumentStore _sharePointDocStore;
        AnzenDocumentStore _anzenDocumentStore;
        /// <summary>
        /// The block being parsed. Every ParseHtml call, nested ones included, replaces it, and the
        /// lookups below read BaseObjectId and Connection from it.
        /// </summary>
        HtmlParserInputBlock _htmlParserInputBlock = null;
        // Set while the values of an SQL where clause are filled in, so each becomes a valid SQL string literal.
        bool _quoteValuesForSql = false;

        /// <summary>
        /// The logging service and both document stores are kept as given; the cache is created
        /// here, so each engine has its own.
        /// </summary>
        public ParserEngine(
            ILoggingService loggingService,
            SharePointOnlineDocumentStore sharepointDocStore,
            AnzenDocumentStore anzenDocumentStore)
        {
            _cache = new ParserCache(5);

            _loggingService = loggingService;
            _sharePointDocStore = sharepointDocStore;
            _anzenDocumentStore = anzenDocumentStore;
        }

        /// <summary>
        /// Returns the text between the first two occurrences of enclosedBy, and the rest of the
        /// input starting two characters after the closing one, which skips the separator that
        /// follows. For "A","B" with '"' the part is A and the rest is "B"; for "B" alone the rest
        /// is empty. Without a pair, both properties are null.
        /// </summary>
        private NextEnclosedPartDto GetNextEnclosedPart(string inputString, char enclosedBy)
        {
            int firstIndex = inputString.IndexOf(enclosedBy);
            bool found = false;
            string part = null;
            if (firstIndex != -1)
            {
                int secondIndex = inputString.IndexOf(enclosedBy, firstIndex + 1);
                if (secondIndex != -1)
                {
                    found = true;
                    part = inputString.Substring(firstIndex + 1, secondIndex - firstIndex - 1);
                    // False also when only the delimiter or one character follows it; the rest is
                    // then empty, which ends the caller's loop.
                    if ((secondIndex + 2) < inputString.Length)
                    {
                        inputString = inputString.Substring(secondIndex + 2);
                    }
                    else { inputString = String.Empty; }
                }
            }

            if (found)
            {
                return new NextEnclosedPartDto() { Part = part, InputString = inputString };
            }
            else
            {
                // A null InputString tells GetSqlExpressionParts that there are no more quoted
                // parts.
                return new NextEnclosedPartDto() { Part = null, InputString = null };
            }
        }

        /// <summary>
        /// These forward to the cache and affect every later lookup of this engine.
        /// </summary>
        public void TurnCacheOff()
        {
            _cache.TurnOff();
        }
        public void TurnCacheOn()
        {
            _cache.TurnOn();
        }
        public void SetCacheRetentionTimeInMins(int minutes)
        {
            _cache.SetRetentionTimeInMins(minutes);
        }

        /// <summary>
        /// Walks the template once from left to right and returns the expanded HTML together with
        /// every attachment collected here and in nested parses. Loop handlers call back into this
        /// method for each object, so it is recursive. The attachment list is local to each call
        /// and is merged upward through the returned blocks.
        /// </summary>
        public HtmlParserOutputBlock ParseHtml(HtmlParserInputBlock htmlParserInputBlock)
        {
            // Nested calls overwrite this field; the loop branches below restore the base object
            // id afterwards.
            _htmlParserInputBlock = htmlParserInputBlock;
            List<AttachedFile> returnAttachFileList = new List<AttachedFile>();
            try
            {
                string returnHtmlTemp = _htmlParserInputBlock.HtmlTemplate;
                int returnAnalyzedIndex = 0;

                int openBracketsPosition = returnHtmlTemp.IndexOf(_openBrackets, returnAnalyzedIndex);

                // After each tag the scan resumes at openBracketsPosition plus the length of the
                // inserted text. Substituted values are therefore never parsed again. Command
                // handlers leave expressionResult empty, so the scan restarts at the command's own
                // position and reads the text that replaced it. A command tag that no handler
                // replaced (an unknown command, or a loop or condition without its end tag) stays
                // in the text, and the scan goes on after it.
                while ((openBracketsPosition > -1) && (openBracketsPosition + 1 < returnHtmlTemp.Length))
                {
                    // The search starts one past the opening, so "{{}}" finds its closing pair at
                    // index 2 and yields empty inner text.
                    int closingBracketsPosition = returnHtmlTemp.IndexOf(_closingBrackets, openBracketsPosition + 1);
                    if (closingBracketsPosition > -1)
                    {
                        // For "{{Name}}" at position 0, the closing pair is at 6, so the inner
                        // text is Substring(2, 4), which is "Name".
                        string brackInnerContent = returnHtmlTemp.Substring(openBracketsPosition + _openBracketsLength, closingBracketsPosition - openBracketsPosition - _openBracketsLength);
                        string expressionResult = String.Empty;

                        if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandPrefix))
                        {
                            // Compared with the text after the handlers have run, to tell whether
                            // any handler rewrote it.
                            string htmlBeforeCommand = returnHtmlTemp;
                            // Must come before the plain @foreach test because "@foreach" is a
                            // prefix of this command.
                            if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandForEachFolderEntry))
                            {
                                // The nested ParseHtml calls may leave _htmlParserInputBlock
                                // pointing at the block of the last loop copy. Writing this id
                                // back into whichever block the field then holds makes the tags
                                // after the loop resolve against the outer object again.
                                long currentBaseObjectId = _htmlParserInputBlock.BaseObjectId;
                                HtmlParserOutputBlock htmlParserOutputBlock = ForEachFolderEntryExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                                returnHtmlTemp = htmlParserOutputBlock.ParsedHtml;
                                returnAttachFileList.AddRange(htmlParserOutputBlock.AttachedFiles);
                                _htmlParserInputBlock.SetBaseObjectId(currentBaseObjectId);
                            }
                            else if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandForEach))
                            {
                                long currentBaseObjectId = _htmlParserInputBlock.BaseObjectId;
                                HtmlParserOutputBlock htmlParserOutputBlock = ForEachExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                                returnHtmlTemp = htmlParserOutputBlock.ParsedHtml;
                                returnAttachFileList.AddRange(htmlParserOutputBlock.AttachedFiles);
                                _htmlParserInputBlock.SetBaseObjectId(currentBaseObjectId);
                            }
                            // These are plain ifs rather than else-if, but the command prefixes
                            // are distinct, so at most one handler matches a tag.
                            if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandRenderFolder))
                            {
                                returnHtmlTemp = RenderFolderExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                            }
                            if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandIf))
                            {
                                returnHtmlTemp = IfExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                            }
                            if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandAttachFile))
                            {
                                var ret = AttachFileExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                                returnHtmlTemp = ret.HtmlOutput;
                                returnAttachFileList.AddRange(ret.AttachedFiles);
                            }
                            if (brackInnerContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandAttachDocument))
                            {
                                var ret = AttachDocumentExpression(returnHtmlTemp, openBracketsPosition, closingBracketsPosition, brackInnerContent);
                                returnHtmlTemp = ret.HtmlOutput;
                                returnAttachFileList.AddRange(ret.AttachedFiles);
                            }
                            // For "{{@unknown}}", which is 12 characters long, the result takes
                            // the whole tag, so the next search starts 12 characters past its
                            // position.
                            if (returnHtmlTemp == htmlBeforeCommand)
                            {
                                expressionResult = returnHtmlTemp.Substring(openBracketsPosition, closingBracketsPosition + _closingBracketsLength - openBracketsPosition);
                            }
                        }
                        else
                        {
                            // Anything not starting with "@" is an expression for the current base
                            // object, optionally with a format suffix in square brackets; a null
                            // result prints as nothing.
                            expressionResult = GetExpressionResult(brackInnerContent);
                            if (expressionResult == null)
                            {
                                expressionResult = String.Empty;
                            }
                            if (_quoteValuesForSql)
                            {
                                // Doubling the single quote keeps a value such as it's inside one
                                // SQL string literal, as it''s.
                                expressionResult = expressionResult.Replace("'", "''");
                            }
                            // The tag, brackets included, is replaced by the value.
                            returnHtmlTemp = returnHtmlTemp.Substring(0, openBracketsPosition) + expressionResult + returnHtmlTemp.Substring(closingBracketsPosition + _closingBracketsLength);
                        }
                        // For "{{Name}}" at position 10 replaced by "Ann", the next search starts
                        // at 13, just after the value.
                        returnAnalyzedIndex = openBracketsPosition + expressionResult.Length;
                        openBracketsPosition = returnHtmlTemp.IndexOf(_openBrackets, returnAnalyzedIndex);
                    }
                    else
                    {
                        // An opening pair with no closing pair after it stays as text, and the
                        // search goes on one character further.
                        returnAnalyzedIndex = openBracketsPosition + 1;
                        openBracketsPosition = returnHtmlTemp.IndexOf(_openBrackets, returnAnalyzedIndex);
                    }
                }
                // The returned list owns the streams of all collected attachments.
                return new HtmlParserOutputBlock(returnHtmlTemp, returnAttachFileList);
            }
            catch
            {
                // Streams collected so far are disposed before the exception continues, including
                // those merged earlier from nested loop parses. Handlers that throw dispose their
                // own partial lists first.
                foreach (var att in returnAttachFileList)
                {
                    att.Content.Dispose();
                }
                throw;
            }

        }

        private AttachFileResult AttachFileExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            AttachFileResult ret = new AttachFileResult();
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandAttachFile))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    // The parameter list is taken to end at the tag's last character, so the text
                    // between "(" and that character is passed to GetParameters.
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string params1 = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        string[] parameters = GetParameters(params1);
                        // Used when there is no second parameter or when it evaluates to null.
                        string searchPattern = "*.*";
                        if (parameters.Length > 1)
                        {
                            // The second parameter is an expression evaluated on the current base
                            // object, not a literal pattern.
                            var expression = _htmlParserInputBlock.Connection.GetVertecExpression(_htmlParserInputBlock.BaseObjectId, parameters[1], null);
                            if (expression != null)
                            {
                                searchPattern = expression;
                            }
                        }
                        int? numAttachment = null;
                        if (parameters.Length > 2)
                        {
                            int val;
                            // A third parameter that is not a whole number leaves the count check
                            // off.
                            if (int.TryParse(parameters[2], out val))
                            {
                                numAttachment = val;
                            }
                        }




                        // Each folder string picks its store by prefix below; a string without
                        // either prefix is read from the file system.
                        var folders = _htmlParserInputBlock.Connection.GetBaseFoldersFromExpression(_htmlParserInputBlock.BaseObjectId, parameters[0]);

                        List<AttachedFile> fileList = new List<AttachedFile>();
                        foreach (var folder in folders)
                        {
                            _loggingService.Log(LogSeverity.Debug, "Searching for files in Folder '" + folder + "' with SearchPattern '" + searchPattern + "'.");
                            // Lowercased first, so the prefixes match in any case.
                            bool isSharePointFolder = (folder.ToLowerInvariant().StartsWith("sharepoint:\\"));
                            bool isAnzenFolder = (folder.ToLowerInvariant().StartsWith("anzen:\\"));
                            bool isNormalFolder = (!isSharePointFolder && !isAnzenFolder);
                            if (isSharePointFolder)
                            {
                                lock (lockObject)
                                {
                                    // Credentials are read from the connection only while the
                                    // store reports none, so later tags reuse the ones already
                                    // set.
                                    if (!_sharePointDocStore.AreCredentialsSet())
                                    {
                                        var creds = _htmlParserInputBlock.Connection.GetSharePointOnlinecredentials();
                                        _sharePointDocStore.SetCredentials(creds.ApplicationId, creds.ApplicationSecret, creds.DocumentLibraryUrl);
                                    }
                                }
                                // The search itself runs outside the lock.
                                var res = _sharePointDocStore.SearchDocuments(folder, searchPattern);
                                fileList.AddRange(res);
                                _loggingService.Log(LogSeverity.Debug, String.Format("Found '{0}' files in SharePoint Online folder '{1}'.", res.Count(), folder));
                            }
                            if (isAnzenFolder)
                            {
                                lock (lockObject)
                                {
                                    if (!_anzenDocumentStore.AreCredentialsSet())
                                    {
                                        var creds = _htmlParserInputBlock.Connection.GetAnzenCredentials();
                                        _anzenDocumentStore.SetCredentials(creds.ApplicationId, creds.ApplicationSecret, creds.DocumentLibraryUrl);
                                    }

                                }
                                var res = _anzenDocumentStore.SearchDocuments(folder, searchPattern);
                                fileList.AddRange(res);
                                _loggingService.Log(LogSeverity.Debug, String.Format("Found '{0}' files in Anzen folder '{1}'.", res.Count(), folder));
                            }
                            if (isNormalFolder)
                            {
                                IEnumerable<string> localRes;
                                if (searchPattern.Contains(':'))    // absolut Pfad im Dateinamen 
                                {
                                    // With an absolute path in the pattern, both the directory and
                                    // the file filter come from the pattern, and the folder from
                                    // the expression is not used.
                                    string subFolder = Path.GetDirectoryName(searchPattern);
                                    string fileFilter = Path.GetFileName(searchPattern);
                                    localRes = Directory.EnumerateFiles(subFolder, fileFilter);
                                }
                                else
                                {
                                    // Directory.EnumerateFiles applies searchPattern as a wildcard
                                    // filter on file names in this folder only, not in its
                                    // subfolders.
                                    localRes = Directory.EnumerateFiles(folder, searchPattern);
                                }
                                _loggingService.Log(LogSeverity.Debug, String.Format("EnumerateFiles found '{0}' files (absolute filename).", localRes.Count()));
                                foreach (var filename in localRes)
                                {
                                    AttachedFile attFile = new AttachedFile();
                                    attFile.FileName = Path.GetFileName(filename);
                                    // The whole file is copied into memory inside the using block,
                                    // so the file handle is closed before the mail is built; the
                                    // AttachedFile then owns the MemoryStream.
                                    MemoryStream memoryStream = new MemoryStream();
                                    using (FileStream fileStream = System.IO.File.OpenRead(filename))
                                    {
                                        fileStream.CopyTo(memoryStream);
                                    }

                                    attFile.Content = memoryStream;
                                    fileList.Add(attFile);
                                }
                            }
                        }
                        // fileList now contains all files in folders; if an exact number of attachments is expected, check it. 
                        if (numAttachment != null)
                        {
                            // The count covers the files of all folders together: with an expected
                            // count of 2 and one match in each of two folders, the check passes.
                            if (numAttachment != fileList.Count)
                            {
                                // Release MemoryStream before exception is thrown.
                                foreach (var att in fileList)
                                {
                                    att.Content.Dispose();
                                }
                                // Throwing aborts the whole ParseHtml call, whose catch disposes
                                // the attachments gathered from earlier tags.
                                throw new MailMonkeyParserException($"Attachfiles found {fileList.Count} files, expected where {numAttachment}. " + $"E-Mail will not be send.");
                            }
                        }
                        ret.AttachedFiles.AddRange(fileList);
                    }
                }
            }
            // Removes this tag from "{{" through "}}"; the scan then restarts at its position.
            htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(posOfClosingBracket + _closingBracketsLength);
            ret.HtmlOutput = htmlTemp;
            return ret;
        }

        private AttachFileResult AttachDocumentExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            AttachFileResult ret = new AttachFileResult();
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandAttachDocument))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string params1 = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        string[] parameters = GetParameters(params1);
                        int? numAttachment = null;
                        // The count is the fourth parameter here, but the third in @attachfile.
                        if (parameters.Length > 3)
                        {
                            int val;
                            if (int.TryParse(parameters[3], out val))
                            {
                                numAttachment = val;
                            }
                        }

                        // This list is read from the connection directly, without the cache.
                        var docList = _htmlParserInputBlock.Connection.GetVertecListExpression(_htmlParserInputBlock.BaseObjectId, parameters[0]);
                        List<AttachedFile> fileList = new List<AttachedFile>();
                        foreach (var doc in docList)
                        {
                            var content = _htmlParserInputBlock.Connection.GetVertecExpression(doc, parameters[1], null);
                            var fileName = _htmlParserInputBlock.Connection.GetVertecExpression(doc, parameters[2], null);
                            AttachedFile af = new AttachedFile();
                            // The stream wraps the converted bytes; ParseHtml disposes it if a
                            // later step fails.
                            af.Content = new MemoryStream(GetBytes(content));
                            af.FileName = fileName;
                            fileList.Add(af);
                        }
                        if (numAttachment != null)
                        {
                            if (numAttachment != fileList.Count)
                            {
                                // Release MemoryStream before exception is thrown.
                                foreach (var att in fileList)
                                {
                                    att.Content.Dispose();
                                }
                                throw new MailMonkeyParserException($"AttachDocuments found {fileList.Count} files, expected where {numAttachment}. " + $"E-Mail will not be send.");
                            }
                        }
                        ret.AttachedFiles.AddRange(fileList);
                    }
                }
            }
            htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(posOfClosingBracket + _closingBracketsLength);
            ret.HtmlOutput = htmlTemp;
            return ret;
        }
        /// <summary>
        /// Encodes the string as UTF-16 and converts those bytes to windows-1252 with
        /// Encoding.Convert; null gives null.
        /// </summary>
        static byte[] GetBytes(string sourceString)
        {
            if (sourceString is null) { return null; }

            var bytes = Encoding.Unicode.GetBytes(sourceString);
            var converted = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding("windows-1252"), bytes);
            return converted;
        }

        /// <summary>
        /// Reads quoted parameters. The text of the first "..." pair is one parameter; then the
        /// method skips the closing quote and one more character, the separator, and recurses on
        /// the rest while more than two characters remain. For "a","b","3" it returns a, b and 3.
        /// Text outside quotes is ignored, and a space after a comma is accepted because the next
        /// quote is searched for.
        /// </summary>
        private string[] GetParameters(string parameterString)
        {//hole Multiple Parameter rekursiv

            List<string> retList = new List<string>();

            int firstIdx = parameterString.IndexOf("\"");//Param1 kommt zwischen " 
            if (firstIdx > -1)
            {
                int secondIdx = parameterString.IndexOf("\"", firstIdx + 1);
                if (secondIdx > -1)
                {
                    string p1 = parameterString.Substring(firstIdx + 1, secondIdx - firstIdx - 1);
                    retList.Add(p1);

                    string nextParams = String.Empty;
                    if (parameterString.Length >= (secondIdx + 2))
                    {//hole den Rest mit den anderen Params
                        nextParams = parameterString.Substring(secondIdx + 2);
                    }
                    // A remainder of two characters or fewer is dropped, so a trailing ""
                    // parameter is not returned: "a","" gives only a.
                    if (nextParams != String.Empty && nextParams.Length > 2)
                    {
                        retList.AddRange(GetParameters(nextParams));
                    }
                    return retList.ToArray();
                }
            }
            return retList.ToArray();
        }

        private HtmlParserOutputBlock ForEachExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            List<AttachedFile> attachedFileList = new List<AttachedFile>();
            List<long> baseObjectIdList = new List<long>();
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandForEach))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string brackInnerContent = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        brackInnerContent = brackInnerContent.Trim();
                        // The "sql:" prefix is matched in any case once the argument is trimmed.
                        if (brackInnerContent.ToLower().StartsWith("sql:"))
                        {
                            // Only the quoted parts are kept, so for sql:"ClassA","x = 1","y" the
                            // class is ClassA, the where clause is x = 1 and the order is y.
                            SqlExpressionParts sqlExpParts = GetSqlExpressionParts(brackInnerContent);
                            //check if whereclause contains parameters
                            if (sqlExpParts.WhereClause.Contains("{"))
                            {
                                // Placeholders in the where clause are written with single braces,
                                // since a "}}" inside would end the outer tag at the first scan.
                                // They are widened here so ParseHtml fills them: "id = '{Key}'" is
                                // parsed as "id = '{{Key}}'".
                                sqlExpParts.WhereClause = sqlExpParts.WhereClause.Replace("{", _openBrackets);
                                sqlExpParts.WhereClause = sqlExpParts.WhereClause.Replace("}", _closingBrackets);
                                HtmlParserInputBlock htmlParserInputBlock = new HtmlParserInputBlock(_htmlParserInputBlock.BaseObjectId, _htmlParserInputBlock.Connection, sqlExpParts.WhereClause);
                                // The Vertec query takes the where clause as text only, with no
                                // parameters: each value's quotes are doubled, so a value written
                                // between quotes stays one string literal.
                                _quoteValuesForSql = true;
                                try
                                {
                                    // Parsed against the current base object; this call replaces
                                    // _htmlParserInputBlock with a block that holds the same id
                                    // and connection.
                                    var htmlBlock = ParseHtml(htmlParserInputBlock);
                                    sqlExpParts.WhereClause = htmlBlock.ParsedHtml;
                                }
                                finally
                                {
                                    // Cleared in finally, so a failed parse does not leave later
                                    // values quoted.
                                    _quoteValuesForSql = false;
                                }
                            }

                            // The cache key is the parts with the values already filled in.
                            baseObjectIdList = GetVertecSqlExpressionObjects(sqlExpParts);
                        }
                        else
                        {
                            try
                            {
                                baseObjectIdList = GetExpressionListResult(brackInnerContent);
                            }
                            catch (VertecException vex)
                            {
                                // A failing list expression replaces the whole loop, from the
                                // opening tag through "{{@endforeach}}", with the exception
                                // message, and no copies are made.
                                int closingForLoopPosition = searchEndForEachPosition(htmlTemp, posOfClosingBracket);
                                htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(closingForLoopPosition + _mailMonkeyCommandForEachEnd.Length + 4);
                                int insertPosition = posOfOpenBracket;

                                htmlTemp = htmlTemp.Substring(0, insertPosition) + vex.Message + htmlTemp.Substring(insertPosition);
                                return new HtmlParserOutputBlock(htmlTemp, new List<AttachedFile>());
                            }
                        }
                    }
                }
            }
            // The search starts at the opening tag's closing brackets, so this tag is not counted
            // as a nested start.
            int forLoopClosingBracketsPosition = searchEndForEachPosition(htmlTemp, posOfClosingBracket);
            if (forLoopClosingBracketsPosition > -1)
            {

                // The body lies between the opening tag's "}}" and the end tag: with "}}" at 20
                // and the end tag at 50, it is Substring(22, 28), positions 22 to 49.
                string forLoopHtml = htmlTemp.Substring(posOfClosingBracket + _openBrackets.Length, forLoopClosingBracketsPosition - posOfClosingBracket - _closingBrackets.Length);
                // "{{@endforeach}}" is 11 characters plus 4 brackets, 15 in all; everything from
                // the opening tag through it is cut.
                htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(forLoopClosingBracketsPosition + _mailMonkeyCommandForEachEnd.Length + 4);
                int currentInsertPosition = posOfOpenBracket;
                foreach (long baseObjectId in baseObjectIdList)
                {
                    // Each copy is parsed with its own object id as the base; commands inside the
                    // body, nested loops included, are expanded in this call.
                    HtmlParserInputBlock htmlParserInputBlock = new HtmlParserInputBlock(baseObjectId, _htmlParserInputBlock.Connection, forLoopHtml);
                    HtmlParserOutputBlock htmlParserOutputBlock = this.ParseHtml(htmlParserInputBlock);
                    attachedFileList.AddRange(htmlParserOutputBlock.AttachedFiles);
                    // Copies are inserted one after another at the block's old position, so their
                    // order follows the id list.
                    htmlTemp = htmlTemp.Substring(0, currentInsertPosition) + htmlParserOutputBlock.ParsedHtml + htmlTemp.Substring(currentInsertPosition);
                    currentInsertPosition += htmlParserOutputBlock.ParsedHtml.Length;
                }
            }
            return new HtmlParserOutputBlock(htmlTemp, attachedFileList);
        }

        private int searchEndForEachPosition(string htmlBlock, int startposition)
        {
            int remainingForEachBlocks = 0; //start position is the startposition;inner blocks are counted in "remainingForEachBlocks"
            while (true)
            {
                //find next endforeach pos;
                int nextEndForEachPosition = htmlBlock.IndexOf("{{@endforeach}}", startposition + 1);
                //find another start foreach pos
                int anotherStartForEachPosition = htmlBlock.IndexOf("{{@foreach", startposition + 1);
                // A folder-entry loop starts with the same text but closes with its own end tag.
                while (anotherStartForEachPosition != -1 && String.CompareOrdinal(htmlBlock, anotherStartForEachPosition, "{{" + _mailMonkeyCommandForEachFolderEntry, 0, _mailMonkeyCommandForEachFolderEntry.Length + _openBracketsLength) == 0)
                {
                    anotherStartForEachPosition = htmlBlock.IndexOf("{{@foreach", anotherStartForEachPosition + 1);
                }
                //no endforeach and no foreach found, return
                if (nextEndForEachPosition == -1 && anotherStartForEachPosition == -1)
                {
                    return -1;
                }
                //check for another foreach start or for endforeach
                bool retEndForeach = ((nextEndForEachPosition < anotherStartForEachPosition) | anotherStartForEachPosition == -1);
                //remainingForEachBlocks to zero and is no other foreach start, return
                if (retEndForeach && remainingForEachBlocks == 0)
                {
                    return nextEndForEachPosition;
                }
                //remainingForEachBlocks > 0 and is no other foreach start, reduce counter and search again
                if (retEndForeach && remainingForEachBlocks > 0)
                {
                    remainingForEachBlocks -= 1;
                }
                //if other foreach start found increase counter and go on search, otherwise
                if (!retEndForeach)
                {
                    remainingForEachBlocks = remainingForEachBlocks + 1;
                }
                //search again for foreach and endforeach
                //set start position for search after nearest end foreach / for each start postion
                List<int> retStartPositionList = new List<int>();
                if (nextEndForEachPosition != -1) retStartPositionList.Add(nextEndForEachPosition);
                if (anotherStartForEachPosition != -1) retStartPositionList.Add(anotherStartForEachPosition);
                // The next round searches from one past the nearer hit. For
                // "{{@foreach(a)}}X{{@foreach(b)}}Y{{@endforeach}}{{@endforeach}}", the inner
                // start raises the depth to 1, the first end lowers it to 0, and the second end is
                // returned.
                startposition = retStartPositionList.Min();
            }
        }

        /// <summary>
        /// Splits the argument into its quoted parts: the first is the class, the second the where
        /// clause and an optional third the order. Fewer than two parts throws, and parts after the
        /// third are ignored.
        /// </summary>
        private SqlExpressionParts GetSqlExpressionParts(string brackInnerContent)
        {
            string originalInput = brackInnerContent;
            List<string> parts = new List<string>();
            // Ends when the rest is used up or GetNextEnclosedPart finds no further quote pair.
            while (brackInnerContent.Length > 0)
            {
                NextEnclosedPartDto np = GetNextEnclosedPart(brackInnerContent, '"');
                if (np.Part != null)
                {
                    parts.Add(np.Part);
                }
                if (np.InputString != null)
                {
                    brackInnerContent = np.InputString;
                }
                else
                {
                    brackInnerContent = String.Empty;
                }
            }
            var ret = new SqlExpressionParts();
            if (parts.Count > 1)
            {
                ret.ClassName = parts[0];
                ret.WhereClause = parts[1];
            }
            else
            {
                throw new MailMonkeyParserException($"Too few parts in SQL-Expression '{originalInput}'.");
            }
            if (parts.Count > 2)
            {
                ret.OrderBy = parts[2];
            }
            return ret;
        }

        private HtmlParserOutputBlock ForEachFolderEntryExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            List<AttachedFile> attachedFileList = new List<AttachedFile>();
            List<long> baseObjectIdList = new List<long>();
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandForEachFolderEntry))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string folderOptions = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        string orderIdx = null;
                        string oclSortOrder = null;
                        string oclSortDir = null;
                        // Only the first comma splits; the rest goes to GetCommandParameter, which
                        // reads the three values by position and treats an empty one as null.
                        var commaPos = folderOptions.IndexOf(",");
                        if (commaPos != -1)
                        {//add params orderIdx and order values
                            var p1 = folderOptions.Substring(0, commaPos);
                            var rest = folderOptions.Substring(commaPos + 1).Trim();
                            orderIdx = GetCommandParameter(rest, 0);
                            oclSortOrder = GetCommandParameter(rest, 1);
                            oclSortDir = GetCommandParameter(rest, 2);
                            folderOptions = p1;
                        }
                        long folderId;
                        // Spaces around the id are accepted by long.TryParse; any other text
                        // throws below.
                        if (long.TryParse(folderOptions, out folderId))
                        {
                            baseObjectIdList = GetVertecFolderObjects(folderId, orderIdx, oclSortOrder, oclSortDir);
                        }
                        else
                        {
                            throw new MailMonkeyParserException("The command foreachfolderentry needs a boldid. The supplied content is not a number.");
                        }
                    }
                }
            }
            // The end tag is the one that pairs with this tag: each folder loop opened inside the
            // body moves the search on past one more end tag.
            int forLoopClosingBracketsPosition = htmlTemp.IndexOf("{{@endforeachfolderentry}}", posOfClosingBracket);
            int nestedStartPosition = htmlTemp.IndexOf("{{@foreachfolderentry", posOfClosingBracket);
            // For
            // "{{@foreachfolderentry(1)}}A{{@foreachfolderentry(2)}}B{{@endforeachfolderentry}}C{{@endforeachfolderentry}}",
            // the first end found belongs to the inner loop, which starts before it. Both searches
            // move on one step, no further start is found, and the second end is used.
            while (nestedStartPosition > -1 && forLoopClosingBracketsPosition > nestedStartPosition)
            {
                nestedStartPosition = htmlTemp.IndexOf("{{@foreachfolderentry", nestedStartPosition + 1);
                forLoopClosingBracketsPosition = htmlTemp.IndexOf("{{@endforeachfolderentry}}", forLoopClosingBracketsPosition + 1);
            }

            if (forLoopClosingBracketsPosition > -1)
            {
                string forLoopHtml = htmlTemp.Substring(posOfClosingBracket + _openBrackets.Length, forLoopClosingBracketsPosition - posOfClosingBracket - _closingBrackets.Length);
                // "{{@endforeachfolderentry}}" is 22 characters plus 4 brackets, 26 removed from
                // its start.
                htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(forLoopClosingBracketsPosition + _mailMonkeyCommandForEachFolderEntryEnd.Length + 4);
                int currentInsertPosition = posOfOpenBracket;
                foreach (long baseObjectId in baseObjectIdList)
                {
                    // Each copy is parsed with its own folder entry id as the base and inserted as
                    // in ForEachExpression.
                    HtmlParserInputBlock htmlParserInputBlock = new HtmlParserInputBlock(baseObjectId, _htmlParserInputBlock.Connection, forLoopHtml);
                    HtmlParserOutputBlock htmlParserOutputBlock = this.ParseHtml(htmlParserInputBlock);
                    attachedFileList.AddRange(htmlParserOutputBlock.AttachedFiles);
                    htmlTemp = htmlTemp.Substring(0, currentInsertPosition) + htmlParserOutputBlock.ParsedHtml + htmlTemp.Substring(currentInsertPosition);
                    currentInsertPosition += htmlParserOutputBlock.ParsedHtml.Length;
                }
            }
            return new HtmlParserOutputBlock(htmlTemp, attachedFileList);
        }

        /// <summary>
        /// Splits on commas outside double quotes, strips one quote from each end of an item, and
        /// returns the item at index, or null when it is missing or empty. For "","expr","A" the
        /// items are "", expr and A, so index 0 gives null and index 2 gives A.
        /// </summary>
        private string GetCommandParameter(string parameters, int index)
        {
            List<string> pList = new List<string>();

            int cPos = 0;
            bool inQuote = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i] == '\"')
                {
                    inQuote = !inQuote;
                }
                // An item ends at a comma outside quotes or at the last character. That last
                // character is left out of the substring, so a closing quote there is dropped by
                // the slice itself.
                if ((!inQuote) && ((parameters[i] == ',') || (i == (parameters.Length - 1))))
                {
                    while (parameters[cPos] != '\"' && cPos < parameters.Length)
                    {
                        cPos++;
                    }
                    var theParam = parameters.Substring(cPos, i - cPos);

                    if (theParam.StartsWith("\""))
                    {
                        theParam = theParam.Substring(1);
                    }
                    if (theParam.EndsWith("\""))
                    {
                        theParam = theParam.Substring(0, theParam.Length - 1);
                    }
                    pList.Add(theParam);
                    // The next item is read from this comma; the loop at the start of each item
                    // skips ahead to its opening quote.
                    cPos = i;
                }
            }
            if (pList.Count > index)
            {
                var cVal = pList[index];
                if (String.IsNullOrEmpty(cVal))
                {
                    return null;
                }
                else
                {
                    return cVal;
                }
            }
            return null;
        }
        private string RenderFolderExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandRenderFolder))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string brackInnerContent = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        long folderId = 0;
                        //maybe there are Parameters for sortOrder and Sortdir append

                        int commaPos = brackInnerContent.IndexOf(",");
                        string orderIdx = null;
                        string oclSortOrder = null;
                        if (commaPos != -1)
                        {//add params orderIdx and order values
                            var p1 = brackInnerContent.Substring(0, commaPos);
                            var rest = brackInnerContent.Substring(commaPos + 1).Trim();
                            orderIdx = GetCommandParameter(rest, 0);
                            oclSortOrder = GetCommandParameter(rest, 1);
                            brackInnerContent = p1;
                        }
                        if (long.TryParse(brackInnerContent, out folderId))
                        {
                            //select columns config
                            VertecFolderGridDef folderGridDef = GetVertecFolderGridDef(folderId);

                            StringBuilder sb = new StringBuilder();
                            //title line
                            sb.Append("<table>");
                            sb.Append("<tr>");
                            // Columns are written in OrderIdx order, both in the header and in the
                            // row below.
                            foreach (var col in folderGridDef.Columns.OrderBy(x => x.OrderIdx))
                            {
                                sb.Append("<th>");
                                sb.Append(col.Title);
                                sb.Append("</th>");
                            }
                            sb.Append("</tr>");
                            //find out the correct sort parameter:
                            // if already passed passed by caller, use them.
                            // if not, check first Column if it is sorted and use it.
                            // add it to the command string.


                            var sortCol = folderGridDef.Columns.FirstOrDefault(x => x.SortOrder != 0);
                            // The column taken is the first one in the definition's own order, not
                            // in OrderIdx order, whose SortOrder is not zero; it fills only the
                            // values the caller left out.
                            if (sortCol != null)
                            {
                                if (orderIdx == null)
                                {
                                    orderIdx = sortCol.Expression;
                                }
                                if (oclSortOrder == null)
                                {
                                    // SortOrder 1 gives ascending ("A"); any other non-zero value
                                    // gives "D".
                                    if (sortCol.SortOrder == 1)
                                    {
                                        oclSortOrder = "A";
                                    }
                                    else
                                    {
                                        oclSortOrder = "D";
                                    }
                                }
                            }
                            string sortParameters = String.Empty;
                            // Both values are needed; with only one of them, no sort parameters
                            // are written.
                            if (orderIdx != null && oclSortOrder != null)
                            {
                                // The first slot is left empty. For folder 42, orderIdx "Code" and
                                // "A", the generated tag is
                                // {{@foreachfolderentry(42,"","Code","A")}}, so
                                // @foreachfolderentry reads Code as its second value and A as its
                                // third.
                                sortParameters = ",\"\",\"" + orderIdx + "\",";
                                if (oclSortOrder == "A")
                                {
                                    sortParameters = sortParameters + "\"A\"";
                                }
                                else
                                {
                                    sortParameters = sortParameters + "\"D\"";
                                }
                            }
                            //folder entry line
                            sb.Append("{{@foreachfolderentry(" + String.Format("{0}", folderId) + sortParameters + ")}}");

                            sb.Append("<tr>");
                            foreach (var col in folderGridDef.Columns.OrderBy(x => x.OrderIdx))
                            {
                                sb.Append("<td>");
                                // Each cell is an expression tag, evaluated once per folder entry.
                                sb.Append(_openBrackets + col.Expression + _closingBrackets);
                                sb.Append("</td>");
                            }
                            sb.Append("</tr>");
                            sb.Append("{{@endforeachfolderentry}}");
                            sb.Append("</table>");

                            string p1 = htmlTemp.Substring(0, posOfOpenBracket);
                            string p2 = htmlTemp.Substring(posOfClosingBracket + _closingBracketsLength);
                            // The scan restarts at posOfOpenBracket and reads the generated text,
                            // so the loop tag inside is handled like one written in the template.
                            htmlTemp = p1 + sb.ToString() + p2;
                        }
                        else
                        {
                            throw new MailMonkeyParserException("The command foreachfolderentry needs a boldid. The supplied content is not a number.");
                        }
                    }
                }
            }
            return htmlTemp;
        }
        private string IfExpression(string htmlTemp, int posOfOpenBracket, int posOfClosingBracket, string brackContent)
        {
            if (brackContent.ToLowerInvariant().StartsWith(_mailMonkeyCommandIf))
            {
                int firstBracketPos = brackContent.IndexOf("(");
                if (firstBracketPos > -1)
                {
                    bool result = false;
                    int lastBracketPos = brackContent.Length - 1;
                    if (firstBracketPos > -1)
                    {
                        string conditionExpression = brackContent.Substring(firstBracketPos + 1, lastBracketPos - firstBracketPos - 1);
                        result = GetBooleanExpressionResult(conditionExpression);
                    }

                    int endifBracketsPosition = htmlTemp.IndexOf("{{@endif}}", posOfClosingBracket);
                    if (endifBracketsPosition > -1)
                    {

                        string ifHtml = htmlTemp.Substring(posOfClosingBracket + _openBrackets.Length,
                                                                endifBracketsPosition - posOfClosingBracket - _closingBrackets.Length);

                        // "{{@endif}}" is 6 characters plus 4 brackets, 10 in all.
                        htmlTemp = htmlTemp.Substring(0, posOfOpenBracket) + htmlTemp.Substring(endifBracketsPosition + _mailMonkeyCommandIfEnd.Length + 4);
                        int currentInsertPosition = posOfOpenBracket;

                        if (result == true)
                        {
                            htmlTemp = htmlTemp.Substring(0, currentInsertPosition) + ifHtml + htmlTemp.Substring(currentInsertPosition);
                        }
                    }
                }
            }
            return htmlTemp;
        }
        /// <summary>
        /// Cached per base object id and condition text, so a repeated condition for the same
        /// object needs only one connection call while the cache holds it.
        /// </summary>
        private bool GetBooleanExpressionResult(string conditionExpression)
        {
            if (_cache.HasBooleanExpression(_htmlParserInputBlock.BaseObjectId, conditionExpression))
            {
                return _cache.GetBooleanExpression(_htmlParserInputBlock.BaseObjectId, conditionExpression);
            }
            else
            {
                bool result = _htmlParserInputBlock.Connection.GetVertecBooleanExpressionResult(_htmlParserInputBlock.BaseObjectId, conditionExpression);
                _cache.StoreBooleanExpression(_htmlParserInputBlock.BaseObjectId, conditionExpression, result);
                return result;
            }
        }

        /// <summary>
        /// Cached the same way, by base object id and list expression text.
        /// </summary>
        private List<long> GetExpressionListResult(string listExpression)
        {
            if (_cache.HasListExpression(_htmlParserInputBlock.BaseObjectId, listExpression))
            {
                return _cache.GetListExpression(_htmlParserInputBlock.BaseObjectId, listExpression);
            }
            else
            {
                List<long> list = _htmlParserInputBlock.Connection.GetVertecListExpression(_htmlParserInputBlock.BaseObjectId, listExpression);
                _cache.StoreListExpression(_htmlParserInputBlock.BaseObjectId, listExpression, list);
                return list;
            }
        }

        /// <summary>
        /// Keyed by the parts alone, without a base object id; a null result is stored and returned
        /// as an empty list.
        /// </summary>
        private List<long> GetVertecSqlExpressionObjects(SqlExpressionParts sqlExpParts)
        {
            if (_cache.HasSqlExpression(sqlExpParts))
            {
                return _cache.GetSqlExpression(sqlExpParts);
            }
            else
            {
                var list = _htmlParserInputBlock.Connection.GetVertecObjectsWithSql(sqlExpParts.ClassName, sqlExpParts.WhereClause, sqlExpParts.OrderBy);
                if (list == null) { list = new List<long>(); }
                _cache.StoreSqlExpression(sqlExpParts, list);
                return list;
            }
        }

        /// <summary>
        /// Keyed by the folder id and all three sort values.
        /// </summary>
        private List<long> GetVertecFolderObjects(long folderId, string sortOrder, string oclSortOrder, string oclSortDir)
        {
            if (_cache.HasFolder(folderId, sortOrder, oclSortOrder, oclSortDir))
            {
                return _cache.GetFolder(folderId, sortOrder, oclSortOrder, oclSortDir);
            }
            else
            {
                var folder = _htmlParserInputBlock.Connection.GetVertecObjectsFromFolder(folderId, sortOrder, oclSortOrder, oclSortDir);
                _cache.StoreFolder(folderId, sortOrder, oclSortOrder, oclSortDir, folder);
                return folder;
            }
        }
        private VertecFolderGridDef GetVertecFolderGridDef(long folderId)
        {
            return _htmlParserInputBlock.Connection.GetVertecFolderGridDef(folderId);
        }

        /// <summary>
        /// Evaluates an expression for the current base object. A trailing "[...]" gives a format,
        /// and "currency:", "datetime:" or "integer:" at its start sets the value type. For
        /// "Amount[currency:N2]" the bracket is at 6, the format text is Substring(7, 11), which is
        /// "currency:N2", so the type becomes Currency, the format N2 and the expression Amount.
        /// </summary>
        private string GetExpressionResult(string expression)
        {
            if (_cache.HasExpression(_htmlParserInputBlock.BaseObjectId, expression))
            {
                return _cache.GetExpression(_htmlParserInputBlock.BaseObjectId, expression);
            }
            else
            {
                string cacheExpression = expression;
                string format = null;
                VertecConnectionDataType? retType = null;
                int formatInfoPos = expression.IndexOf("[");
                // The format is the text between "[" and the expression's last character, so the
                // expression is expected to end with "]"; everything from "[" on is then removed
                // from the expression.
                if ((formatInfoPos > -1) && (formatInfoPos + 1 < expression.Length))
                {
                    format = expression.Substring(formatInfoPos + 1, expression.Length - formatInfoPos - 2);
                    string[] formatParts = format.Split(':');
                    // Without a colon, or with an unknown prefix, the whole bracket text is passed
                    // as the format and no type is set, so "Amount[N2]" gives the format N2.
                    if (formatParts.Length > 1)
                    {
                        if (formatParts[0].ToLowerInvariant() == "currency")
                        {
                            retType = VertecConnectionDataType.Currency;
                            format = formatParts[1];
                        }
                        if (formatParts[0].ToLowerInvariant() == "datetime")
                        {
                            retType = VertecConnectionDataType.DateTime;
                            format = formatParts[1];
                        }
                        if (formatParts[0].ToLowerInvariant() == "integer")
                        {
                            retType = VertecConnectionDataType.Integer;
                            format = formatParts[1];
                        }
                    }
                    expression = expression.Substring(0, formatInfoPos);
                }

                string retString = _htmlParserInputBlock.Connection.GetVertecExpression(_htmlParserInputBlock.BaseObjectId, expression, retType, format);
                // Stored under the full text, format suffix included, as it is looked up.
                _cache.StoreExpression(_htmlParserInputBlock.BaseObjectId, cacheExpression, retString);
                return retString;
            }
        }
    }
}
