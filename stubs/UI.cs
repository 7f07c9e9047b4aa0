/*
 * Stand-in for the host game: the player-facing parts, kept so a caller can read and drive them.
 * Letters, messages and log lines are kept in lists (and echoed to listeners); windows stay on
 * the window stack; widgets record what they draw and answer clicks that a caller queued by label
 * and slider values that it set, instead of reading a mouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Logged;

        private static void Add(string line)
        {
            Lines.Add(line);
            Logged?.Invoke(line);
        }

        public static void Message(string text) => Add(text);
        public static void Warning(string text) => Add("Warning: " + text);
        public static void Error(string text) => Add("Error: " + text);
    }

    public static class Messages
    {
        public static readonly List<string> All = new List<string>();
        public static event Action<string> Received;

        /// <summary>
        /// In this stub, type and historical are ignored, and the text is only stored and raised to
        /// listeners. The host uses the type for how the message looks and sounds, and historical
        /// for whether it goes into the message history.
        /// </summary>
        public static void Message(string text, MessageTypeDef type, bool historical = true)
        {
            All.Add(text);
            Received?.Invoke(text);
        }
    }

    public class DiaOption
    {
        public string text;
        public Action action;
        public bool resolveTree;
        public DiaOption(string text) { this.text = text; }
    }

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public GlobalTargetInfo? lookTargets;
    }

    public class ChoiceLetter : Letter
    {
        public bool radioMode;
        public List<DiaOption> Choices = new List<DiaOption>();

        /// <summary>
        /// What a player's click on a choice does: runs its action.
        /// </summary>
        public void Choose(string choiceText) => Choices.First(c => c.text.StartsWith(choiceText)).action?.Invoke();
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();
        public static event Action<Letter> Received;

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, GlobalTargetInfo? lookTargets = null) =>
            ReceiveLetter(LetterMaker.MakeLetter(label, text, textLetterDef, lookTargets));

        public void ReceiveLetter(Letter letter)
        {
            letters.Add(letter);
            Received?.Invoke(letter);
        }
    }

    public static class LetterMaker
    {
        public static ChoiceLetter MakeLetter(string label, string text, LetterDef def, GlobalTargetInfo? lookTargets = null)
        {
            var letter = (ChoiceLetter)Activator.CreateInstance(def?.letterClass ?? typeof(ChoiceLetter));
            letter.label = label;
            letter.text = text;
            letter.def = def;
            letter.lookTargets = lookTargets;
            return letter;
        }
    }

    public abstract class Window
    {
        public bool forcePause;
        public bool doCloseX;
        public bool absorbInputAroundWindow;
        public bool closeOnClickedOutside;

        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);

        public virtual void Close() => Find.WindowStack.Remove(this);

        /// <summary>
        /// One frame of the window, as the host draws it.
        /// </summary>
        public void Draw() => DoWindowContents(new Rect(0f, 0f, InitialSize.x, InitialSize.y));
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);
        public void Remove(Window window) => Windows.Remove(window);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption o in options)
            {
                if (Widgets.ButtonText(inRect, o.Label))
                {
                    o.action?.Invoke();
                    Close();
                    return;
                }
            }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public string buttonAText;
        public Action buttonAAction;
        public string buttonBText;

        /// <summary>
        /// In this stub, destructive is ignored. In the host it marks the confirm button as a
        /// dangerous choice.
        /// </summary>
        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false) =>
            new Dialog_MessageBox { text = text, buttonAText = "Confirm", buttonAAction = confirmedAct, buttonBText = "Cancel" };

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText))
            {
                buttonAAction?.Invoke();
                Close();
            }
            else if (Widgets.ButtonText(inRect, buttonBText))
            {
                Close();
            }
        }
    }

    public abstract class Gizmo
    {
        public bool disabled;
        public string disabledReason;

        public void Disable(string reason = null)
        {
            disabled = true;
            disabledReason = reason;
        }
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
    }

    public class Command_Action : Command
    {
        public Action action;

        /// <summary>
        /// What a click does: nothing while disabled.
        /// </summary>
        public void ProcessInput()
        {
            if (!disabled) action?.Invoke();
        }
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
    }

    /// <summary>
    /// Records every drawn label; a click queued with Click(label) is answered by the next button,
    /// radio row or checkbox drawn with that label, and a value set with SetSlider(prefix, value)
    /// by the next slider drawn after a label starting with that prefix.
    /// </summary>
    public static class Widgets
    {
        public static readonly List<string> Drawn = new List<string>();
        private static readonly List<string> clicks = new List<string>();
        private static readonly Dictionary<string, float> sliders = new Dictionary<string, float>();
        private static string lastLabel = "";

        public static void Click(string label) => clicks.Add(label);
        public static void SetSlider(string labelPrefix, float value) => sliders[labelPrefix] = value;

        internal static bool Clicked(string label, string drawn = null)
        {
            Drawn.Add(drawn ?? label);
            int i = clicks.FindIndex(c => label != null && label.StartsWith(c));
            if (i < 0) return false;
            clicks.RemoveAt(i);
            return true;
        }

        internal static float Slider(float value, float min, float max)
        {
            string key = sliders.Keys.FirstOrDefault(k => lastLabel.StartsWith(k));
            Drawn.Add($"[slider {value}]");
            if (key == null) return value;
            float v = sliders[key];
            sliders.Remove(key);
            return Mathf.Clamp(v, min, max);
        }

        public static void Label(Rect rect, string label)
        {
            Drawn.Add(label);
            lastLabel = label ?? "";
        }

        public static bool ButtonText(Rect rect, string label) => Clicked(label);

        public static bool RadioButtonLabeled(Rect rect, string labelText, bool chosen) => Clicked(labelText, (chosen ? "(o) " : "( ) ") + labelText);

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (Clicked(label, $"[{(checkOn ? "x" : " ")}] " + label)) checkOn = !checkOn;
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect) { this.rect = rect; curY = rect.y; }
        public void End() { }
        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        private Rect Next(float height)
        {
            var r = new Rect(rect.x, curY, rect.width, height);
            curY += height;
            return r;
        }

        public void Label(string label) => Widgets.Label(Next(24f), label);
        public float Slider(float val, float min, float max) { Next(22f); return Widgets.Slider(val, min, max); }
        public void CheckboxLabeled(string label, ref bool checkOn) => Widgets.CheckboxLabeled(Next(24f), label, ref checkOn);
        public bool ButtonText(string label) => Widgets.ButtonText(Next(30f), label);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    /// <summary>
    /// The stand-in ships no textures, so every lookup misses.
    /// </summary>
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (reportFailure) Log.Error("Could not load " + typeof(T).Name + " at " + itemPath);
            return null;
        }
    }
}

namespace RimWorld
{
    using Verse;

    [StaticConstructorOnStartup]
    public static class TexCommand
    {
        /// <summary>
        /// These are blank 64 by 64 textures made in place. The host loads its command icons from
        /// image files, which ContentFinder in this stub could not find.
        /// </summary>
        public static readonly Texture2D Attack = new Texture2D(64, 64, TextureFormat.ARGB32, false);
        public static readonly Texture2D ForbidOff = new Texture2D(64, 64, TextureFormat.ARGB32, false);
        public static readonly Texture2D GatherSpotActive = new Texture2D(64, 64, TextureFormat.ARGB32, false);
    }
}
