// Stand-in for the chat server (Openfire) and its REST API plugin, which can't be had here. It
// serves the REST paths the LockChat code calls over HTTPS (one request a connection):
//   users (GET/POST/PUT/DELETE), lockouts/{user} (POST/DELETE), chatrooms (GET/POST/PUT, <chatRoom>
//   XML), sessions/{user} (GET; POST {"resource","hostAddress"} logs a device in), system/properties,
//   messages/send, messages/forward and messages/users (each message recorded as a line
//   "PATH<TAB>body" in the record file).
// Requests need Basic auth with the admin credentials or the shared secret, else 401; unknown
// users or rooms give 404. Lockouts and rooms are also written to the Openfire tables (ofuserflag,
// ofmucroom) that the code reads. Usage:
//   ChatServer.exe PORT PFXFILE ADMINUSER ADMINPASSWORD SECRET OPENFIRE_CONNECTION_STRING RECORDFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace ChatServer
{
    public static class Program
    {
        private const string Base = "/plugins/restapi/v1/";
        private static string m_strAuthorization, m_strSecret, m_strConnection, m_strRecordFile;
        private static readonly Dictionary<string, JObject> m_dicUsers = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> m_dicRooms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JArray> m_dicSessions = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);

        public static void Main(string[] args)
        {
            X509Certificate2 objCertificate = new X509Certificate2(args[1], "");
            m_strAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
            m_strSecret = args[4];
            m_strConnection = args[5];
            m_strRecordFile = args[6];
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_strRecordFile)));
            TcpListener objListener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            objListener.Start();
            Console.WriteLine("ChatServer listening on https://127.0.0.1:" + args[0] + Base);
            while (true)
            {
                TcpClient objClient = objListener.AcceptTcpClient();
                try
                {
                    using (objClient)
                    using (SslStream objSsl = new SslStream(objClient.GetStream()))
                    {
                        objSsl.AuthenticateAsServer(objCertificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                        fnServe(objSsl);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void fnServe(Stream objStream)
        {
            string strRequestLine = fnReadLine(objStream);
            Dictionary<string, string> dicHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string strLine = fnReadLine(objStream); strLine.Length > 0; strLine = fnReadLine(objStream))
                dicHeaders[strLine.Substring(0, strLine.IndexOf(':'))] = strLine.Substring(strLine.IndexOf(':') + 1).Trim();
            byte[] arrBody = new byte[dicHeaders.ContainsKey("Content-Length") ? int.Parse(dicHeaders["Content-Length"]) : 0];
            for (int nRead = 0; nRead < arrBody.Length;)
                nRead += objStream.Read(arrBody, nRead, arrBody.Length - nRead);

            string[] arrRequest = strRequestLine.Split(' ');
            string strMethod = arrRequest[0], strPath = WebUtility.UrlDecode(arrRequest[1]);
            int nStatus;
            string strResponse = "";
            dicHeaders.TryGetValue("Authorization", out string strAuthorization);
            if (strAuthorization != m_strAuthorization && strAuthorization != m_strSecret)
                nStatus = 401;
            else if (!strPath.StartsWith(Base))
                nStatus = 404;
            else
                lock (m_dicUsers)
                    nStatus = fnHandle(strMethod, strPath.Substring(Base.Length).TrimEnd('/'), Encoding.UTF8.GetString(arrBody), out strResponse);

            byte[] arrResponse = Encoding.UTF8.GetBytes(strResponse);
            string strHead = "HTTP/1.1 " + nStatus + " " + (nStatus < 300 ? "OK" : nStatus == 401 ? "Unauthorized" : nStatus == 404 ? "Not Found" : "Conflict") + "\r\n" +
                "Content-Type: " + (strResponse.StartsWith("<") ? "application/xml" : "application/json") + "\r\nContent-Length: " + arrResponse.Length + "\r\nConnection: close\r\n\r\n";
            byte[] arrHead = Encoding.ASCII.GetBytes(strHead);
            objStream.Write(arrHead, 0, arrHead.Length);
            objStream.Write(arrResponse, 0, arrResponse.Length);
            objStream.Flush();
        }

        private static int fnHandle(string strMethod, string strPath, string strBody, out string strResponse)
        {
            strResponse = "";
            string[] arrParts = strPath.Split(new[] { '/' }, 2);
            string strResource = arrParts[0], strName = arrParts.Length > 1 ? arrParts[1] : "";
            switch (strResource)
            {
                case "users":
                    if (strMethod == "POST")
                    {
                        JObject objUser = JObject.Parse(strBody);
                        if (m_dicUsers.ContainsKey((string)objUser["username"]))
                            return 409;
                        m_dicUsers[(string)objUser["username"]] = objUser;
                        return 201;
                    }
                    // A request to the bare users path (an empty strName) finds no entry and gets
                    // 404 here, while the Openfire REST API plugin answers GET on users with the
                    // list of all users.
                    if (!m_dicUsers.ContainsKey(strName))
                        return 404;
                    if (strMethod == "GET")
                        strResponse = m_dicUsers[strName].ToString();
                    else if (strMethod == "PUT")
                        m_dicUsers[strName]["password"] = JObject.Parse(strBody)["password"];
                    else if (strMethod == "DELETE")
                        m_dicUsers.Remove(strName);
                    return 200;
                case "lockouts":
                    if (!m_dicUsers.ContainsKey(strName))
                        return 404;
                    fnExecute("DELETE FROM ofuserflag WHERE username=@username", strName);
                    if (strMethod == "POST")
                        fnExecute("INSERT INTO ofuserflag (username, name) VALUES (@username, 'lockout')", strName);
                    return strMethod == "POST" ? 201 : 200;
                case "chatrooms":
                    XmlDocument objRoom = new XmlDocument();
                    if (strMethod == "GET")
                    {
                        // GET on the bare chatrooms path likewise gives 404 here, while the plugin
                        // answers it with the list of rooms.
                        if (!m_dicRooms.ContainsKey(strName))
                            return 404;
                        strResponse = m_dicRooms[strName];
                        return 200;
                    }
                    objRoom.LoadXml(strBody);
                    string strRoom = objRoom.SelectSingleNode("chatRoom/roomName").InnerText.ToLower();
                    if (strMethod == "POST" ? m_dicRooms.ContainsKey(strRoom) : !m_dicRooms.ContainsKey(strName))
                        return strMethod == "POST" ? 409 : 404;
                    m_dicRooms[strRoom] = strBody;
                    fnExecute("DELETE FROM ofmucroom WHERE name=@username", strRoom);
                    fnExecute("INSERT INTO ofmucroom (name, naturalName, description) VALUES (@username, @p1, @p2)", strRoom, objRoom.SelectSingleNode("chatRoom/naturalName").InnerText, objRoom.SelectSingleNode("chatRoom/description").InnerText);
                    return strMethod == "POST" ? 201 : 200;
                case "sessions":
                    if (!m_dicSessions.ContainsKey(strName))
                        m_dicSessions[strName] = new JArray();
                    // The plugin's sessions path has no POST. Here a POST adds an Authenticated
                    // session for the name in the path, and that name need not exist among the
                    // users.
                    if (strMethod == "POST")
                    {
                        JObject objSession = JObject.Parse(strBody);
                        objSession["username"] = strName;
                        objSession["sessionStatus"] = "Authenticated";
                        m_dicSessions[strName].Add(objSession);
                        return 201;
                    }
                    // Any method other than POST lands here and returns the list, DELETE included.
                    // The plugin's DELETE ends the user's sessions instead.
                    strResponse = new JObject { ["sessions"] = m_dicSessions[strName] }.ToString();
                    return 200;
                case "system":
                    // Whatever follows system/ and whatever the method, this one fixed property
                    // comes back. The plugin returns the server's own stored properties and lets
                    // them be added, changed and deleted.
                    strResponse = "<properties><property key=\"xmpp.domain\" value=\"chat.test.local\"/></properties>";
                    return 200;
                case "messages":
                    File.AppendAllText(m_strRecordFile, strPath + "\t" + strBody.Replace("\r", "").Replace("\n", " ") + Environment.NewLine);
                    return 201;
            }
            return 404;
        }

        private static void fnExecute(string strSql, string strUsername, params string[] arrValues)
        {
            using (MySqlConnection objConnection = new MySqlConnection(m_strConnection))
            using (MySqlCommand objCommand = new MySqlCommand(strSql, objConnection))
            {
                objConnection.Open();
                objCommand.Parameters.AddWithValue("@username", strUsername);
                for (int i = 0; i < arrValues.Length; i++)
                    objCommand.Parameters.AddWithValue("@p" + (i + 1), arrValues[i]);
                objCommand.ExecuteNonQuery();
            }
        }

        private static string fnReadLine(Stream objStream)
        {
            StringBuilder sbLine = new StringBuilder();
            for (int nByte = objStream.ReadByte(); nByte != -1 && nByte != '\n'; nByte = objStream.ReadByte())
                if (nByte != '\r')
                    sbLine.Append((char)nByte);
            return sbLine.ToString();
        }
    }
}
