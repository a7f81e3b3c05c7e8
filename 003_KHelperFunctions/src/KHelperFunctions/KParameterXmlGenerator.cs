using System.Security;
using System.Text;

namespace KHelperFunctions
{
    /// <summary>
    /// Builds a list of XML parameter elements, one per fnAddParameter call, in the order added.
    /// </summary>
    public class KParameterXmlGenerator
    {
        private StringBuilder m_sbParameters = new StringBuilder();

        /// <summary>
        /// Adds &lt;name&gt;value&lt;/name&gt;; the value is escaped unless bEscape is false, when it is
        /// taken as an XML fragment as it is.
        /// </summary>
        public void fnAddParameter(string strName, string strValue, bool bEscape = true)
        {
            m_sbParameters.Append("<" + strName + ">" + (bEscape ? SecurityElement.Escape(strValue ?? "") : strValue) + "</" + strName + ">");
        }

        /// <summary>
        /// Returns the parameter elements alone when strRoot is empty, else wrapped in strRoot; with
        /// bAddDeclaration an XML declaration comes first.
        /// </summary>
        public string fnGetXml(string strRoot = "", bool bAddDeclaration = false)
        {
            string strXml = string.IsNullOrEmpty(strRoot) ? m_sbParameters.ToString() : "<" + strRoot + ">" + m_sbParameters + "</" + strRoot + ">";
            return (bAddDeclaration ? "<?xml version=\"1.0\" encoding=\"utf-8\"?>" : "") + strXml;
        }
    }
}
