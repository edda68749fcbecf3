/*
 * Maps the text element of a DeleteResponse body entry through YAXLib.
 */
using YAXLib;

namespace talriVel.VertecXmlConnector.SoapElements
{
    public class SoapDeleteResponse
    {
        [YAXSerializeAs("text")]
        public string Text { get; set; }
    }
}
