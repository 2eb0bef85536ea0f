// Stand-in for Active Directory's System.DirectoryServices.AccountManagement, which Mono does not have.
// A domain is the text file "<domain>.accounts" beside this dll, one "user:password" a line;
// a domain with no such file is treated as a domain whose server can't be reached.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string[] accounts;

        public PrincipalContext(ContextType contextType, string name)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(PrincipalContext).Assembly.Location), name + ".accounts");
            if (!File.Exists(file))
            {
                throw new PrincipalServerDownException("The server could not be contacted: " + name);
            }
            accounts = File.ReadAllLines(file);
        }

        public bool ValidateCredentials(string userName, string password)
        {
            return accounts.Any(line => line.Trim().Equals(userName + ":" + password));
        }

        public void Dispose() { }
    }
}
