/*
 * Pairs a message string with a boolean flag; both stay settable after construction.
 */
namespace KHelperFunctions
{
    public class MultilingualMessage
    {
        /// <summary>
        /// Omitting bTranslate leaves it false; strMsg is stored as passed, null included.
        /// </summary>
        public MultilingualMessage(string strMsg, bool bTranslate = false)
        {
            this.strMsg = strMsg;
            this.bTranslate = bTranslate;
        }

        public string strMsg { get; set; }
        public bool bTranslate { get; set; }
    }
}
