using System.Collections;
using System.Collections.Generic;
using Bretaheim.Data;
using UnityEngine;

namespace Bretaheim.WorldGen {
  /// <summary>
  /// A harpsichord. The player types a row of digits and each one plays a
  /// plucked note. When the notes complete the melody, every tune wall within
  /// reach opens, or shuts again.
  /// </summary>
  public class Harpsichord : MonoBehaviour, Hoverable, Interactable, TextReceiver {
    /// <summary>
    /// A wall counts as in reach only when its centre lies under 40 metres from this harpsichord; a
    /// wall farther off keeps its state.
    /// </summary>
    private const float Reach = 40f;
    private const float NoteGap = 0.32f;

    // the melody being listened for, shared by every harpsichord
    private static Melody melody;
    /// <summary>
    /// Set for the whole of a tune, so that a second Interact or SetText cannot start another
    /// coroutine over it.
    /// </summary>
    private bool playing;
    private AudioSource source;

    void Awake() {
      // the piece is an instrument, not a crafting station
      CraftingStation station = GetComponent<CraftingStation>();
      if (station != null) Destroy(station);
    }

    public string GetHoverText() =>
        Localization.instance.Localize("Harpsichord\n[<color=yellow><b>$KEY_Use</b></color>] Play");

    public string GetHoverName() => "Harpsichord";

    public float GetHoverOffset() => 1.0f;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // only the local player may play, on a single press, and not while a tune
    // is still sounding
    public bool Interact(Humanoid user, bool hold, bool alt) {
      // Returning false leaves the press to the game; true means the text box was asked for, even
      // if TextInput has no instance.
      if (hold || !(user is Player me) || me != Player.m_localPlayer || playing) return false;
      TextInput.instance?.RequestText(this, "Play the harpsichord (keys 1 to 9)", 40);
      return true;
    }

    public string GetText() => "";

    // every digit typed is a key; anything else is ignored
    public void SetText(string text) {
      var keys = new List<int>();
      text = text ?? "";
      for (int i = 0; i < text.Length; i++) {
        char c = text[i];
        if (c >= '0' && c <= '9') keys.Add(c - '0');
      }
      // A text with no digits plays nothing, and text sent while a tune still sounds is dropped
      // rather than queued.
      if (keys.Count > 0 && !playing) StartCoroutine(Play(keys));
    }

    private IEnumerator Play(List<int> keys) {
      playing = true;
      // the melody is built once and kept
      melody = melody ?? new Melody(Plugin.U5.Ovl);
      if (source == null) {
        source = gameObject.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.maxDistance = 30f;
        source.rolloffMode = AudioRolloffMode.Linear;
      }
      foreach (int key in keys) {
        source.PlayOneShot(Note(key), 0.6f);
        // The note is counted before the pause, but the walls move only after the gap, so the
        // closing note is heard first.
        bool done = melody.Play(key);
        yield return new WaitForSeconds(NoteGap);
        if (done) Toggle();
      }
      playing = false;
    }

    // the tune walls within reach flip together: all open or all shut, as the
    // first one was not, with a camera shake and the stone door's sound
    private void Toggle() {
      var walls = new List<TuneWall>();
      foreach (TuneWall w in TuneWall.All)
        if (w != null && Vector3.Distance(w.transform.position, transform.position) < Reach) walls.Add(w);
      // With no wall in reach a completed melody does nothing at all, with no shake and no sound.
      if (walls.Count == 0) return;
      // The first wall found decides for all, so walls left out of step are brought into line by
      // the toggle.
      bool open = !walls[0].Open;
      foreach (TuneWall w in walls) w.Set(open);
      GameCamera.instance?.AddShake(transform.position, 50f, 4f);
      GameObject quake = ZNetScene.instance?.GetPrefab("sfx_stonedoor_sliding_open");
      if (quake != null) Object.Instantiate(quake, walls[0].transform.position, Quaternion.identity);
      Plugin.Log.LogInfo($"Harpsichord: the melody {(open ? "opens" : "shuts")} the wall ({walls.Count} bricks)");
    }

    // a harpsichord note: a plucked sine with its overtones dying — made once
    // a key and kept
    private static readonly Dictionary<int, AudioClip> notes =
        new Dictionary<int, AudioClip>();

    private static AudioClip Note(int n) {
      if (notes.TryGetValue(n, out AudioClip clip)) return clip;
      // The pitch comes from the same table the melody uses, dropped three octaves by the division
      // by 8.
      float freq = Melody.Frequency(Plugin.U5.Ovl, n) / 8f;
      // 39690 samples at 44100 per second is 0.9 seconds.
      const int length = 39690;                         // 0.9 s
      var data = new float[length];
      for (int i = 0; i < length; i++) {
        float t = i / 44100f;
        float s = 0f;
        for (int h = 1; h <= 7; h++)
          s += Mathf.Sin(2 * Mathf.PI * freq * h * t) / h * Mathf.Exp(-t * (3f + h));
        // Over the first 1/400 s, about 110 samples, the sound ramps up from silence so that it
        // begins without a click.
        data[i] = s * 0.35f * Mathf.Min(1f, t * 400f);  // the pluck's little attack
      }
      clip = AudioClip.Create($"u5_note_{n}", length, 1, 44100, false);
      clip.SetData(data, 0);
      return notes[n] = clip;
    }
  }

  /// <summary>
  /// A wall that a melody opens and shuts. Whether it is open is a flag on its
  /// ZDO; the one who opens it hides its renderers and colliders at once, and a
  /// check every half second keeps every client in line with the flag.
  /// </summary>
  public class TuneWall : MonoBehaviour {
    public const string OpenKey = "u5_tune_open";

    public static readonly List<TuneWall> All = new List<TuneWall>();

    private ZNetView nview;
    private Renderer[] renderers;
    private Collider[] colliders;
    /// <summary>
    /// Null until the first Show, so that the first call always applies, whatever the renderers
    /// were set to.
    /// </summary>
    private bool? shown;
    private float checkAt;

    public bool Open => nview?.GetZDO()?.GetBool(OpenKey, false) ?? false;

    void Awake() {
      nview = GetComponent<ZNetView>();
      renderers = GetComponentsInChildren<Renderer>(true);
      colliders = GetComponentsInChildren<Collider>(true);
      All.Add(this);
    }

    void OnDestroy() => All.Remove(this);

    public void Set(bool open) {
      if (nview?.GetZDO() == null) return;
      // Ownership is claimed before the ZDO is written; the renderers are hidden at once, without
      // waiting for the half-second check.
      nview.ClaimOwnership();
      nview.GetZDO().Set(OpenKey, open);
      Show(!open);
    }

    void Update() {
      if (Time.time < checkAt) return;
      checkAt = Time.time + 0.5f;
      // The half-second check follows the ZDO flag, on whichever client set it and on every other.
      if (nview?.GetZDO() != null) Show(!Open);
    }

    // renderers and colliders both: a wall best seen through would otherwise be
    // walked into
    private void Show(bool on) {
      // Renderers and colliders are only touched when the state changes, not on every check.
      if (shown == on) return;
      shown = on;
      foreach (var r in renderers) if (r != null) r.enabled = on;
      foreach (var c in colliders) if (c != null) c.enabled = on;
    }
  }
}
