/*
 * Handles second-factor codes. It creates a random 20-byte secret for authenticator apps, returned
 * in Base32 together with a TOTP setup URL. It checks stored keys and entered six-digit SHA-1
 * codes with 30-second steps. It can also text a random six-digit code through Twilio and return
 * it so the caller can compare. No state is kept between calls.
 */
using System;
using OtpSharp;
using Base32;
using System.Security.Cryptography;
using System.Text;
using Twilio;
using Twilio.Types;
using Twilio.Rest.Api.V2010.Account;

namespace Zennotec.Common
{
    public class TwoFactorAuthentication
    {
        private const int KEY_BYTE_LENGTH = 20;
        private const int TOTP_PERIOD = 30;
        private const int TOTP_DIGITS = 6;

        public TwoFactorAuthentication()
        {
        }

        public string GetAuthenticatorSecretKey(string userName, string issuer, out string barcodeUrl)
        {

            byte[] secretBytes = KeyGeneration.GenerateRandomKey(KEY_BYTE_LENGTH);
            // The issuer is appended URL-escaped after the TOTP URL that the library builds.
            barcodeUrl = KeyUrl.GetTotpUrl(secretBytes, userName, TOTP_PERIOD, OtpHashMode.Sha1, TOTP_DIGITS) + "&issuer=" + Uri.EscapeDataString(issuer);

            return Base32Encoder.Encode(secretBytes);
            
        } 

        public bool IsAuthenticatorKeyValid(string secretKey)
        {
            try
            {
                // A key counts as valid when Base32 decoding does not throw. The decoded bytes are
                // discarded.
                Base32Encoder.Decode(secretKey);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool IsAuthenticatorCodeValid(string userSecretKey, string code)
        {
            // An invalid key makes this throw, so callers should check it with
            // IsAuthenticatorKeyValid first.
            var secretBytes = Base32Encoder.Decode(userSecretKey);

            long matchedWindowStep;
            var totp = new Totp(secretBytes, TOTP_PERIOD, OtpHashMode.Sha1, TOTP_DIGITS, null);
            // The window accepts a code from up to two steps before or after the current one,
            // which is about 60 seconds either way.
            return totp.VerifyTotp(code, out matchedWindowStep, new VerificationWindow(2, 2));
        }

        /// <summary>
        /// Returns the code sent, for the caller to check the one the user enters.
        /// </summary>
        public string SendTwilioSms(string toPhoneNumber, string messageBody)
        {
            var accountSid = "YOUR_TWILIO_ACCOUNT_SID";
            var authToken = "YOUR_TWILIO_AUTH_TOKEN";

            TwilioClient.Init(accountSid, authToken);

            int number;
            using (var rng = new RNGCryptoServiceProvider())
            {
                var randomBytes = new byte[4];
                rng.GetBytes(randomBytes);
                // The remainder is 0 to 899998, so the code ranges from 100000 to 999998 and
                // always has six digits.
                number = 100000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 899999);
            }

            MessageResource.Create(
                body: messageBody + number.ToString(),
                from: new PhoneNumber("+15555550100"),
                to: new PhoneNumber(toPhoneNumber)
            );

            return number.ToString();

        }
    }
}
