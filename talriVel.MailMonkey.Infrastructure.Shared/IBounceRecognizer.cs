/*
 * Checks one order run for bounces using a send config id and returns BounceResult entries. userId
 * may be null.
 */
using talriVel.MailMonkey.Infrastructure.Shared.DataObjects;
using System;
using System.Collections.Generic;

namespace talriVel.MailMonkey.Infrastructure.Shared
{
    public interface IBounceRecognizer
    {
        List<BounceResult> RecognizeBounces(Guid SendConfigId, Guid orderId, Guid orderLogId, Guid? userId);
    }
}
