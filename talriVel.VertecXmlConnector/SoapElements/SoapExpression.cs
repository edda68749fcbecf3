/*
 * One expression entry of a result definition, serialized by YAXLib as alias and ocl elements.
 */
using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    public class SoapExpression
    {
        [YAXSerializeAs("alias")]
        public string Alias { get; set; }

        [YAXSerializeAs("ocl")]
        public string Ocl { get; set; }
    }
}
