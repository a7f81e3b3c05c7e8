/*
 * Keeps a settings tree in an XmlDocument, loaded from a file path or from XML text, and reads or
 * writes values named by two or three element names. A read of a missing key does more than fail:
 * fnGetStringValue and fnGetBooleanValue create the key with an empty or "false" value, call
 * fnUpdate to save it and fnReload to read the file back, so a read can change the file on disk.
 * fnUpdate reads the syslog keys through fnGetStringValue, so a save may add those keys as well.
 * When the settings come from XML text there is no path, so saves and reloads skip the disk and
 * changes stay in memory.
 */
using KHelperFunctions;
using System;
using System.IO;
using System.Xml;

namespace KConfigManager
{
	/// <summary>
	/// Reads and writes a three-level XML settings file under the quatefen_config root, and
	/// regenerates a log4net syslog file on every save.
	/// </summary>
	public class KConfigMgr
	{
		/// <summary>
		/// The loaded settings. This stays null if the constructor could not read or parse its
		/// input, and every reader then returns its default without touching anything.
		/// </summary>
		private XmlDocument m_objXML;
		/// <summary>
		/// File the settings came from. It stays empty when the constructor was given XML text, and
		/// fnUpdate and fnReload test it to decide whether to touch the disk.
		/// </summary>
		private string m_strPath = "";
		/// <summary>
		/// With bPath true, strPath is a file name: an existing file is parsed, and a missing one
		/// gives a document holding only the root element, which is not written until fnUpdate
		/// runs. With bPath false, strPath is the XML itself. Any read or parse error is swallowed
		/// and leaves m_objXML null.
		/// </summary>
		public KConfigMgr(string strPath, bool bPath=true)
		{
			try
			{
				string strXML = "";
                if (bPath)
                {
                    m_strPath = strPath;
                    if (File.Exists(strPath))
                    {
                        strXML = File.ReadAllText(strPath);
                    }
                    else
                    {
                        strXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config></quatefen_config>";
                    }
                }
                else
                {
                    strXML = strPath;
                }

				// In text mode an empty string skips parsing, so m_objXML stays null.
				if (strXML.Length > 0)
				{
					m_objXML = new XmlDocument();
					m_objXML.LoadXml(strXML);
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Replaces the document with the file's current contents, or with an empty root document
		/// if a path is set but the file is gone. In text mode both tests fail and the in-memory
		/// document is kept. A parse error here is not caught, unlike in the constructor.
		/// </summary>
		public void fnReload()
        {
			string strXML = "";
			if(File.Exists(m_strPath))
            {
				strXML = File.ReadAllText(m_strPath);
            }
            else if (!string.IsNullOrEmpty(m_strPath))
            {
				strXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><quatefen_config></quatefen_config>";
			}

			if(!String.IsNullOrEmpty(strXML))
            {
				m_objXML = new XmlDocument();
				m_objXML.LoadXml(strXML);
			}
        }

		/// <summary>
		/// Returns -1 for a missing or empty key and for text Convert.ToInt32 rejects. So "12"
		/// gives 12, while "abc" and a stored "-1" both give -1. Reading a missing key also creates
		/// it, through fnGetStringValue.
		/// </summary>
		public int fnGetIntValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
		{
			int nValue = -1;
			string strValue = fnGetStringValue(strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
			if(!String.IsNullOrEmpty(strValue))
            {
				try
                {
					nValue = Convert.ToInt32(strValue);
                }
				catch(Exception)
                {
                }
            }
			return nValue;
		}

		public string fnGetStringValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
		{
			string strValue = "";
			try
			{
				if (m_objXML != null)
				{
					// The descendant axis matches at any depth, so the first element named
					// strFirstLevelKey anywhere under any strTopLevelKey is used, not only direct
					// children of the root. For ("syslog","syslogserver","") the path is
					// //syslog//syslogserver.
					string strXPath = "//" + strTopLevelKey + "//" + strFirstLevelKey;
					if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
						strXPath += "//" + strSecondLevelKey;
					XmlNode objKeyNode = m_objXML.SelectSingleNode(strXPath);
					if (objKeyNode != null)
					{
						strValue = objKeyNode.InnerText;
					}
					else
					{
						// A missing key is created empty, saved and reread, and the caller gets an
						// empty string. This is also how the calls from fnUpdate end: each nested
						// fnUpdate runs after the missing key was added, so its next lookup finds
						// it, and the chain stops after one extra pass per syslog key.
						fnSetValue("",strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
						fnUpdate();
						fnReload();
					}
				}
			}
			catch (Exception ex)
			{
				KHelper.fnCaptureExceptionToLogs("HybridTools", "Application", "fnGetStringValue", ex, strTopLevelKey, "");
			}
			return strValue;
		}

		/// <summary>
		/// Sets the text of an existing node, or builds any missing levels and sets the deepest
		/// one. Returns false only when an exception is thrown; with no document loaded it does
		/// nothing and returns true. It changes memory only, so fnUpdate must be called to save.
		/// </summary>
		public bool fnSetValue(string strValue, string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
		{
			bool bRet = true;
			try
			{
				if (m_objXML != null)
				{
					// New top-level elements are attached to this root. XML text with a different
					// root element therefore makes the creation branch throw, and the method
					// returns false.
					XmlNode objXMLRoot = m_objXML.SelectSingleNode("//quatefen_config");
					string strXPath = "//" + strTopLevelKey + "//" + strFirstLevelKey;
					if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
						strXPath += "//" + strSecondLevelKey;
					XmlNode objKeyNode = m_objXML.SelectSingleNode(strXPath);
					if (objKeyNode != null)
					{
						objKeyNode.InnerText = strValue;
					}
					else
					{
						strXPath = "//" + strTopLevelKey;

						XmlNode objSecondLevelnode = null;
						// Each level is looked up before it is created, so existing parts of the
						// path are reused. For ("a","b","c") with only <a> present, <b> is added
						// under <a> and <c> under <b>.
						XmlNode objTopLevelnode = m_objXML.SelectSingleNode(strXPath);

						if (objTopLevelnode == null)
						{
							objTopLevelnode = m_objXML.CreateNode(XmlNodeType.Element, strTopLevelKey, null);
							objXMLRoot.AppendChild(objTopLevelnode);
						}

						strXPath = "//" + strTopLevelKey + "//" + strFirstLevelKey;
						XmlNode objFirstLevelnode = m_objXML.SelectSingleNode(strXPath);

						if (objFirstLevelnode == null)
						{
							objFirstLevelnode = m_objXML.CreateNode(XmlNodeType.Element, strFirstLevelKey, null);
							objTopLevelnode.AppendChild(objFirstLevelnode);
						}

						if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
						{
							strXPath += "//" + strSecondLevelKey;
							XmlNode objTargetXmlNode = m_objXML.SelectSingleNode(strXPath);
							if (objTargetXmlNode == null)
							{
								objTargetXmlNode = m_objXML.CreateNode(XmlNodeType.Element, strSecondLevelKey, null);
								objFirstLevelnode.AppendChild(objTargetXmlNode);
							}
							objSecondLevelnode = objTargetXmlNode;
						}
						else
						{
							// With no second-level key, the first-level element holds the value
							// itself.
							objSecondLevelnode = objFirstLevelnode;
						}

						objSecondLevelnode.InnerText = strValue;
						objTopLevelnode = null;
						objFirstLevelnode = null;
						objSecondLevelnode = null;
					}
				}
			}
			catch (Exception)
			{
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Saves the settings, then writes Log4Net.config.xml beside them using the syslog server
		/// and port; a path without a backslash skips that file. Settings given as text have no file
		/// to save to, and a failed save throws.
		/// </summary>
		public void fnUpdate()
		{
			try
			{
				if (m_objXML != null && !string.IsNullOrEmpty(m_strPath))
				{
					m_objXML.Save(m_strPath);
					// These reads run after the save and may recurse: a missing syslog key is
					// created and saved again through fnUpdate before the log4net file is written.
					string strSyslogServerIP = fnGetStringValue("syslog", "syslogserver", "");
					string strSyslogServerPort = fnGetStringValue("syslog", "syslogserverport", "");

					string strLogNetXMLDataWithSyslog =
						"<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
						"<log4net>" +
"<appender name=\"QuatefenSyslogAppender\" type=\"log4net.Appender.RemoteSyslogAppender\">" +
"<facility value=\"Local7\" />" +
"<identity value=\"Quatefen\" />" +
"<layout type=\"log4net.Layout.PatternLayout\" value=\"%level %message%newline\" />" +
"<remoteAddress value=\"" + strSyslogServerIP + "\" />" +
"<remotePort value=\"" + strSyslogServerPort + "\" />" +
"</appender>" +
							"<root>" +
							"<priority value=\"DEBUG\" />" +
							"<appender-ref ref=\"QuatefenSyslogAppender\" />" +
							"</root>" +
							"</log4net>";

					File.WriteAllText(m_strPath.Substring(0, m_strPath.LastIndexOf("\\")) + "\\Log4Net.config.xml", strLogNetXMLDataWithSyslog);
				}

			}
			catch (ArgumentOutOfRangeException)
			{

			}
		}

		/// <summary>
		/// Parses the node text with Convert.ToBoolean, which accepts "true" or "false" in any
		/// case. Other text, such as "1", throws and is swallowed, giving false. A missing key is
		/// written as "false", saved and reread, so the file then records the default that was
		/// returned.
		/// </summary>
		public bool fnGetBooleanValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
		{
			bool bRet = false;

			try
			{
				if (m_objXML != null)
				{
					string strXPath = "//" + strTopLevelKey + "//" + strFirstLevelKey;
					if (strSecondLevelKey != null && strSecondLevelKey.Length > 0)
						strXPath += "//" + strSecondLevelKey;

					XmlNode objKeyNode = m_objXML.SelectSingleNode(strXPath);
					if (objKeyNode != null)
					{
						bRet = Convert.ToBoolean(objKeyNode.InnerText);
					}
					else
					{
						fnSetValue("false",strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
						fnUpdate();
						fnReload();
					}
				}
			}
			catch (Exception)
			{

			}

			return bRet;
		}
	}
}
