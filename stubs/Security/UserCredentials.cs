// Stand-in for the sign-in library (IxmeZo.Mseries.Security), a host these machines lack.
// The caller puts a UserCredentials in its call context as "UserCredentials"; it travels with each remoting call.
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.Security
{
    [Serializable]
    public class UserCredentials : ILogicalThreadAffinative
    {
        private string m_userName;
        private string[] m_roles;

        public UserCredentials(string userName, params string[] roles)
        {
            m_userName = userName;
            m_roles = roles;
        }

        /// <summary>True when the user holds the role; throws NotInRoleException when not.</summary>
        public bool IsInRole(string role)
        {
            foreach (string r in m_roles)
            {
                if (string.Equals(r, role, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            throw new NotInRoleException(m_userName + " is not in the role " + role + ".");
        }

        /// <summary>No Windows tokens here: the service goes on as its own user.</summary>
        public void Impersonate()
        {
        }
    }

    [Serializable]
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
        protected AuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class NotInRoleException : Exception
    {
        public NotInRoleException(string message) : base(message) { }
        protected NotInRoleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
