using System.Security.Cryptography;
using System.Text;

namespace Zennotec.Common
{
    /// <summary>
    /// Makes a random password of at least the minimum length with lower and upper case letters,
    /// digits and special characters.
    /// </summary>
    public class RandomPasswordGenerator
    {
        private static readonly string[] CharacterSets = { "abcdefghijkmnopqrstuvwxyz", "ABCDEFGHJKLMNPQRSTUVWXYZ", "23456789", "!@#$%&*?" };
        private readonly int _length;

        public RandomPasswordGenerator(int minLength)
        {
            _length = minLength < 8 ? 8 : minLength;
        }

        public string GenerateRandomPassword()
        {
            var password = new StringBuilder();
            using (var random = new RNGCryptoServiceProvider())
            {
                for (int i = 0; i < _length; i++)
                {
                    // One of each set first, then any set.
                    var set = CharacterSets[i < CharacterSets.Length ? i : Next(random, CharacterSets.Length)];
                    password.Insert(Next(random, password.Length + 1), set[Next(random, set.Length)]);
                }
            }
            return password.ToString();
        }

        private static int Next(RNGCryptoServiceProvider random, int max)
        {
            var bytes = new byte[4];
            random.GetBytes(bytes);
            return (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)max);
        }
    }
}
