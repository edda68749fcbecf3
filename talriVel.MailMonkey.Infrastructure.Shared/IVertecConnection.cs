/*
 * Declares the contract for a connection that returns objects as lists of long ids from folders or
 * SQL, and evaluates expressions against a base object id or globally. It also checks logins,
 * fetches document store credentials, and installs or removes the integration. The file also
 * declares a log severity enum and a data type enum, and that data type is an optional argument of
 * GetVertecExpression.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IVertecConnection
    {
        /// <summary>
        /// The three sort parameters default to null, so a caller may pass only the folder id.
        /// </summary>
        List<long> GetVertecObjectsFromFolder(long folderId, string sortOrder = null, string oclSortOrder = null, string oclSortDirecton = null);
        /// <summary>
        /// Both type and formatInfo default to null, so a caller can ask for the result string
        /// without naming a data type.
        /// </summary>
        string GetVertecExpression(
            long baseObjectId,
            string expression,
            VertecConnectionDataType? type = null,
            string formatInfo = null);
        List<string> GetBaseFoldersFromExpression(
            long baseObjectId,
            string expression
        );
        List<long> GetVertecListExpression(
            long baseObjectId,
            string expression
        );
        VertecUser GetVertecUserByLoginname(string username);
        bool GetVertecBooleanExpressionResult(long baseObjectId, string conditionExpression);
        bool GetVertecBooleanGlobalExpressionResult(string conditionExpression);
        int GetVertecIntGlobalExpressionResult(string conditionExpression);
        VertecUser TestVertecLogin(String username, String password);
        /// <summary>
        /// Unlike TestVertecLogin, this variant also takes a two-factor code and an API token.
        /// </summary>
        VertecUser TestVertecLoginPost66(String username, String password, String twoFactor, String vertecApiToken);
        DocumentStoreCredentials GetSharePointOnlinecredentials();
        DocumentStoreCredentials GetAnzenCredentials();
        string GetInstalledIntegrationVersion();
        void ExecuteCommand(string command);
        void UninstallVertecIntegration();
        void InstallVertecIntegration(string monkeyUrl);

        List<long> GetVertecObjectsWithSql(string className, string whereClause, string orderBy);
        string GetTemplateFromFolder(long dataSourceFolderId);
        void InactivateBouncedObjects(List<long> vertecIds);

        VertecFolderGridDef GetVertecFolderGridDef(long folderId);

        string TranslateUserBoldIdIntoUserName(string userBoldId);
    }

    public enum LogSeverity
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public enum VertecConnectionDataType
    {
        String,
        Currency,
        DateTime,
        Integer,
    }
}
