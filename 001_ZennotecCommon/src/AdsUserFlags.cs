namespace Zennotec.Common
{
    /// <summary>
    /// userAccountControl flags.
    /// </summary>
    public static class AdsUserFlags
    {
        public const int NormalAccount = 0x200;
    }
}
