using System;

namespace Bretaheim.Data
{
    /// <summary>Being raised by Lord British after death.</summary>
    public static class Resurrection
    {
        /// <summary>The Avatar keeps experience by karma (<see cref="Magic.ExperienceAfterResurrection"/>); levels
        /// the kept experience no longer reaches are lost.</summary>
        public static void Raise(Avatar avatar, int karma)
        {
            avatar.Experience = Magic.ExperienceAfterResurrection(avatar.Experience, karma);
            avatar.Level = Math.Min(avatar.Level, Avatar.LevelFor(avatar.Experience));
        }

        /// <summary>The stored karma after the raising: kept as it was (within 0–99).</summary>
        public static int KarmaAfter(int karma) => Karma.Clamp(karma);
    }
}
