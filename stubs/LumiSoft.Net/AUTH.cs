// Replacement for LumiSoft.Net (not served): SASL PLAIN and LOGIN server mechanisms.
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// Server side of the SASL PLAIN and LOGIN exchanges: each Continue call takes one decoded
    /// client response and returns the next challenge. Once the credentials are in, Complete raises
    /// the Authenticate event and records its verdict.
    /// </summary>
    public class AUTH_e_Authenticate : EventArgs
    {
        internal AUTH_e_Authenticate(string authorizationID, string userName, string password)
        {
            AuthorizationID = authorizationID; UserName = userName; Password = password;
        }
        public string AuthorizationID { get; }
        public string UserName { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }

    public abstract class AUTH_SASL_ServerMechanism
    {
        public abstract string Name { get; }
        public bool IsCompleted { get; protected set; }
        public bool IsAuthenticated { get; protected set; }
        public string UserName { get; protected set; }
        /// <summary>Takes the client's decoded response, returns the server's next challenge.</summary>
        public abstract byte[] Continue(byte[] clientResponse);
        public abstract void Reset();

        /// <summary>Raises the handler and completes the exchange with its verdict.</summary>
        internal void Complete(EventHandler<AUTH_e_Authenticate> handler, string authorizationID, string userName, string password)
        {
            AUTH_e_Authenticate e = new AUTH_e_Authenticate(authorizationID, userName, password);
            handler?.Invoke(this, e);
            UserName = userName;
            IsAuthenticated = e.IsAuthenticated;
            IsCompleted = true;
        }
    }

    public class AUTH_SASL_ServerMechanism_Plain : AUTH_SASL_ServerMechanism
    {
        private bool m_ChallengeSent;

        /// <summary>
        /// requireSSL is ignored in this stub, so the mechanism never asks for a secure connection,
        /// unlike LumiSoft.Net, which keeps the argument as RequireSSL.
        /// </summary>
        public AUTH_SASL_ServerMechanism_Plain(bool requireSSL) { }
        public event EventHandler<AUTH_e_Authenticate> Authenticate;
        public override string Name => "PLAIN";

        public override byte[] Continue(byte[] clientResponse)
        {
            if ((clientResponse == null || clientResponse.Length == 0) && !m_ChallengeSent)
            {
                m_ChallengeSent = true;
                return Array.Empty<byte>();
            }
            // authzid NUL authcid NUL passwd
            string[] parts = Encoding.UTF8.GetString(clientResponse ?? Array.Empty<byte>()).Split('\0');
            if (parts.Length == 3)
            {
                Complete(Authenticate, parts[0], parts[1], parts[2]);
            }
            else
            {
                IsCompleted = true;
            }
            return null;
        }

        public override void Reset()
        {
            m_ChallengeSent = false;
            IsCompleted = IsAuthenticated = false;
            UserName = null;
        }
    }

    public class AUTH_SASL_ServerMechanism_Login : AUTH_SASL_ServerMechanism
    {
        private int m_Step;
        private string m_User;

        public AUTH_SASL_ServerMechanism_Login(bool requireSSL) { }
        public event EventHandler<AUTH_e_Authenticate> Authenticate;
        public override string Name => "LOGIN";

        public override byte[] Continue(byte[] clientResponse)
        {
            string text = Encoding.UTF8.GetString(clientResponse ?? Array.Empty<byte>());
            // A user name may come as the initial response of AUTH LOGIN.
            if (m_Step == 0 && text.Length == 0)
            {
                m_Step = 1;
                return Encoding.ASCII.GetBytes("Username:");
            }
            if (m_Step <= 1)
            {
                m_User = text;
                m_Step = 2;
                return Encoding.ASCII.GetBytes("Password:");
            }
            Complete(Authenticate, "", m_User, text);
            return null;
        }

        public override void Reset()
        {
            m_Step = 0;
            m_User = null;
            IsCompleted = IsAuthenticated = false;
            UserName = null;
        }
    }
}
