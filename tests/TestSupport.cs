using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>Folders under /tmp/backend-tests, the root that tests/App.config points at.</summary>
    internal static class TestPaths
    {
        public const string Root = "/tmp/backend-tests";
        public const string ApplianceFolder = Root + "/appliance";
        public const string LogFile = Root + "/logs/backend.log";
        public const string WorkFolder = Root + "/work";

        /// <summary>An empty folder of that name under the root.</summary>
        public static string NewFolder(string strName)
        {
            string strPath = Path.Combine(Root, strName);
            if (Directory.Exists(strPath))
                Directory.Delete(strPath, true);
            Directory.CreateDirectory(strPath);
            return strPath;
        }

        /// <summary>Waits up to ten seconds for a file to hold the text (some writers log on another thread).</summary>
        public static bool WaitForText(string strFile, string strText)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (File.Exists(strFile) && File.ReadAllText(strFile).Contains(strText))
                        return true;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}

namespace Backend.Tests
{
    /// <summary>The test database named by tests/App.config.</summary>
    internal static class TestDb
    {
        public static MySql.Data.MySqlClient.MySqlConnection Open(string strName = "quatefentransactiondb")
        {
            var objConnection = new MySql.Data.MySqlClient.MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString(strName));
            objConnection.Open();
            return objConnection;
        }

        /// <summary>The first column of the first row of a query with @p0, @p1, ... bound to the values.</summary>
        public static object Scalar(string strSql, params object[] arrValues)
        {
            return Column(strSql, arrValues).FirstOrDefault();
        }

        /// <summary>The first column of every row of a query with @p0, @p1, ... bound to the values.</summary>
        public static object[] Column(string strSql, params object[] arrValues)
        {
            using (var objConnection = Open())
            using (var objCommand = fnCommand(objConnection, strSql, arrValues))
            {
                var lstValues = new System.Collections.Generic.List<object>();
                using (var objReader = objCommand.ExecuteReader())
                    while (objReader.Read())
                        lstValues.Add(objReader.GetValue(0));
                return lstValues.ToArray();
            }
        }

        /// <summary>Runs SQL with @p0, @p1, ... bound to the values; returns the last insert id.</summary>
        public static long Execute(string strSql, params object[] arrValues)
        {
            using (var objConnection = Open())
            using (var objCommand = fnCommand(objConnection, strSql, arrValues))
            {
                objCommand.ExecuteNonQuery();
                return objCommand.LastInsertedId;
            }
        }

        private static MySql.Data.MySqlClient.MySqlCommand fnCommand(MySql.Data.MySqlClient.MySqlConnection objConnection, string strSql, object[] arrValues)
        {
            var objCommand = new MySql.Data.MySqlClient.MySqlCommand(strSql, objConnection);
            for (int i = 0; i < arrValues.Length; i++)
                objCommand.Parameters.AddWithValue("@p" + i, arrValues[i]);
            return objCommand;
        }
    }
}

namespace Backend.Tests
{
    /// <summary>The messages the SMS stand-in recorded (tests/App.config "smsfolder").</summary>
    internal static class TestSms
    {
        public const string File = TestPaths.Root + "/sms/sms.txt";

        public static void Clear()
        {
            if (System.IO.File.Exists(File))
                System.IO.File.Delete(File);
        }

        /// <summary>The last recorded line as number, platform and text.</summary>
        public static string[] Last()
        {
            string[] arrLines = System.IO.File.ReadAllLines(File);
            return arrLines[arrLines.Length - 1].Split('\t');
        }

        /// <summary>The six-digit code in the last recorded text.</summary>
        public static string LastCode()
        {
            return System.Text.RegularExpressions.Regex.Match(Last()[2], @"\b\d{6}\b").Value;
        }
    }
}

namespace Backend.Tests
{
    /// <summary>Runs a static method in a new application domain whose configuration is the test
    /// configuration with one appSetting changed, as a host program with other settings would.</summary>
    internal static class TestDomain
    {
        public static object Run(string strKey, string strValue, System.CrossAppDomainDelegate fnWork)
        {
            string strConfig = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var objDoc = new System.Xml.XmlDocument();
            objDoc.Load(strConfig);
            ((System.Xml.XmlElement)objDoc.SelectSingleNode("/configuration/appSettings/add[@key='" + strKey + "']")).SetAttribute("value", strValue);
            string strChanged = System.IO.Path.Combine(TestPaths.Root, "changed-" + strKey + ".config");
            System.IO.Directory.CreateDirectory(TestPaths.Root);
            objDoc.Save(strChanged);

            var objSetup = new System.AppDomainSetup { ApplicationBase = System.AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = strChanged };
            // Not unloaded: under Mono an unload waits forever on a web call that the code's
            // background exception report may still have in flight in that domain.
            System.AppDomain objDomain = System.AppDomain.CreateDomain("changed-" + strKey, null, objSetup);
            objDomain.DoCallBack(fnWork);
            return objDomain.GetData("result");
        }
    }
}
