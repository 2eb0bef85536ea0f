// Stand-in for the GoogleAuthenticator package, which is not served here. It hands on to Otp.NET:
// RFC 6238 TOTP with SHA-1, 30-second steps and 6 digits, the key being the secret's UTF-8 bytes,
// accepting one step of drift either side.
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
        {
            Totp totp = new Totp(Encoding.UTF8.GetBytes(accountSecretKey));
            long timeStepMatched;
            return totp.VerifyTotp(twoFactorCodeFromClient, out timeStepMatched, new VerificationWindow(1, 1));
        }
    }
}
