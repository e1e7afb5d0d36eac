/*
 * Stand-in for the host game's TaleWorlds.Library, Localization, ObjectSystem, InputSystem and
 * ScreenSystem (the engine is not rebuilt here): view models and binding lists, messages and the
 * one open inquiry, texts, the object registry, keys and clipboard, and the screen stack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace TaleWorlds.Library
{
    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void OnPropertyChangedWithValue<T>(T value, string propertyName = null)
        {
            OnPropertyChanged(propertyName);
        }

        public virtual void RefreshValues() { }
        public virtual void OnFinalize() { }
    }

    /// <summary>
    /// Adds nothing to Collection&lt;T&gt;, so changes raise no list events here, unlike the game's
    /// MBBindingList, which raises ListChanged for the UI.
    /// </summary>
    public class MBBindingList<T> : Collection<T>
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataSourcePropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DataSourceMethodAttribute : Attribute
    {
    }

    public class InformationMessage
    {
        public InformationMessage(string information) { Information = information; }
        public string Information { get; }
    }

    public class TextInquiryData
    {
        /// <summary>
        /// Only the title, text, both actions, the condition and the default input are kept; the
        /// shown flags, button texts, the flag after the negative action and the sound path are
        /// dropped, while the game's TextInquiryData keeps them.
        /// </summary>
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText,
            string negativeText, Action<string> affirmativeAction, Action negativeAction, bool shouldInputBeObfuscated = false,
            Func<string, Tuple<bool, string>> textCondition = null, string soundEventPath = "", string defaultInputText = "")
        {
            TitleText = titleText; Text = text;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; TextCondition = textCondition; DefaultInputText = defaultInputText;
        }

        public string TitleText { get; }
        public string Text { get; }
        public Action<string> AffirmativeAction { get; }
        public Action NegativeAction { get; }
        public Func<string, Tuple<bool, string>> TextCondition { get; }
        public string DefaultInputText { get; }
    }

    public class InquiryData
    {
        /// <summary>
        /// The two shown flags are ignored here; the game's InquiryData keeps them to decide which
        /// buttons appear.
        /// </summary>
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText,
            string negativeText, Action affirmativeAction, Action negativeAction)
        {
            TitleText = titleText; Text = text; AffirmativeText = affirmativeText; NegativeText = negativeText;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string Text { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action AffirmativeAction { get; }
        public Action NegativeAction { get; }
    }

    /// <summary>Game messages, and the one inquiry open at a time (a newer one replaces it).</summary>
    public static class InformationManager
    {
        public static event Action<string> MessageDisplayed;

        /// <summary>A TextInquiryData, InquiryData or MultiSelectionInquiryData, or null.</summary>
        public static object OpenInquiry { get; private set; }

        public static void DisplayMessage(InformationMessage message) { MessageDisplayed?.Invoke(message.Information); }
        public static void ShowTextInquiry(TextInquiryData textData, bool pauseGameActiveState = false, bool prioritize = false) { Open(textData); }
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false) { Open(data); }
        internal static void Open(object inquiry) { OpenInquiry = inquiry; }

        /// <summary>Closes the open inquiry so that its answer may open the next one.</summary>
        public static object CloseInquiry()
        {
            object inquiry = OpenInquiry;
            OpenInquiry = null;
            return inquiry;
        }
    }

    public static class StringExtensions
    {
        /// <summary>FNV-1a over the characters: the same value in every process.</summary>
        public static int GetDeterministicHashCode(this string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char character in text) hash = (hash ^ character) * 16777619;
                return (int)hash;
            }
        }
    }
}

namespace TaleWorlds.Localization
{
    /// <summary>A text, optionally prefixed with its "{=id}", with {NAME} variables.</summary>
    public class TextObject
    {
        private readonly string _value;
        private readonly Dictionary<string, TextObject> _variables = new Dictionary<string, TextObject>();

        public TextObject(string value = "") { _value = value ?? ""; }

        public TextObject SetTextVariable(string tag, TextObject variable)
        {
            _variables[tag] = variable;
            return this;
        }

        public override string ToString()
        {
            string text = _value.StartsWith("{=", StringComparison.Ordinal) && _value.IndexOf('}') > 0 ? _value.Substring(_value.IndexOf('}') + 1) : _value;
            foreach (var variable in _variables) text = text.Replace("{" + variable.Key + "}", variable.Value.ToString());
            return text;
        }
    }
}

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        protected MBObjectBase(string stringId) { StringId = stringId; }
        public string StringId { get; }
    }

    public sealed class MBObjectManager
    {
        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();

        public static MBObjectManager Instance { get; private set; }

        /// <summary>A new, empty registry becomes the instance.</summary>
        public static MBObjectManager Init() { return Instance = new MBObjectManager(); }

        public void RegisterObject(MBObjectBase obj) { _objects.Add(obj); }
        public T GetObject<T>(string objectName) where T : MBObjectBase { return _objects.OfType<T>().FirstOrDefault(o => o.StringId == objectName); }
        public List<T> GetObjectTypeList<T>() where T : MBObjectBase { return _objects.OfType<T>().ToList(); }
    }
}

namespace TaleWorlds.InputSystem
{
    public enum InputKey { F7 }

    public static class Input
    {
        private static readonly HashSet<InputKey> Released = new HashSet<InputKey>();
        private static string _clipboard = "";

        public static bool IsKeyReleased(InputKey key) { return Released.Contains(key); }

        /// <summary>The key counts as released during the next frame only.</summary>
        public static void ReleaseKey(InputKey key) { Released.Add(key); }
        public static void EndFrame() { Released.Clear(); }

        public static string GetClipboardText() { return _clipboard; }
        public static void SetClipboardText(string text) { _clipboard = text ?? ""; }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public class ScreenLayer
    {
    }

    public class ScreenBase
    {
        protected virtual void OnInitialize() { }
        protected virtual void OnFrameTick(float dt) { }
        protected virtual void OnFinalize() { }
        /// <summary>
        /// Does nothing here, while the engine's ScreenBase keeps the layer in its list of layers.
        /// </summary>
        public void AddLayer(ScreenLayer layer) { }

        internal void Initialize() { OnInitialize(); }
        internal void FrameTick(float dt) { OnFrameTick(dt); }
        internal void Close() { OnFinalize(); }
    }

    /// <summary>Pushing initializes a screen, popping finalizes it, and only the top screen ticks.</summary>
    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Stack = new List<ScreenBase>();

        public static ScreenBase TopScreen { get { return Stack.LastOrDefault(); } }

        public static void PushScreen(ScreenBase screen)
        {
            Stack.Add(screen);
            screen.Initialize();
        }

        public static void PopScreen()
        {
            ScreenBase top = TopScreen;
            if (top == null) return;
            Stack.RemoveAt(Stack.Count - 1);
            top.Close();
        }

        public static void Tick(float dt) { TopScreen?.FrameTick(dt); }
    }
}
