using System;
using System.Collections.Generic;
using System.Text;

namespace KHelperFunctions
{
    /// <summary>
    /// Chat address of the form [local@]domain[/resource], with parsing, escaping of the local
    /// part, and ordinal comparison of the full text.
    /// </summary>
    public sealed class LockChatJid : IComparable<LockChatJid>, IEquatable<LockChatJid>
    {
        private string _fullJid; // Full jid ([node@]domain[/resource])
        private string _local; // Node name
        private string _domain; // Domain name
        private string _resource; // Resource

        #region Constructors

        public LockChatJid() { }

        public LockChatJid(string jid)
        {
            _fullJid = jid;
            // No prepping on this path: the case and escaping of the input are kept as given.
            Parse(jid);
        }

        /// <summary>
        /// Creates a new JID.
        /// </summary>
        /// <param name="jid">The XMPP address 'user@domain/resource'.</param>
        /// <param name="stringPrep">do stringprep on parts of jid</param>
        public LockChatJid(string jid, bool stringPrep)
        {
            _fullJid = jid;
            Parse(_fullJid);
            if (!stringPrep)
                return;
            // Prepping lowercases local and domain and escapes local; an already escaped local
            // would have its backslash escaped again.
            SetLocal(Local);
            SetDomain(Domain);
            SetResource(Resource);
        }

        /// <summary>
        /// Creates a new JID.
        /// </summary>
        /// <param name="local">The local part (username).</param>
        /// <param name="domain">The domain (server).</param>
        /// <param name="resource">The resource (resource).</param>
        public LockChatJid(string local, string domain, string resource)
        {
                        
            if (local != null)
            {
                // Escaping happens before lowercasing; the escape codes use lowercase hex, so
                // lowercasing leaves them unchanged.
                local = EscapeNode(local);
                _local = local.ToLower();
            }

            if (domain != null)
            {
                _domain = domain.ToLower();
            }
            if (resource != null)
            {
                _resource = resource;
            }

            BuildJid();
        }

        #endregion

        #region Implicit Conversions

        /// <summary>
        /// Converts the string to a new Jid.
        /// </summary>
        public static implicit operator LockChatJid(string value)
        {
            // A null or invalid string yields an object whose fields are all null.
            return new LockChatJid(value);
        }

        /// <summary>
        /// Converts the Jid to a string.
        /// </summary>
        public static implicit operator string(LockChatJid jid)
        {
            // Throws on a null jid.
            return jid.ToString();
        }
        #endregion

        /// <summary>
        /// Parse a full jid into local, domain and resource part.
        /// </summary>
        /// <param name="fullJid"></param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Parse(string fullJid)
        {
            string strLocal = null;
            string strDomain = null;
            string strResource = null;
            try
            {
                if (string.IsNullOrEmpty(fullJid))
                    return false;

                // Extract local, domain and resource of the room jid
                int iAtPos = fullJid.IndexOf('@');
                // Only the first '@' and first '/' are used; an '@' after the slash belongs to
                // the resource.
                int iSlashPos = fullJid.IndexOf('/');
                if (iSlashPos != -1 && iAtPos > iSlashPos) iAtPos = -1;

                // Some JIDs are just invalid
                if (iAtPos == 0 || iSlashPos == 0)
                    return false;

                // Can't have an empty local id or domain
                if (iAtPos + 1 == fullJid.Length)
                    return false;
                if (iAtPos + 1 == iSlashPos) return false;

                // Extract the local name part (before @)
                if (iAtPos == -1)
                {
                    if (iSlashPos == -1)
                    {
                        // Example: "host/res" gives domain "host" and resource "res" with no local
                        // part.
                        strDomain = fullJid;

                    }
                    else
                    {
                        strDomain = fullJid.Substring(0, iSlashPos);
                        strResource = fullJid.Substring(iSlashPos + 1);
                    }
                }
                else
                {
                    if (iSlashPos == -1)
                    {
                        strDomain = fullJid.Substring(iAtPos + 1);
                        strLocal = fullJid.Substring(0, iAtPos);

                    }
                    else
                    {
                        strLocal = fullJid.Substring(0, iAtPos);
                        strDomain = fullJid.Substring(iAtPos + 1, iSlashPos - iAtPos - 1);
                        strResource = fullJid.Substring(iSlashPos + 1);
                    }
                }
                _local = strLocal;
                _domain = strDomain;
                _resource = strResource;
                _fullJid = fullJid;
                return true;
            }
            catch (Exception)
            {
                return false;
            }


        }
        /// <summary>
        /// Create a new full JID (user@domain/resource) out of the part.
        /// </summary>
        private void BuildJid()
        {
            _fullJid = BuildJid(_local, _domain, _resource);
        }

