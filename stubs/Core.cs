/*
 * Stand-in for the host game's TaleWorlds.Core (the engine is not rebuilt here): body keys,
 * characters, the game object and its states and texts, inquiries, and the face generator's model
 * types. Only the members the add-on calls, with behaviour just real enough that its results show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public struct DynamicBodyProperties : IEquatable<DynamicBodyProperties>
    {
        public readonly float Age, Weight, Build;

        public DynamicBodyProperties(float age, float weight, float build) { Age = age; Weight = weight; Build = build; }

        public bool Equals(DynamicBodyProperties other) { return Age.Equals(other.Age) && Weight.Equals(other.Weight) && Build.Equals(other.Build); }
        public override bool Equals(object obj) { return obj is DynamicBodyProperties other && Equals(other); }
        public override int GetHashCode() { return Age.GetHashCode() ^ Weight.GetHashCode() * 31 ^ Build.GetHashCode() * 961; }
    }

    /// <summary>The key: eight 64-bit parts, shown as 128 hexadecimal digits.</summary>
    public struct StaticBodyProperties : IEquatable<StaticBodyProperties>
    {
        public ulong KeyPart1 { get; }
        public ulong KeyPart2 { get; }
        public ulong KeyPart3 { get; }
        public ulong KeyPart4 { get; }
        public ulong KeyPart5 { get; }
        public ulong KeyPart6 { get; }
        public ulong KeyPart7 { get; }
        public ulong KeyPart8 { get; }

        public StaticBodyProperties(ulong keyPart1, ulong keyPart2, ulong keyPart3, ulong keyPart4, ulong keyPart5, ulong keyPart6, ulong keyPart7, ulong keyPart8)
        {
            KeyPart1 = keyPart1; KeyPart2 = keyPart2; KeyPart3 = keyPart3; KeyPart4 = keyPart4;
            KeyPart5 = keyPart5; KeyPart6 = keyPart6; KeyPart7 = keyPart7; KeyPart8 = keyPart8;
        }

        internal ulong[] Parts { get { return new[] { KeyPart1, KeyPart2, KeyPart3, KeyPart4, KeyPart5, KeyPart6, KeyPart7, KeyPart8 }; } }

        internal static StaticBodyProperties FromParts(ulong[] p) { return new StaticBodyProperties(p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7]); }

        public override string ToString() { return string.Concat(Parts.Select(part => part.ToString("X16", CultureInfo.InvariantCulture))); }
        public bool Equals(StaticBodyProperties other) { return Parts.SequenceEqual(other.Parts); }
        public override bool Equals(object obj) { return obj is StaticBodyProperties other && Equals(other); }
        public override int GetHashCode() { return Parts.Aggregate(17, (hash, part) => hash * 31 + part.GetHashCode()); }
    }

    public struct BodyProperties : IEquatable<BodyProperties>
    {
        public BodyProperties(DynamicBodyProperties dynamicProperties, StaticBodyProperties staticProperties)
        {
            DynamicProperties = dynamicProperties;
            StaticProperties = staticProperties;
        }

        public DynamicBodyProperties DynamicProperties { get; }
        public StaticBodyProperties StaticProperties { get; }
        public float Age { get { return DynamicProperties.Age; } }
        public float Weight { get { return DynamicProperties.Weight; } }
        public float Build { get { return DynamicProperties.Build; } }
        public ulong KeyPart1 { get { return StaticProperties.KeyPart1; } }
        public ulong KeyPart2 { get { return StaticProperties.KeyPart2; } }
        public ulong KeyPart3 { get { return StaticProperties.KeyPart3; } }
        public ulong KeyPart4 { get { return StaticProperties.KeyPart4; } }
        public ulong KeyPart5 { get { return StaticProperties.KeyPart5; } }
        public ulong KeyPart6 { get { return StaticProperties.KeyPart6; } }
        public ulong KeyPart7 { get { return StaticProperties.KeyPart7; } }
        public ulong KeyPart8 { get { return StaticProperties.KeyPart8; } }

        public override string ToString()
        {
            return "<BodyProperties version=\"4\" age=\"" + Age.ToString("R", CultureInfo.InvariantCulture) +
                "\" weight=\"" + Weight.ToString("R", CultureInfo.InvariantCulture) +
                "\" build=\"" + Build.ToString("R", CultureInfo.InvariantCulture) + "\" key=\"" + StaticProperties + "\" />";
        }

        public static bool FromString(string keyValue, out BodyProperties bodyProperties)
        {
            bodyProperties = default(BodyProperties);
            try
            {
                XElement element = XElement.Parse(keyValue);
                string key = (string)element.Attribute("key");
                if (element.Name != "BodyProperties" || key == null || key.Length != 128) return false;
                var parts = new ulong[8];
                for (int i = 0; i < 8; i++) parts[i] = ulong.Parse(key.Substring(i * 16, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                bodyProperties = new BodyProperties(new DynamicBodyProperties(Number(element, "age"), Number(element, "weight"), Number(element, "build")),
                    StaticBodyProperties.FromParts(parts));
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is System.Xml.XmlException)
            {
                return false;
            }
        }

        private static float Number(XElement element, string name)
        {
            string text = (string)element.Attribute(name);
            return text == null ? 0f : float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public bool Equals(BodyProperties other) { return DynamicProperties.Equals(other.DynamicProperties) && StaticProperties.Equals(other.StaticProperties); }
        public override bool Equals(object obj) { return obj is BodyProperties other && Equals(other); }
        public override int GetHashCode() { return DynamicProperties.GetHashCode() * 31 + StaticProperties.GetHashCode(); }
    }

    /// <summary>A troop's appearance range and the tags that restrict its hair, beard and tattoo.</summary>
    public class MBBodyProperty
    {
        public BodyProperties BodyPropertyMin { get; private set; }
        public BodyProperties BodyPropertyMax { get; private set; }
        public string HairTags { get; set; } = "";
        public string BeardTags { get; set; } = "";
        public string TattooTags { get; set; } = "";

        public void Init(BodyProperties bodyPropertyMin, BodyProperties bodyPropertyMax)
        {
            BodyPropertyMin = bodyPropertyMin;
            BodyPropertyMax = bodyPropertyMax;
        }
    }

    public class Equipment
    {
        public bool EarsAreHidden { get; set; }
        public bool MouthIsHidden { get; set; }
    }

    public class BasicCharacterObject : MBObjectBase
    {
        private TextObject _basicName;

        public BasicCharacterObject(string stringId, TextObject name, MBBodyProperty bodyPropertyRange) : base(stringId)
        {
            _basicName = name;
            BodyPropertyRange = bodyPropertyRange;
        }

        public virtual TextObject Name { get { return _basicName; } }
        public int Race { get; set; }
        public bool IsFemale { get; set; }
        public float FaceDirtAmount { get; set; }
        public MBBodyProperty BodyPropertyRange { get; internal set; }
        public Equipment Equipment { get; } = new Equipment();

        /// <summary>A hero's own body; null for a template, whose body comes from its range.</summary>
        internal virtual BodyProperties? OwnBody { get { return null; } }

        /// <summary>A random body within the range, the same for the same seed.</summary>
        public BodyProperties GetBodyProperties(Equipment equipment, int seed = -1)
        {
            return OwnBody ?? MBBodyProperties.GetRandomBodyProperties(Race, IsFemale, BodyPropertyRange.BodyPropertyMin, BodyPropertyRange.BodyPropertyMax, seed, 0f);
        }

        public BodyProperties GetBodyPropertiesMin() { return OwnBody ?? BodyPropertyRange.BodyPropertyMin; }
        public BodyProperties GetBodyPropertiesMax() { return OwnBody ?? BodyPropertyRange.BodyPropertyMax; }

        /// <summary>What a body generator's save writes: a template gets a one-body range.</summary>
        internal virtual void SaveBody(BodyProperties body, int race, bool isFemale)
        {
            var range = new MBBodyProperty { HairTags = BodyPropertyRange.HairTags, BeardTags = BodyPropertyRange.BeardTags, TattooTags = BodyPropertyRange.TattooTags };
            range.Init(body, body);
            BodyPropertyRange = range;
            Race = race;
            IsFemale = isFemale;
        }
    }

    /// <summary>The preview state of a face generator: the character, its body, race and sex.</summary>
    public class BodyGenerator
    {
        public BodyGenerator(BasicCharacterObject character)
        {
            Character = character;
            CurrentBodyProperties = character.GetBodyPropertiesMin();
            Race = character.Race;
            IsFemale = character.IsFemale;
        }

        public BasicCharacterObject Character { get; }
        public BodyProperties CurrentBodyProperties { get; set; }
        public int Race { get; set; }
        public bool IsFemale { get; set; }

        /// <summary>Writes the body, race and sex onto the character (for a hero also its age).</summary>
        public void SaveCurrentCharacter()
        {
            Character.SaveBody(CurrentBodyProperties, Race, IsFemale);
        }
    }

    public enum BodyMeshMaturityType { Infant, Child, Teenager, YoungAdult, Adult }

    public class Monster
    {
        public Monster(string stringId) { StringId = stringId; }
        public string StringId { get; }
    }

    public static class FaceGen
    {
        private static readonly string[] Races = { "human", "elf" };

        /// <summary>
        /// This stub always reports two races from a fixed list. The game counts the races that its
        /// loaded modules define.
        /// </summary>
        public static int GetRaceCount() { return Races.Length; }

        public static BodyMeshMaturityType GetMaturityTypeWithAge(float age)
        {
            return age < 5f ? BodyMeshMaturityType.Infant : age < 10f ? BodyMeshMaturityType.Child : age < 16f ? BodyMeshMaturityType.Teenager
                : age < 19f ? BodyMeshMaturityType.YoungAdult : BodyMeshMaturityType.Adult;
        }

        public static Monster GetBaseMonsterFromRace(int race)
        {
            return race >= 0 && race < Races.Length ? new Monster(Races[race]) : null;
        }
    }

    /// <summary>A decoded body key: the discrete picks, colours and every deform key's weight.</summary>
    public struct FaceGenerationParams
    {
        public int CurrentRace, CurrentGender;
        public float CurrentAge, CurrentWeight, CurrentBuild;
        public int CurrentHair, CurrentBeard, CurrentFaceTexture, CurrentMouthTexture, CurrentFaceTattoo, CurrentEyebrow, CurrentVoice;
        public float CurrentSkinColorOffset, CurrentHairColorOffset, CurrentEyeColorOffset, CurrentFaceTattooColorOffset1;
        public float HeightMultiplier, VoicePitch;
        public bool IsHairFlipped, UseCache, UseGpuMorph;
        public float[] KeyWeights;

        public static FaceGenerationParams Create()
        {
            return new FaceGenerationParams { CurrentAge = 20f, HeightMultiplier = .5f, VoicePitch = .5f, UseCache = true, UseGpuMorph = true, KeyWeights = new float[MBBodyProperties.WeightSlots] };
        }
    }

    public struct DeformKeyData
    {
        public DeformKeyData(string id, int keyTimePoint, int groupId, float keyMin, float keyMax)
        {
            Id = id; KeyTimePoint = keyTimePoint; GroupId = groupId; KeyMin = keyMin; KeyMax = keyMax;
        }

        public string Id { get; }
        public int KeyTimePoint { get; }
        public int GroupId { get; }
        public float KeyMin { get; }
        public float KeyMax { get; }
    }

    public delegate void ControlCharacterCreationStage();

    public interface IGameStarter
    {
    }

    public abstract class GameModel
    {
        /// <summary>The model type a new model replaces, e.g. AgeModel.</summary>
        internal abstract Type Kind { get; }
        internal abstract void Replace(GameModel replaced);
    }

    public abstract class MBGameModel<T> : GameModel where T : GameModel
    {
        public T BaseModel { get; private set; }
        internal override Type Kind { get { return typeof(T); } }
        internal override void Replace(GameModel replaced) { BaseModel = (T)replaced; }
    }

    public abstract class GameState
    {
    }

    public sealed class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();
        private readonly HashSet<object> _disableRequests = new HashSet<object>();

        public GameState ActiveState { get { return _states.LastOrDefault(); } }
        public bool ActiveStateDisabled { get { return _disableRequests.Count > 0; } }

        /// <summary>
        /// Here pushing and popping only change the list. In the game, the state manager also
        /// initializes, activates and finalizes the states it pushes and pops.
        /// </summary>
        public void PushState(GameState gameState) { _states.Add(gameState); }
        public void PopState() { _states.RemoveAt(_states.Count - 1); }
        public void RegisterActiveStateDisableRequest(object requestingInstance) { _disableRequests.Add(requestingInstance); }
        public void UnregisterActiveStateDisableRequest(object requestingInstance) { _disableRequests.Remove(requestingInstance); }
    }

    /// <summary>The game texts of every loaded module: id, optional variation and text.</summary>
    public sealed class GameTextManager
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>();

        public void LoadGameTexts(string xmlPath)
        {
            foreach (XElement text in XDocument.Load(xmlPath).Root.Elements("string"))
                _texts[(string)text.Attribute("id") + "." + (string)text.Attribute("variation")] = (string)text.Attribute("text");
        }

        internal string Find(string id, string variation)
        {
            string text;
            return _texts.TryGetValue(id + "." + variation, out text) ? text : null;
        }
    }

    public static class GameTexts
    {
        public static TextObject FindText(string id, string variation = null)
        {
            return new TextObject(Game.Current?.GameTextManager?.Find(id, variation) ?? "ERROR: Text with id " + id + " doesn't exist!");
        }
    }

    public sealed class Game
    {
        public static Game Current { get; set; }
        public GameStateManager GameStateManager { get; } = new GameStateManager();
        public GameTextManager GameTextManager { get; set; }
    }

    public abstract class ImageIdentifier
    {
    }

    public class InquiryElement
    {
        /// <summary>
        /// The image identifier is dropped in this stub. The game's inquiry element keeps it so
        /// that the list can show an image beside the title.
        /// </summary>
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier)
        {
            Identifier = identifier;
            Title = title;
        }

        public object Identifier { get; }
        public string Title { get; }
    }

    public class MultiSelectionInquiryData
    {
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements, bool isExitShown,
            int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText, string negativeText,
            Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "", bool isSearchAvailable = false)
        {
            TitleText = titleText; DescriptionText = descriptionText; InquiryElements = inquiryElements;
            MinSelectableOptionCount = minSelectableOptionCount; MaxSelectableOptionCount = maxSelectableOptionCount;
            AffirmativeAction = affirmativeAction; NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string DescriptionText { get; }
        public List<InquiryElement> InquiryElements { get; }
        public int MinSelectableOptionCount { get; }
        public int MaxSelectableOptionCount { get; }
        public Action<List<InquiryElement>> AffirmativeAction { get; }
        public Action<List<InquiryElement>> NegativeAction { get; }
    }

    public static class MBInformationManager
    {
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            TaleWorlds.Library.InformationManager.Open(data);
        }
    }
}

namespace TaleWorlds.Core.ImageIdentifiers
{
    public class EmptyImageIdentifier : ImageIdentifier
    {
    }
}

namespace TaleWorlds.Core.ViewModelCollection
{
    /// <summary>The add-on imports this namespace but uses none of its types.</summary>
    internal static class NamespaceMarker
    {
    }
}
