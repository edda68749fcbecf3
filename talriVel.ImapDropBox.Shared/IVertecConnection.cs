/*
 * Defines recognizer settings and the contract for reading Vertec data. A recognizer picks a
 * field, such as project number or duration, and whether it must match exactly or only be
 * contained. Each query takes credentials plus a useApiToken flag. Contact reads are paged through
 * pageNo and lastElementLastPage and return a ContactResultPage.
 */
using talriVel.MailConnector.SharedDTOs;
using System.Collections.Generic;

namespace talriVel.ImapDropBox.Shared
{
    public enum RecognizerField
    {
        /// <summary>
        /// Values start at 1, so an unset field of 0 names no member.
        /// </summary>
        ProjectNumber = 1,
        ResponsibleUser = 2,
        DurationInMin = 3,
        ProjectCode = 4,
        PhaseCode = 5
    }

    public enum RecognizerFindMode
    {
        /// <summary>
        /// IsEqual is 0, so it is the find mode of a new Recognizer.
        /// </summary>
        IsEqual = 0,
        Contains = 1
    }

    public class Recognizer
    {
        public RecognizerField RecognizerField { get; set; }
        public RecognizerFindMode RecognizerFindMode { get; set; }
        public bool ThrowErrorOnNotFound { get; set; }
    }

    public interface IVertecConnection
    {
        bool TestLogin(string username, string password, bool useApiToken);

        ContactResultPage GetContacts(string username, string password, bool useApiToken, long folderId, List<AdditionalExpressionDto> additionalExpressionDtos, int? pageNo,long? lastElementLastPage);

        List<Activity> GetActivities(string username, string password, bool useApiToken, long folderId, List<AdditionalExpressionDto> additionalExpressionDtos);

        (string fileName, string content) GetActivityContent(string username, string password, bool useApiToken, long activityId, string restApiUrl, string fileNameExpression, string fileContentExpression);

        List<Absence> GetAbsences(string username, string password, bool useApiToken, long folderId, List<AdditionalExpressionDto> additionalExpressionDtos);
    }
}
