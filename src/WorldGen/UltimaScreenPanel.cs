using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using Bretaheim.Data;
using UnityEngine;
using UnityEngine.UI;
using Screen = Bretaheim.Data.Screen;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Fullscreen legacy UI showing the Ultima screen, with answer buttons and a text box for typed answers.
    /// Nests U5Screen under CustomGUIFront.
    /// </summary>
    public static class UltimaScreenPanel
    {
        private static GameObject panel;
        private static RawImage image;
        private static Text hint;    // prompt below the picture
        private static InputField field;
        /// <summary>
        /// Non-null only while a typed answer is awaited; Typed clears it before invoking so the
        /// answer is delivered once.
        /// </summary>
        private static Action<string> onTyped; // set while the panel is asking
        private static Texture2D texture;
        private static readonly List<GameObject> buttons = new List<GameObject>();
        private static Action onNext;
        private static Action onSkip;
        private static Action<char> onLetter;
        private static string letters = "";
        /// <summary>
        /// Frame the panel last opened on; Keys ignores input until two frames later.
        /// </summary>
        private static int openedFrame;

        public static bool IsOpen => panel != null && panel.activeSelf;

        /// <summary>The panel is showing and waiting for its typed answer.</summary>
        public static bool Asking => IsOpen && onTyped != null;

        public static void Install(Harmony harmony)
        {
            var menuUpdate = AccessTools.Method(typeof(Menu), "Update");
            if (menuUpdate != null)
                harmony.Patch(menuUpdate, prefix: new HarmonyMethod(typeof(UltimaScreenPanel), nameof(MenuUpdate_Prefix)));
        }

        private static bool MenuUpdate_Prefix()
        {
            // Skipping Menu.Update while open keeps Escape from also opening the game menu.
            return !IsOpen;
        }

        /// <summary>
        /// Open the panel with the Ultima picture, a button for each answering letter (also answered by
        /// its key), and the Next and Skip buttons where given.
        /// </summary>
        public static bool Show(Screen screen, string hintText, Action onKey = null, Action onCancel = null, string keys = "", Action<char> onAnswer = null)
        {
            if (!Build()) return false;

            Load(screen);
            hint.text = hintText ?? "";
            onTyped = null;
            field.gameObject.SetActive(false);
            onNext = onKey;
            onSkip = onCancel;
            onLetter = onAnswer;
            // Upper-cased so keys and Press compare against one case, while Keys converts back to
            // lower case for the key codes.
            letters = (keys ?? "").ToUpperInvariant();

            // Earlier buttons are destroyed on every Show, so answer sets never pile up.
            foreach (GameObject b in buttons) UnityEngine.Object.Destroy(b);
            buttons.Clear();

            var gui = GUIManager.Instance;
            var names = new List<(string, Action)>();
            // Copied to k so each button's lambda keeps its own letter instead of the loop
            // variable.
            foreach (char c in letters) { char k = c; names.Add((k.ToString(), () => Letter(k))); }
            if (onKey != null) names.Add(("Next", () => Next()));
            if (onCancel != null) names.Add(("Skip", () => Skip()));
            for (int i = 0; i < names.Count; i++)
            {
                var (name, click) = names[i];
                // Buttons are spaced 130 apart and centred on the panel: with three buttons the
                // offsets are -130, 0 and 130.
                GameObject btn = gui.CreateButton(name, panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2((i - (names.Count - 1) / 2f) * 130f, 30f), 120f, 36f);
                btn.GetComponent<Button>().onClick.AddListener(() => click());
                buttons.Add(btn);
            }

            // Input is blocked only on the first opening, so repeated Show calls while open do not
            // stack BlockInput.
            if (!panel.activeSelf)
            {
                panel.SetActive(true);
                GUIManager.BlockInput(true);
            }

            openedFrame = Time.frameCount;
            return true;
        }

        /// <summary>The same picture again, for another frame of a movement.</summary>
        public static void Redraw(Screen screen)
        {
            if (IsOpen) Load(screen);
        }

        private static void Load(Screen screen)
        {
            byte[] rgba = screen.Rgba();
            // Simulated screen is top-to-bottom rows; Unity texture data is bottom-to-top.
            byte[] flipped = new byte[rgba.Length];
            // The picture is always 320 by 200 RGBA, matching the texture made in Build; a screen
            // of another size would not fit.
            const int rowBytes = Screen.Width * 4;
            for (int y = 0; y < Screen.Height; y++)
                Buffer.BlockCopy(rgba, y * rowBytes, flipped, (Screen.Height - 1 - y) * rowBytes, rowBytes);
            texture.LoadRawTextureData(flipped);
            texture.Apply(false);
        }

        /// <summary>
        /// Ask for a line of text (a character's name), keyboard going straight to the text box:
        /// Enter answers, Escape offers "". The panel reads as modal while it waits.
        /// </summary>
        public static bool Ask(Screen screen, string prompt, Action<string> typed)
        {
            // Show clears onTyped, so it is set only afterwards; the Next and Skip buttons are
            // left out while a line is asked.
            if (!Show(screen, prompt + "      Enter: answer", null, null))
                return false;
            onTyped = typed;
            field.text = "";
            field.gameObject.SetActive(true);
            field.Select();
            field.ActivateInputField();
            return true;
        }

        /// <summary>The line from a physical keyboard; false if nothing was being asked.</summary>
        public static bool Type(string text)
        {
            if (!Asking) return false;
            Typed(text);
            return true;
        }

        private static void Typed(string text)
        {
            Action<string> asked = onTyped;
            onTyped = null;
            field.gameObject.SetActive(false);
            asked?.Invoke(text ?? "");
        }

        public static void Close()
        {
            if (!IsOpen) return;
            panel.SetActive(false);
            GUIManager.BlockInput(false);
            onSkip = null;
            onNext = null;
            onLetter = null;
            onTyped = null;
        }

        public static bool Press(string what)
        {
            if (!IsOpen || string.IsNullOrEmpty(what)) return false;
            if (what == "next" && onNext != null) Next();
            else if (what == "skip" && onSkip != null) Skip();
            else if (what.Length == 1 && letters.IndexOf(char.ToUpperInvariant(what[0])) >= 0) Letter(char.ToUpperInvariant(what[0]));
            else return false;
            return true;
        }

        private static void Next() => onNext?.Invoke();
        private static void Skip() => onSkip?.Invoke();
        private static void Letter(char c) => onLetter?.Invoke(c);

        private static bool Build()
        {
            if (panel != null) return true;

            GameObject parent = GUIManager.CustomGUIFront;
            // Without the front GUI canvas nothing is built and Show returns false, to be tried
            // again next time.
            if (parent == null) return false;

            var gui = GUIManager.Instance;

            panel = new GameObject("U5Screen", typeof(RectTransform));
            panel.transform.SetParent(parent.transform, false);
            RectTransform prt = panel.GetComponent<RectTransform>();
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            prt.offsetMin = prt.offsetMax = Vector2.zero;

            var bg = panel.AddComponent<Image>();
            bg.color = Color.black;

            GameObject frame = new GameObject("frame", typeof(RectTransform));
            frame.transform.SetParent(panel.transform, false);
            RectTransform frt = frame.GetComponent<RectTransform>();
            frt.anchorMin = new Vector2(0.03f, 0f);
            frt.anchorMax = new Vector2(0.97f, 1f);
            // Keep clear of the prompt, buttons and text box along the bottom.
            frt.offsetMin = new Vector2(0f, 110f);
            frt.offsetMax = new Vector2(0f, -10f);

            GameObject picObject = new GameObject("picture", typeof(RectTransform));
            picObject.transform.SetParent(frame.transform, false);
            texture = new Texture2D(Screen.Width, Screen.Height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            image = picObject.AddComponent<RawImage>();
            image.texture = texture;
            var fitter = picObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // 4:3 stretches the 320 by 200 picture the way it was shown on a period display,
            // rather than its 16:10 pixel ratio.
            fitter.aspectRatio = 4f / 3f;

            hint = gui.CreateText("", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 75f),
                gui.AveriaSerifBold, 18, gui.ValheimOrange, true, Color.black, 900f, 30f, false).GetComponent<Text>();
            hint.alignment = TextAnchor.MiddleCenter;

            GameObject inputObject = gui.CreateInputField(panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 30f), InputField.ContentType.Standard, "type, then Enter", 18, 380f, 34f);
            field = inputObject.GetComponent<InputField>();
            // Answers are at most 30 characters.
            field.characterLimit = 30;
            // Only a line ended with Enter while asking answers; losing focus does not.
            field.onEndEdit.AddListener(text => { if (onTyped != null && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))) Typed(text); });
            inputObject.SetActive(false);

            panel.AddComponent<Keys>();

            panel.SetActive(false);
            return true;
        }

        /// <summary>
        /// A physical keyboard's own keys: the answering letters, and for a dialogue the view forward
        /// (space, or Enter) and the way back (Escape).
        /// </summary>
        private class Keys : MonoBehaviour
        {
            private void Update()
            {
                // The frame the panel opened on may still see the keystroke that opened it;
                // acting on it then would answer at once.
                if (Time.frameCount <= openedFrame + 1) return;
                // While a line is asked, Escape answers an empty string, and focus is taken back
                // whenever the text box loses it.
                if (onTyped != null)
                {
                    if (ZInput.GetKeyDown(KeyCode.Escape)) Typed("");
                    else if (!field.isFocused) { field.Select(); field.ActivateInputField(); }
                }
                else if (ZInput.GetKeyDown(KeyCode.Escape)) { if (onSkip != null) Skip(); else if (onNext != null && letters.Length == 0) Next(); }
                else
                {
                    foreach (char c in letters)
                        if (ZInput.GetKeyDown((KeyCode)char.ToLowerInvariant(c)))
                        { Letter(c); return; }
                    if (onNext != null && (ZInput.GetKeyDown(KeyCode.Space) || ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter))) Next();
                }
            }
        }
    }
}
