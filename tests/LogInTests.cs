/*
 * Checks login through the shared host: the echo operations, and a successful login that creates
 * the user's four folders. It also covers the one-time-code path when the user has a secret in
 * tblUsersOTP, and refusals for a wrong password, user, key or domain.
 */
using System.IO;
using System.ServiceModel;
using System.Text;
using OtpNet;
using Xunit;

namespace WcfService1TestUploader.Tests
{
    [Collection("host")]
    public class LogInTests
    {
        private readonly HostFixture host;

        public LogInTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void EchoesValueAndDataContract()
        {
            Assert.Equal("You entered: 5", host.Client.GetData(5));
            Assert.Equal("textSuffix", host.Client.GetDataUsingDataContract(new CompositeType { BoolValue = true, StringValue = "text" }).StringValue);
            Assert.ThrowsAny<FaultException>(() => host.Client.GetDataUsingDataContract(null));
        }

        [Fact]
        public void AllowedUserLogsInAndGetsFolders()
        {
            host.LogIn();
            foreach (string folder in new[] { "strSourcePath", "strSyncPath", "strToCompress", "strToZipFiles" })
            {
                Assert.True(Directory.Exists(host.Folder(folder)), folder);
            }
            // getDSTPath is expected to return the strSourcePath setting, which ends in '/', plus
            // the user name and a backslash.
            Assert.Equal(host.GetAppSetting("strSourcePath") + HostFixture.User + "\\", host.Client.getDSTPath(host.AppKey));
        }

        [Fact]
        public void OtpCodeIsCheckedWhenUserHasSecret()
        {
            const string secret = "otp-secret-of-wdriveuser";
            host.Sql("insert into tblUsersOTP (userName, otpSecretCode) values (@userName, @otpSecretCode);", secret);
            try
            {
                // The code is computed from the secret's UTF-8 bytes, the same key the validator
                // derives.
                string code = new Totp(Encoding.UTF8.GetBytes(secret)).ComputeTotp();
                // Adding 500000 modulo 1000000 always yields a different six-digit code; 123456
                // gives 623456, and D6 pads short results.
                string wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");
                Assert.True(host.Client.AuthenticateUserAgainstActiveDirectory(host.AppKey, HostFixture.User, HostFixture.Password, code));
                Assert.False(host.Client.AuthenticateUserAgainstActiveDirectory(host.AppKey, HostFixture.User, HostFixture.Password, wrong));

                // With the table renamed the lookup fails, and the login is expected to be refused
                // rather than let through without a code.
                host.Sql("alter table tblUsersOTP rename to tblUsersOTPaside;", secret);
                try
                {
                    Assert.False(host.Client.AuthenticateUserAgainstActiveDirectory(host.AppKey, HostFixture.User, HostFixture.Password, ""));
                }
                finally
                {
                    // The table is renamed back before the outer finally deletes the row, so later
                    // tests find no secret and log in without a code.
                    host.Sql("alter table tblUsersOTPaside rename to tblUsersOTP;", secret);
                }
            }
            finally
            {
                host.Sql("delete from tblUsersOTP where userName = @userName and otpSecretCode = @otpSecretCode;", secret);
            }
        }

        [Fact]
        public void WrongPasswordUserKeyOrDomainIsRefused()
        {
            Assert.False(host.Client.AuthenticateUserAgainstActiveDirectory(host.AppKey, HostFixture.User, "wrong-password", ""));
            Assert.False(host.Client.AuthenticateUserAgainstActiveDirectory(host.AppKey, "otheruser", HostFixture.Password, ""));
            Assert.False(host.Client.AuthenticateUserAgainstActiveDirectory("wrong-key", HostFixture.User, HostFixture.Password, ""));
            // A second host whose LOGINDOMAIN names a domain with no accounts file; it runs on its
            // own port and folder and stops when the using block ends.
            using (HostFixture noAccounts = new HostFixture("NO-ACCOUNTS-FILE"))
            {
                Assert.False(noAccounts.Client.AuthenticateUserAgainstActiveDirectory(noAccounts.AppKey, HostFixture.User, HostFixture.Password, ""));
            }
        }
    }
}
