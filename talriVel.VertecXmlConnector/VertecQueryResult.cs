/*
 * Carries what one reply produced: the parsed objects or, for an update reply, an empty list plus
 * UpdateResult. The second constructor stores a SoapFault along with the objects instead.
 */
namespace talriVel.VertecXmlConnector
{
    using System.Collections.Generic;
    using SoapElements;

    public class VertecQueryResult
    {
        /// <summary>
        /// The result object of the query execution.
        /// </summary>
        public List<VertecObject> Results { get; private set; }

        public SoapFault Fault { get; private set; }

        public VertecUpdateResult UpdateResult { get; }

        public VertecQueryResult(List<VertecObject> objects, VertecUpdateResult updateResult = null)
        {
            Results = objects;
            UpdateResult = updateResult;
        }

        public VertecQueryResult(List<VertecObject> objects, SoapFault fault) 
        {
            Results = objects;
            Fault = fault;
        }
    }
}
