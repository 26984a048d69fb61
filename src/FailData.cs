/*
 * Holds two public string fields, function and error, each starting as empty rather than null.
 */
namespace MultiClockIn
{
    public class FailData
    {
        //varriables
        public string function = "";
        public string error = "";
    }
}
