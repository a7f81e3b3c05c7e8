using System;

namespace KHelperFunctions
{
    /// <summary>
    /// Stores the details of Quatefen chat. MS Server use this class to interact with OF server.
    /// </summary>
    public sealed class KChatDetails
    {
        /// <summary>
        /// LockChatURL used by the MS Server for the corp.
        /// </summary>
        public string ChatServerURL { get; set; }

        /// <summary>
        /// Username of the account which has admin priveleges.
        /// </summary>
        public string AdminUsername { get; set; }

        /// <summary>
        /// Chat password of the account which has admin priveleges.
        /// </summary>
        public string AdminChatPassword { get; set; }

        /// <summary>
        /// Corp ID for the incoming corp.
        /// </summary>
        public long CorporateID { get; set; }

        /// <summary>
        /// Rest API URL for the chat server
        /// </summary>
        public string RestAPIURL { get; set; }

        /// <summary>
        /// The chat server without the port number.
        /// </summary>
        /// <returns>The chat server without the port.</returns>
        public string fnGetChatServerWithoutPort()
        {
            string strChatServerWithoutPort = ChatServerURL;
            try
            {
                if (!string.IsNullOrEmpty(ChatServerURL) && ChatServerURL.Contains(":"))
                {
                    strChatServerWithoutPort = ChatServerURL.Split(':')[0];
                }
            }
            catch (Exception)
            {
            }
            return strChatServerWithoutPort;
        }

        /// <summary>
        /// To string method.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            try
            {
                return $"Chat URL: {ChatServerURL}, Rest URL: {RestAPIURL}, Username: {AdminUsername}, Corp ID: {CorporateID}, W/o Port: {fnGetChatServerWithoutPort()}";
            }
            catch (Exception)
            {
            }
            // Reached only when the interpolation above throws.
            return base.ToString();
        }

    }
}
