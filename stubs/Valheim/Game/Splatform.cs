// Stand-in for Valheim's Splatform types (Platform, PlatformUserID): a platform name and the
// user's id on it, written as "Platform_id" (e.g. "Steam_76561198000000001").
using System;

namespace Splatform
{
    public readonly struct Platform : IEquatable<Platform>
    {
        private readonly string m_platformString;

        public Platform(string platformString)
        {
            m_platformString = platformString ?? "";
        }

        public bool IsValid => !string.IsNullOrEmpty(m_platformString);

        public bool Equals(Platform other) => string.Equals(m_platformString ?? "", other.m_platformString ?? "", StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is Platform other && Equals(other);

        public override int GetHashCode() => (m_platformString ?? "").GetHashCode();

        public override string ToString() => m_platformString ?? "";

        public static bool operator ==(Platform a, Platform b) => a.Equals(b);

        public static bool operator !=(Platform a, Platform b) => !a.Equals(b);
    }

    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID ?? "";
        }

        // Parses "Platform_userId"; text without '_' is taken as a user id on no platform.
        public PlatformUserID(string platformAndUserID)
        {
            platformAndUserID ??= "";
            int split = platformAndUserID.IndexOf('_');
            if (split < 0)
            {
                m_platform = new Platform("");
                m_userID = platformAndUserID;
            }
            else
            {
                m_platform = new Platform(platformAndUserID.Substring(0, split));
                m_userID = platformAndUserID.Substring(split + 1);
            }
        }

        public bool IsValid => m_platform.IsValid && !string.IsNullOrEmpty(m_userID);

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && string.Equals(m_userID ?? "", other.m_userID ?? "", StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID ?? "");

        public override string ToString() => m_platform.IsValid ? m_platform + "_" + m_userID : m_userID ?? "";

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);

        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
    }
}
