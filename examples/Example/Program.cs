// A caller's use of the libraries: it writes the appliance config, delivers a mailbox entry from
// one user to another and lists the recipient's inbox, then saves and lists a GDPR identity.
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using KConfigManager;
using KHelperFunctions;
using MailboxManager;
using Mailbox = MailboxManager.MailboxManager;

namespace Example
{
    public static class Program
    {
        public static int Main()
        {
            string strApplianceFolder = ConfigurationManager.AppSettings["appliancefolder"];
            string strMailFolder = ConfigurationManager.AppSettings["maildatafolder"];

            // 1. The appliance config: where the GSS folder is.
            Directory.CreateDirectory(strApplianceFolder);
            KConfigMgr objConfig = new KConfigMgr(strApplianceFolder + "\\GalaxkeyConfig.xml");
            objConfig.fnSetValue(Path.Combine(Path.GetDirectoryName(strApplianceFolder), "gss"), "gss", "gssfolderpath");
            objConfig.fnUpdate();
            Console.WriteLine("GSS folder: " + new KConfigMgr(strApplianceFolder + "\\GalaxkeyConfig.xml").fnGetStringValue("gss", "gssfolderpath"));

            // 2. Mail from Ann to Bob, then Bob's inbox.
            Mailbox objMailbox = new Mailbox();
            GWAEntry objEntry = new GWAEntry { From = "ann@example.com", Recipients = "bob@example.com", gxkid = Guid.NewGuid().ToString("N"), Subject = "Quarterly report", DateCreated = DateTime.Now, strType = "local" };
            if (!objMailbox.writeGWAEntry(objEntry, strMailFolder))
                return fnFail("Delivery failed: " + objMailbox.strError);
            Console.WriteLine("Inbox of bob@example.com:");
            foreach (GWAEntry objItem in objMailbox.readInbox("bob@example.com", strMailFolder))
                Console.WriteLine("  " + objItem.DateCreated.ToString("yyyy-MM-dd HH:mm") + "  " + objItem.From + "  " + objItem.Subject);

            // 3. A GDPR identity in the GSS folder's GDPR store.
            string strGdprFolder = GDPRConsentsFunctions.fnGetFolderPathForGDPR(out string strError);
            if (strError != "")
                return fnFail(strError);
            if (!GDPRFunctions.SaveuserInfoToGdprUserXml("carol@example.com", "Carol", "customers", strGdprFolder, out strError))
                Console.WriteLine("carol@example.com is already an identity");
            XmlDocument objIdentities = new XmlDocument();
            objIdentities.LoadXml(GDPRFunctions.GetAllIdentities(strGdprFolder, out strError));
            Console.WriteLine("GDPR identities:");
            foreach (XmlNode objUser in objIdentities.SelectNodes("/userlist/user"))
                Console.WriteLine("  " + objUser["email"].InnerText + "  " + objUser["name"].InnerText + "  " + objUser["group"].InnerText);
            return 0;
        }

        private static int fnFail(string strMessage)
        {
            Console.Error.WriteLine(strMessage);
            return 1;
        }
    }
}
