// Stand-in for the vendor's web service (GWPService.asmx), which can't be had here. It serves the
// SOAP call fnExecuteCommand over HTTP on a loopback address: it decrypts the parameters with the
// KSecure stand-in, records each call as a line "OBJECT/COMMAND<TAB>parameters" in the record
// file, answers CLIENT/GET_APPLIANCE_VERSION with the version it was started with (encrypted in
// <data>) and CLIENT/REPORT_EXCEPTION with result true, and any other command with result false.
// Any other request method gets 200. Usage: GwpService.exe PREFIX VERSION RECORDFILE,
// for example GwpService.exe http://127.0.0.1:18081/ 5.1.2.3 /tmp/gwp/requests.txt
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace GwpService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string strPrefix = args[0], strVersion = args[1], strRecordFile = args[2];
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strRecordFile)));
            HttpListener objListener = new HttpListener();
            objListener.Prefixes.Add(strPrefix);
            objListener.Start();
            Console.WriteLine("GwpService listening on " + strPrefix);
            while (true)
            {
                HttpListenerContext objContext = objListener.GetContext();
                string strResponse = "GWPService";
                try
                {
                    if (objContext.Request.HttpMethod == "POST")
                        strResponse = fnExecuteCommand(new StreamReader(objContext.Request.InputStream).ReadToEnd(), strVersion, strRecordFile);
                }
                catch (Exception ex)
                {
                    objContext.Response.StatusCode = 500;
                    strResponse = ex.Message;
                }
                byte[] arrResponse = Encoding.UTF8.GetBytes(strResponse);
                objContext.Response.ContentType = "text/xml; charset=utf-8";
                objContext.Response.OutputStream.Write(arrResponse, 0, arrResponse.Length);
                objContext.Response.Close();
            }
        }

        private static string fnExecuteCommand(string strRequest, string strVersion, string strRecordFile)
        {
            XmlDocument objRequest = new XmlDocument();
            objRequest.LoadXml(strRequest);
            string strObject = objRequest.GetElementsByTagName("strObjectName")[0].InnerText;
            string strCommand = objRequest.GetElementsByTagName("strCommand")[0].InnerText;
            string strCipher = objRequest.GetElementsByTagName("strXMLParameters")[0].InnerText.Replace("<parameters>", "").Replace("</parameters>", "");
            string strParameters = "";
            if (strCipher.Length > 0 && !KSecure.SymmIOS.Decrypt(strCipher, KSecure.Constants.IOSEXCHANGE, out strParameters))
                strParameters = "(not decryptable)";
            lock (typeof(Program))
                File.AppendAllText(strRecordFile, strObject + "/" + strCommand + "\t" + strParameters.Replace("\r", "\\r").Replace("\n", "\\n") + Environment.NewLine);

            string strResult = "false", strData = "";
            if (strObject == "CLIENT" && strCommand == "GET_APPLIANCE_VERSION")
            {
                strResult = "true";
                strData = KSecure.SymmIOS.Encrypt(strVersion, KSecure.Constants.IOSEXCHANGE);
            }
            else if (strObject == "CLIENT" && strCommand == "REPORT_EXCEPTION")
            {
                strResult = "true";
            }
            string strGwp = "<gwp><result>" + strResult + "</result><message></message><data>" + strData + "</data></gwp>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                "<fnExecuteCommandResponse xmlns=\"https://gwp.quatefen.com\"><fnExecuteCommandResult>" +
                strGwp.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") +
                "</fnExecuteCommandResult></fnExecuteCommandResponse></soap:Body></soap:Envelope>";
        }
    }
}
