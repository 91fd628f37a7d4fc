using System.Collections.Generic;

namespace Bretaheim.Data;

// The return from death on the IBM screen: the judgement told in the dark, then Lord British's
// words for the player's karma. ResurrectionStage plays the same lines on a stage in the world.
public class ResurrectionScene
{
    /// <summary>The overlay's lines before Lord British speaks, with the ticks each stays alone.</summary>
    public static readonly (int Dg, int Ticks)[] Judgement =
    {
        (28898, 58), (28936, 42), (28962, 58), (29010, 50), (29042, 58), (29086, 40),
    };
    public const int SRaised = 29132, SReturn = 29162;

    public readonly CutScene View = new CutScene();
    readonly DataOvl ovl;
    readonly byte[] karmaDat;
    readonly int karma;

    public ResurrectionScene(DataOvl ovl, byte[] karmaDat, int karma)
    {
        this.ovl = ovl;
        this.karmaDat = karmaDat;
        this.karma = karma;
    }

    /// <summary>
    /// KARMA.DAT is a run of NUL-ended texts, lowest karma first; karma 0..99 is cut into as many
    /// equal bands as there are texts. No text gives "".
    /// </summary>
    public static string KarmaText(DataOvl ovl, byte[] karmaDat, int karma)
    {
        var texts = new List<byte[]>();
        for (int at = 0; at < karmaDat.Length; )
        {
            byte[] t = Screen.TextAt(karmaDat, at);
            at += t.Length + 1;
            // Runs of NULs between texts make no empty text.
            if (t.Length > 0) texts.Add(t);
        }
        if (texts.Count == 0) return "";
        return Screen.Plain(texts[Karma.Clamp(karma) * texts.Count / (Karma.Max + 1)]).Trim();
    }

    public IEnumerable<Beat> Run()
    {
        View.Dark = true;
        foreach ((int dg, int ticks) in Judgement)
        {
            View.Print(ovl.CStr(dg));
            yield return Beat.Wait(ticks);
        }
        View.Print("\n\"" + KarmaText(ovl, karmaDat, karma) + "\"\n\n");
        yield return Beat.Key;
        View.Print(ovl.CStr(SRaised));
        yield return Beat.Wait(40);
        View.Print(ovl.CStr(SReturn));
        yield return Beat.Key;
    }
}
