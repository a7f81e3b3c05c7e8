// Stand-in for the Google.Authenticator package (not served here): time-based one-time codes,
// computed by the Otp.NET package (6 digits, 30-second steps).
using System;
using System.Text;
using OtpNet;

namespace Google.Authenticator
{
    public class TwoFactorAuthenticator
    {
        /// <summary>Steps accepted either side of now: the 5 minutes the code's SMS text promises.</summary>
        private const int DriftSteps = 10;

        private static Totp fnTotp(string strSecret, bool bSecretIsBase32)
        {
            return new Totp(bSecretIsBase32 ? Base32Encoding.ToBytes(strSecret) : Encoding.UTF8.GetBytes(strSecret));
        }

        public string GetCurrentPIN(string strSecret, bool bSecretIsBase32)
        {
            return fnTotp(strSecret, bSecretIsBase32).ComputeTotp();
        }

        public bool ValidateTwoFactorPIN(string strSecret, string strPin, bool bSecretIsBase32)
        {
            long nStep;
            return !string.IsNullOrEmpty(strPin) && fnTotp(strSecret, bSecretIsBase32).VerifyTotp(strPin.Trim(), out nStep, new VerificationWindow(DriftSteps, DriftSteps));
        }
    }
}
