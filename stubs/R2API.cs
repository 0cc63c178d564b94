// Stand-in for R2API, the game's shared modding API: language overlays over the game's token
// table, and the network compatibility attribute. Written from the mod's calls.
using System;
using System.Collections.Generic;

namespace R2API
{
    public static class LanguageAPI
    {
        /// <summary>Overlays still in place, oldest first.</summary>
        private static readonly List<LanguageOverlay> overlays = new List<LanguageOverlay>();

        public static LanguageOverlay AddOverlay(string key, string value)
        {
            var overlay = new LanguageOverlay(key, value);
            overlays.Add(overlay);
            return overlay;
        }

        /// <summary>Read by the game's language table: the newest overlay of a token wins over its base text.</summary>
        internal static bool TryGetOverlay(string token, out string text)
        {
            for (int i = overlays.Count - 1; i >= 0; i--)
            {
                if (overlays[i].Token == token)
                {
                    text = overlays[i].Text;
                    return true;
                }
            }

            text = null;
            return false;
        }

        public class LanguageOverlay
        {
            internal LanguageOverlay(string token, string text)
            {
                Token = token;
                Text = text;
            }

            internal string Token { get; }
            internal string Text { get; }

            public void Remove() => overlays.Remove(this);
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion,
    }

    /// <summary>Declares whether every player of a multiplayer game needs the mod, and in which version.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibilityLevel = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibilityLevel;
            VersionStrictness = versionStrictness;
        }

        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
    }
}
