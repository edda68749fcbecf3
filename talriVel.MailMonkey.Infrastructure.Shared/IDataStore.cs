/*
 * Persistence contract for the application: orders and their runs, mails per run with bounce data,
 * users, configuration records, templates and send statistics. It is IDisposable. Migrate is its
 * schema step. Paged reads take optional searchtext, a pageNumber defaulting to 1 and a pageSize
 * defaulting to 5, and return a page with RowsTotal. Most run-level calls address a run by orderId
 * and orderLogId plus a nullable userId.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IDataStore : IDisposable
    {
        void Migrate();

        OrderResult GetOrders(Guid? userId = null, string searchtext = null, int pageNumber = 1, int pageSize = 5);
        OrderLogsResult GetOrderLogs(Guid orderId, Guid? userId = null, string searchtext = null, int pageNumber = 1, int pageSize = 5);
        OrderLog GetOrderLog(Guid orderId, Guid orderLogId, Guid? userId);
        string[] GetOrderLogLogContent(Guid orderId, Guid orderLogId, Guid? userId);
        List<OrderLogMail> GetAllOrderLogMails(Guid orderId, Guid orderLogId, Guid? userId);
        /// <summary>
        /// Takes the list that IBounceRecognizer.RecognizeBounces returns for the same order and
        /// run.
        /// </summary>
        void SetMailsBouncedStatus(Guid orderId, Guid orderLogId, Guid? userId, List<BounceResult> bounceResult);
        /// <summary>
        /// Reads and writes the BounceStatus pair of flag and progress that OrderLog also carries.
        /// </summary>
        BounceStatus GetOrderLogStatus(Guid orderId, Guid orderLogId, Guid? userId);
        void SetOrderLogStatus(Guid orderId, Guid orderLogId, Guid? userId, BounceStatus bounceStatus);
        OrderLogMailResult GetOrderLogMails(Guid orderId, Guid orderLogId, Guid? userId, string searchtext = null, int pageNumber = 1, int pageSize = 5);
        /// <summary>
        /// Returns a file name with an open FileStream for one mail, picked by its id within the
        /// run.
        /// </summary>
        OrderLogMailStream GetOrderLogMail(Guid orderId, Guid orderLogId, Guid id, Guid? userId);
        Order GetOrder(Guid id);
        void StoreOrder(Order order);
        void DeleteOrder(Guid id);
        List<Order> GetScheduledOrders();
        /// <summary>
        /// Three overloads find a user by VertecId, by Guid id or by login.
        /// </summary>
        User GetUser(long vertecId);
        User GetUser(Guid id);
        User GetUser(string login);
        void StoreUser(User user);
        UserResult GetUsers(string searchtext = null, int pageNumber = 1, int pageSize = 5);
        int GetCountOfUsers();
        VertecConfig GetVertecConfig();
        AppConfig GetAppConfig();
        void StoreVertecConfig(VertecConfig config);
        /// <summary>
        /// Three send config reads: parameterless, the one marked for system messages, and one by
        /// id.
        /// </summary>
        SendConfig GetSendConfig();
        SendConfig GetSendConfigForSystemMessages();
        SendConfig GetSendConfig(Guid id);
        void StoreSendConfig(SendConfig config);
        List<User> GetActiveUsers();
        List<Order> GetOrdersByTemplate(string fileName);
        List<Order> GetOrdersBySendConfig(Guid configId);
        LicenseConfig GetLicenseConfig();
        void StoreLicenseConfig(LicenseConfig config);
        IntegrationConfig GetIntegrationConfig();
        void StoreIntegrationConfig(IntegrationConfig config);
        /// <summary>
        /// sentMails is an int here, while SendStatistic and MonthStatistic hold long counts.
        /// </summary>
        void UpdateSendStatistic(DateTime datetime, int sentMails, bool testMode);
        MonthlyStats GetMonthlyStats();
        /// <summary>
        /// Upsert means insert or update, so the same call serves a new record and a changed one.
        /// </summary>
        void UpsertOrderLog(OrderLog orderLog);
        void UpsertOrderLogMail(OrderLogMail orderLogMail);
        Template GetTemplate(string filePath);
        void StoreTemplate(Template dsTemplate);
        /// <summary>
        /// Works with GetOrdersByTemplate, which finds orders by template file name.
        /// </summary>
        void UpdateTemplateInOrders(string orgTemplateFileName, string newTemplateFileName);
        void DeleteTemplate(string fileName);
        /// <summary>
        /// Unlike the other paged reads, this one takes the caller's user id first and has no
        /// defaults.
        /// </summary>
        SendConfigsResult GetSendConfigs(Guid thisUser, string searchText, int currentPage, int pageSizeSendConfigs);
        void DeleteSendConfig(Guid thisUserId, Guid id);
        List<SendConfig> GetActiveSendConfigs();
        /// <summary>
        /// Takes a non-null user id, while the other run-level calls take a nullable one.
        /// </summary>
        List<OrderLogMail> GetOrderLogFoundBounces(Guid orderId, Guid orderLogId, Guid thisUser);
    }
}
