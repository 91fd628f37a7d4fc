/*
 * Synthesises a short lute piece as mono float samples at 44100 Hz using plucked-string delay
 * lines. Melody notes are plucked back to back, and each chord's three notes are plucked one beat
 * apart starting after the first beat. The mix is then scaled so its peak is 0.8, and the fixed
 * seed makes every call return the same samples.
 */
using System;
using System.Linq;

namespace Bretaheim.Data
{
    public static class Lute
    {
        public const int Rate = 44100;
        public const float Beat = 0.5f;

        private static int[] Am => new[] { 45, 52, 57 };
        private static int[] C => new[] { 48, 55, 60 };
        private static int[] G => new[] { 43, 50, 55 };
        private static int[] Em => new[] { 40, 47, 52 };
        private static int[] E => new[] { 40, 47, 56 };
        private static readonly (int note, float beats)[] Tune =
        {
            (69,1),(72,2),(74,1),(76,1.5f),(77,.5f),(76,1),(74,2),(71,1),(67,1.5f),(69,.5f),(71,1),(72,2),
            (69,1),(69,1.5f),(68,.5f),(69,1),(71,2),(68,1),(64,2),
            (69,1),(72,2),(74,1),(76,1.5f),(77,.5f),(76,1),(74,2),(71,1),(67,1.5f),(69,.5f),(71,1),(72,1.5f),(71,.5f),(69,1),(68,1.5f),(66,.5f),(68,1),
            (69,3),(69,3)
        };
        private static readonly int[][] Chords = { Am, C, G, Em, Am, E, E, Am, Am, C, G, Em, Am, E, Am, Am };

        public static float[] Play()
        {
            var random = new Random(0x62C);
            // The buffer is sized for the last chord note plus its ring-out: (1 + 48) * 0.5 + 2.5
            // = 27 seconds, or 1,190,700 samples.
            var buffer = new float[(int)(((1 + Chords.Length * 3) * Beat + 2.5f) * Rate)];
            float at = 0;
            foreach (var (note, beats) in Tune) { Pluck(buffer, at, note, 0.55f, 0.6f, random); at += beats * Beat; }
            for (int c = 0; c < Chords.Length; c++)
                for (int n = 0; n < 3; n++)
                    Pluck(buffer, (1 + c * 3 + n) * Beat, Chords[c][n], n == 0 ? 0.4f : 0.25f, 0.35f, random);
            float peak = 0;
            foreach (var v in buffer) peak = Math.Max(peak, Math.Abs(v));
            if (peak > 0) for (int i = 0; i < buffer.Length; i++) buffer[i] *= 0.8f / peak;
            return buffer;
        }

        private static void Pluck(float[] into, float at, int note, float volume, float brightness, Random random)
        {
            // Notes use the MIDI scale, where 69 is 440 Hz. The period is samples per cycle, so
            // 44100 / 440 rounds to 100.
            double hz = 440.0 * Math.Pow(2, (note - 69) / 12.0);
            int period = Math.Max(2, (int)Math.Round(Rate / hz));
            var line = new float[period];
            float lp = 0;
            // The line starts as one-pole low-passed noise, and a lower brightness gives a duller
            // attack.
            for (int i = 0; i < period; i++) { lp += brightness * ((float)(random.NextDouble() * 2 - 1) - lp); line[i] = lp; }
            int start = (int)(at * Rate);
            int length = Math.Min(into.Length - start, (int)(2.2 * Rate));
            double decay = Math.Max(1.0, 1.8 - 0.0012 * hz);
            // Each line sample is scaled once per period, so after hz * decay periods, which is
            // decay seconds, the level has fallen to 0.001. A 440 Hz note gets a decay of 1.272 s,
            // and notes above about 667 Hz use 1 s.
            float feedback = (float)Math.Exp(Math.Log(0.001) / (hz * decay));
            for (int i = 0, head = 0; i < length; i++)
            {
                int next = (head + 1) % period;
                float v = line[head];
                line[head] = feedback * 0.5f * (line[head] + line[next]);
                head = next;
                // A 40-sample fade-in and a 0.2 s fade-out soften both ends. A start past the
                // buffer end makes length negative, so the loop does not run.
                float env = Math.Min(1f, i / 40f) * Math.Min(1f, (length - i) / (Rate * 0.2f));
                into[start + i] += v * volume * env;
            }
        }

        /// <summary>
        /// For this tune the beats sum to 49, which gives 24.5 seconds.
        /// </summary>
        public static float Length => Tune.Sum(t => t.beats) * Beat;
    }
}
