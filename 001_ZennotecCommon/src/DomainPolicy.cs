using System;
using System.DirectoryServices;

namespace Zennotec.Common
{
    /// <summary>
    /// The domain's password and lockout policy, read from the domain root.
    /// </summary>
    public class DomainPolicy
    {
        public DomainPolicy(DirectoryEntry domainRoot)
        {
            MaxPasswordAge = GetInterval(domainRoot.Properties["maxPwdAge"].Value);
            LockoutDuration = GetInterval(domainRoot.Properties["lockoutDuration"].Value);
        }

        // TimeSpan.MaxValue: passwords never expire.
        public TimeSpan MaxPasswordAge { get; }

        // TimeSpan.MaxValue: locked until an administrator unlocks.
        public TimeSpan LockoutDuration { get; }

        // The directory keeps these as negative 100-nanosecond intervals; 0 or the smallest value
        // means forever.
        private static TimeSpan GetInterval(object value)
        {
            long ticks = value == null ? 0 : Convert.ToInt64(value);
            if (ticks == 0 || ticks == long.MinValue)
            {
                return TimeSpan.MaxValue;
            }
            return TimeSpan.FromTicks(Math.Abs(ticks));
        }
    }
}
