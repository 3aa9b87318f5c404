// Stand-in for the OtpSharp and Base32 libraries, which no package registry here serves.
// Only the members the project calls; the one-time-password and Base32 work is handed on to
// the served Otp.NET package.
using System;

namespace OtpSharp
{
    public enum OtpHashMode { Sha1, Sha256, Sha512 }

    /// <summary>
    /// TimeCorrection has no members here, unlike OtpSharp's, which carries a correction for the
    /// local clock's offset.
    /// </summary>
    public class TimeCorrection
    {
    }

    public class VerificationWindow
    {
        public VerificationWindow(int previous, int future)
        {
            Previous = previous;
            Future = future;
        }

        public int Previous { get; }
        public int Future { get; }
    }

    public static class KeyGeneration
    {
        public static byte[] GenerateRandomKey(int length)
        {
            return OtpNet.KeyGeneration.GenerateRandomKey(length);
        }
    }

    public static class KeyUrl
    {
        public static string GetTotpUrl(byte[] key, string user, int step, OtpHashMode mode, int totpSize)
        {
            return new OtpNet.OtpUri(OtpNet.OtpType.Totp, key, user, null, ToOtpNet(mode), totpSize, step).ToString();
        }

        internal static OtpNet.OtpHashMode ToOtpNet(OtpHashMode mode)
        {
            return mode == OtpHashMode.Sha256 ? OtpNet.OtpHashMode.Sha256
                : mode == OtpHashMode.Sha512 ? OtpNet.OtpHashMode.Sha512 : OtpNet.OtpHashMode.Sha1;
        }
    }

    public class Totp
    {
        private readonly OtpNet.Totp _totp;

        public Totp(byte[] secretKey, int step, OtpHashMode mode, int totpSize, TimeCorrection timeCorrection)
        {
            // The timeCorrection argument is ignored, so codes are checked against the uncorrected
            // local clock, while OtpSharp's Totp applies that correction.
            _totp = new OtpNet.Totp(secretKey, step, KeyUrl.ToOtpNet(mode), totpSize);
        }

        public bool VerifyTotp(string totp, out long timeStepMatched, VerificationWindow window)
        {
            return _totp.VerifyTotp(totp, out timeStepMatched, new OtpNet.VerificationWindow(window.Previous, window.Future));
        }
    }
}

namespace Base32
{
    public static class Base32Encoder
    {
        public static string Encode(byte[] data)
        {
            return OtpNet.Base32Encoding.ToString(data);
        }

        public static byte[] Decode(string data)
        {
            return OtpNet.Base32Encoding.ToBytes(data);
        }
    }
}
