/*
 * Runs an order by id, either as a test with recipient, mail index and TestMode or render-only,
 * and returns a RenderedOrderResult. It also deactivates objects by VertecId.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IExecutingEngine
    {
        RenderedOrderResult ExecuteOrder(Guid id, string RecipientEmailForTest = null, int? WhichEmailToTest = null, TestMode? testMode = null, bool renderOnly = false);
        void InactivateBouncedObjects(Guid orderId, List<long> VertecIds);
    }
}
