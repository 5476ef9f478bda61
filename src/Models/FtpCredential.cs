/*
 * Holds FTP login details, which are empty strings by default or are read from the user-info part
 * of a URI.
 */
using System;

namespace Agilent.RedCargo.Connectivity.Agent.Models
{
    class FtpCredential
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public FtpCredential()
        {
            Username = String.Empty;
            Password = String.Empty;
        }
        public FtpCredential(Uri uri)
        {
            Username = String.Empty;
            Password = String.Empty;
            if (!String.IsNullOrWhiteSpace(uri.UserInfo))
            {
                // Only text containing a colon sets the credentials. "user:pw" sets both, "user"
                // alone leaves both empty, and any text after a second colon is dropped.
                string[] usernameAndPassword = uri.UserInfo.Split(':');

                if (usernameAndPassword.Length > 1)
                {
                    Username = usernameAndPassword[0];
                    Password = usernameAndPassword[1];
                }
            }
        }
    }
}
