/*
 * Reads settlement data. Melody tracks progress through a 13-note tune taken from the overlay.
 * NpcFile splits a fixed-size file into eight settlements of 32 NPC records. Each record pairs an
 * NpcSchedule of three places and four switch hours with type and dialog bytes, which
 * SettlementNpc turns into tile, creature, conversation, shop and guard tests.
 */
using System;

namespace Bretaheim.Data
{
    public class Melody
    {
        private const int Notes = 0x275A, Length = 13, Frequencies = 0x2746;
        private int pos;
        private readonly byte[] tune = new byte[Length];

        public Melody(DataOvl ovl)
        {
            for (int i = 0; i < Length; i++) tune[i] = ovl.U8(Notes + i);
        }

        /// <summary>
        /// Note values are joined as decimal digits with no separator.
        /// </summary>
        public string Tune => string.Concat(Array.ConvertAll(tune, n => n.ToString()));

        public static int Frequency(DataOvl ovl, int n) => ovl.U16(Frequencies + 2 * n);

        /// <summary>
        /// Returns true only when a correct 13th note completes the tune, and then the position
        /// starts over.
        /// </summary>
        public bool Play(int n)
        {
            if (tune[pos] == n)
            {
                if (++pos < Length) return false;
                pos = 0;
                return true;
            }
            // On a wrong note, two fixed cases resume at position 3 or 2 instead of restarting.
            // Otherwise a note equal to the first counts as position 1.
            pos = pos == 10 && n == 8 ? 3
                  : pos == 11 && n == 7 ? 2
                  : (n == tune[0] ? 1 : 0);
            return false;
        }
    }

    public class NpcSchedule
    {
        public byte[] Ai = new byte[3], X = new byte[3], Y = new byte[3];
        public sbyte[] Z = new sbyte[3];
        public byte[] Times = new byte[4];

        public int PlaceAt(int hour)
        {
            // Byte subtraction wraps, giving the hours since each switch time modulo 256: hour 3
            // and time 22 give 237. The smallest value therefore marks the most recently passed
            // time.
            byte second = (byte)(hour - Times[1]);
            byte first = (byte)(hour - Times[0]);
            byte fourth = (byte)(hour - Times[3]);
            byte third = (byte)(hour - Times[2]);

            byte best = first;
            int s = second < first ? 1 : 0;
            if (second < best) best = second;
            if (third < best) { s = 2; best = third; }
            // Times 0, 1 and 2 select places 0, 1 and 2, and time 3 selects place 1 again. Ties
            // keep the earlier choice.
            if (fourth < best) s = 1;
            return s;
        }
    }

    public class SettlementNpc
    {
        public int Slot;
        public NpcSchedule Schedule;
        public byte Type;
        public byte Dialog;

        public bool Exists => Type != 0 || Dialog != 0;
        public int Tile => 256 + Type;
        /// <summary>
        /// Types below 64 are not creatures. From 64 on, each group of four types shares one
        /// creature, so type 72 is creature 2.
        /// </summary>
        public int CreatureType => Type < 64 ? -1 : (Type - 64) >> 2;

        public bool HasConversation => Dialog > 0 && Dialog < 128;
        public bool IsShopkeeper => Dialog >= 129 && Dialog <= 136;
        public bool IsGuard => Dialog == 255;
        /// <summary>
        /// Shopkeeper dialog codes 129 to 136 map to trades 0 to 7.
        /// </summary>
        public ShopTrade Trade => (ShopTrade)(Dialog - 129);
    }

    public class NpcFile
    {
        public const int Settlements = 8, NpcsPerSettlement = 32;
        /// <summary>
        /// Each settlement block is 576 bytes: 32 records of 16 bytes, then 32 type bytes at 512
        /// and 32 dialog bytes at 544.
        /// </summary>
        private const int BlockSize = 9 * 64;
        private readonly SettlementNpc[][] npcs = new SettlementNpc[Settlements][];

        public NpcFile(byte[] data)
        {
            if (data.Length != Settlements * BlockSize)
                throw new U5FormatException($".NPC file has {data.Length} bytes, expected {Settlements * BlockSize}");
            for (int s = 0; s < Settlements; s++)
            {
                int block = s * BlockSize;
                npcs[s] = new SettlementNpc[NpcsPerSettlement];
                for (int i = 0; i < NpcsPerSettlement; i++)
                {
                    // A record holds three each of AI, X, Y and signed Z bytes, one per place,
                    // followed by four time bytes.
                    int o = block + i * 16;
                    var schedule = new NpcSchedule();
                    for (int part = 0; part < 3; part++)
                    {
                        schedule.Ai[part] = data[o + part];
                        schedule.X[part] = data[o + 3 + part];
                        schedule.Y[part] = data[o + 6 + part];
                        schedule.Z[part] = (sbyte)data[o + 9 + part];
                    }
                    for (int part = 0; part < 4; part++) schedule.Times[part] = data[o + 12 + part];
                    npcs[s][i] = new SettlementNpc
                    {
                        Slot = i,
                        Schedule = schedule,
                        Type = data[block + 512 + i],
                        Dialog = data[block + 544 + i],
                    };
                }
            }
        }

        public SettlementNpc[] Settlement(int slot) => npcs[slot];
    }
}