        /// <summary>
        /// Null parts are skipped together with their separator; e.g. local null, domain "d",
        /// resource "r" gives "d/r".
        /// </summary>
        private string BuildJid(string local, string domain, string resource)
        {
            var sb = new StringBuilder();

            if (local != null)
            {
                sb.Append(local);
                sb.Append("@");
            }

            sb.Append(domain);

            if (resource != null)
            {
                sb.Append("/");
                sb.Append(resource);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the full JID as a string.
        /// </summary>
        public override string ToString()
        {
            return _fullJid;
        }

        /// <summary>
        /// Local part of the JID
        /// </summary>
        public string Local
        {
            get { return _local; }
            set
            {
                _local = value;
                BuildJid();
            }
        }

        /// <summary>
        /// Domain of the JID
        /// </summary>
        public string Domain
        {
            get { return _domain; }
            set
            {
                _domain = value;
                BuildJid();
            }
        }

        /// <summary>
        /// Resource of the JID
        /// </summary>
        public string Resource
        {
            get { return _resource; }
            set
            {
                _resource = value;
                BuildJid();
            }
        }

        /// <summary>
        /// Convenience method to set local part with automatic prepping
        /// </summary>
        /// <param name="local">the local part</param>
        public void SetLocal(string local)
        {
            Local = PrepareLocal(local);
        }

        /// <summary>
        /// Empty input maps to null so BuildJid omits the '@'.
        /// </summary>
        public static string PrepareLocal(string local)
        {
            if (string.IsNullOrEmpty(local))
                return null;

            return EscapeNode(local).ToLower();
        }

        /// <summary>
        /// Convenience method to set domain with automatic prepping
        /// </summary>
        /// <param name="domain">the domain</param>
        public void SetDomain(string domain)
        {
            Domain = PrepareDomain(domain);
        }

        public static string PrepareDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return null;

            return domain.ToLower();
        }

        /// <summary>
        /// Convenience method to set resource with automatic prepping
        /// </summary>
        /// <param name="resource">the resource</param>
        public void SetResource(string resource)
        {
            Resource = PrepareResource(resource);
        }

        public static string PrepareResource(string resource)
        {
            if (string.IsNullOrEmpty(resource))
                return null;

            return resource;   
        }

        /// <summary>
        /// bare JID (no resource)
        /// </summary>
        public string Bare
        {
            get { return BuildJid(_local, _domain, null); }
        }

        /// <summary>
        /// Compare the full JID.
        /// </summary>
        /// <param name="other">the Jid object to compare to</param>
        bool IEquatable<LockChatJid>.Equals(LockChatJid other)
        {
            // Equality is exact ordinal comparison of the full text, so case or resource
            // differences make two addresses unequal.
            return new LockChatFullJidComparer().Compare(other, this) == 0;
        }

        /// <summary>
        /// Compare the full JID.
        /// </summary>
        /// <param name="other">the Jid object to compare to</param>
        public bool Equals(LockChatJid other)
        {
            return new LockChatFullJidComparer().Compare(other, this) == 0;
        }

        /// <summary>
        /// Compare the bare JID without resource.
        /// </summary>
        public bool EqualsBare(LockChatJid other)
        {
            return new LockChatBareJidComparer().Compare(other, this) == 0;
        }

        /// <summary>
        /// Compare the full JID using a supplied IComparer.
        /// </summary>
        public bool Equals(LockChatJid other, IComparer<LockChatJid> comparer)
        {
            return comparer.Compare(other, this) == 0;
        }

        /// <summary>
        /// Compare two jids.
        /// </summary>
        /// <param name="other">other JID</param>
        /// <returns></returns>
        public int CompareTo(LockChatJid other)
        {
            return new LockChatFullJidComparer().Compare(this, other);
        }

        /// <summary>
        /// Escape node part of a JID
        /// </summary>
        /// <param name="node">the node value of a JID</param>
        /// <returns>the escaped node value</returns>        
        public static string EscapeNode(string node)
        {
            if (node == null)
                return null;

            var sb = new StringBuilder();
            for (int i = 0; i < node.Length; i++)
            {
                var c = node[i];
                switch (c)
                {
                    case ' ':
                        sb.Append("\\20");
                        continue;
                    case '"':
                        sb.Append("\\22");
                        continue;
                    case '&':
                        sb.Append("\\26");
                        continue;
                    case '\'':
                        sb.Append("\\27");
                        continue;
                    case '/':
                        sb.Append("\\2f");
                        continue;
                    case ':':
                        sb.Append("\\3a");
                        continue;
                    case '<':
                        sb.Append("\\3c");
                        continue;
                    case '>':
                        sb.Append("\\3e");
                        continue;
                    case '@':
                        sb.Append("\\40");
                        continue;
                    case '\\':
                        sb.Append("\\5c");
                        continue;

                }
                sb.Append(c);

            }
            return sb.ToString();
        }

        /// <summary>
        /// Un-Escape node part of a JID
        /// </summary>
        /// <param name="node">the node value of a JID</param>
        /// <returns>the Un-escaped node value</returns> 
        public static string UnescapeNode(string node)
        {
            if (node == null)
                return null;
            var sb = new StringBuilder();
            for (int i = 0; i < node.Length; i++)
            {
                var c = node[i];
                // A backslash needs two more characters to start an escape; one of no known code
                // is kept as it is.
                if (c == '\\' && i + 2 < node.Length)
                {
                    i++;
                    var c1 = node[i];
                    i++;
                    var c2 = node[i];

                    if (c1 == '2')
                    {
                        switch (c2)
                        {
                            case '0':
                                sb.Append(' ');
                                continue;
                            case '2':
                                sb.Append('\"');
                                continue;
                            case '6':
                                sb.Append('&');
                                continue;
                            case '7':
                                sb.Append('\'');
                                continue;
                            case 'f':
                                sb.Append('/');
                                continue;
                        }
                    }
                    if (c1 == '3')
                    {
                        switch (c2)
                        {
                            case 'a':
                                sb.Append(':');
                                continue;
                            case 'c':
                                sb.Append('<');
                                continue;
                            case 'e':
                                sb.Append('>');
                                continue;
                        }
                    }
                    if (c1 == '4')
                    {
                        if (c2 == '0')
                        {
                            sb.Append("@");
                            continue;
                        }
                    }
                    if (c1 == '5')
                    {
                        if (c2 == 'c')
                        {
                            sb.Append("\\");
                            continue;
                        }
                    }
                    sb.Append(c).Append(c1).Append(c2);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clones this object
        /// </summary>
        /// <returns>the copy</returns>
        public LockChatJid Clone()
        {
            // Shallow copy; strings are immutable, so the copy is independent in practice.
            return MemberwiseClone() as LockChatJid;
        }

    }
}
