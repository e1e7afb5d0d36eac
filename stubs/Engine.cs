/*
 * Stand-in for the host game's TaleWorlds.MountAndBlade, its views and TaleWorlds.Engine (the
 * engine and its renderer are not rebuilt here): the module base class, the body-key codec and
 * deform keys, agent visuals that only record what they were given, action sets, and the save
 * preview tableau with the host's sex fault for young characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        protected virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
        public virtual void OnGameInitializationFinished(Game game) { }
        protected virtual void OnApplicationTick(float dt) { }
        public virtual void OnGameEnd(Game game) { }
    }

    public class Mission
    {
        public static Mission Current { get; set; }
    }

    public interface IFaceGeneratorHandler
    {
        void RefreshCharacterEntity();
    }

    /// <summary>
    /// The body-key codec. KeyPart1 packs the picks, colours, height and pitch; deform key i weighs
    /// a nibble in part 1 + i / 16 at bit (i % 16) * 4. The engine's own 63 deform keys come first,
    /// then each loaded module's keys in file order.
    /// </summary>
    public static class MBBodyProperties
    {
        public const int BodyGroupId = 5;
        internal const int WeightSlots = 7 * 16;

        private static readonly string[] FaceKeyIds =
        {
            "face_width", "face_depth", "face_ratio", "cheekbone_height", "cheekbone_width", "cheek_fullness", "temple_width", "forehead_slope",
            "brow_ridge", "eye_position", "eye_size", "eye_depth", "eye_shape", "eye_distance", "eye_tilt", "eyelid_height", "eyebrow_depth",
            "eyebrow_height", "eyebrow_angle", "nose_bridge", "nose_size", "nose_width", "nose_angle", "nose_length", "nose_tip", "nostril_size",
            "mouth_width", "mouth_position", "mouth_frown", "lip_thickness", "upper_lip", "lower_lip", "jaw_line", "jaw_height", "jaw_width",
            "chin_shape", "chin_forward", "chin_width", "ear_size", "ear_shape", "ear_angle", "face_asymmetry", "skull_height", "skull_width",
            "head_scaling", "old_face", "wrinkles", "under_eye", "cheek_hollow", "nasolabial", "neck_slope", "throat", "face_tilt"
        };
        private static readonly string[] BodyKeyIds =
        {
            "shoulder_width", "arm_length", "leg_length", "torso_length", "hip_width", "chest_size", "neck_thickness", "hand_size", "foot_size", "waist"
        };
        private static readonly List<DeformKeyData> Keys = FaceKeyIds.Select((id, i) => new DeformKeyData(id, i + 1, i * 5 / FaceKeyIds.Length, 0f, 1f))
            .Concat(BodyKeyIds.Select((id, i) => new DeformKeyData(id, FaceKeyIds.Length + i + 1, BodyGroupId, 0f, 1f))).ToList();

        /// <summary>Appends a module's deform keys: &lt;deform_key id time group min max /&gt;.</summary>
        public static void LoadModuleDeformKeys(string xmlPath)
        {
            foreach (XElement key in XDocument.Load(xmlPath).Root.Elements("deform_key"))
                Keys.Add(new DeformKeyData((string)key.Attribute("id"), (int)key.Attribute("time"), (int)key.Attribute("group"), (float)key.Attribute("min"), (float)key.Attribute("max")));
        }

        /// <summary>
        /// This stub ignores race, gender and age and returns the count of every loaded deform key.
        /// The game asks its engine for the count that belongs to that race, gender and age.
        /// </summary>
        public static int GetFaceGenInstancesLength(int race, int gender, int age) { return Keys.Count; }

        public static DeformKeyData GetDeformKeyData(int keyNo, int race, int gender, int age)
        {
            return keyNo >= 0 && keyNo < Keys.Count ? Keys[keyNo] : default(DeformKeyData);
        }

        private static int Bits(ulong value, int position, int length) { return (int)((value >> position) & ((1UL << length) - 1)); }
        private static ulong Put(int value, int position, int length) { return ((ulong)value & ((1UL << length) - 1)) << position; }
        private static float Unit(ulong value, int position) { return Bits(value, position, 6) / 63f; }
        private static ulong PutUnit(float value, int position) { return Put((int)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 63f), position, 6); }

        public static void GetParamsFromKey(ref FaceGenerationParams faceGenerationParams, BodyProperties bodyProperties, bool earsAreHidden, bool mouthHidden)
        {
            ulong[] parts = bodyProperties.StaticProperties.Parts;
            ulong picks = parts[0];
            faceGenerationParams.CurrentHair = Bits(picks, 0, 5);
            faceGenerationParams.CurrentBeard = Bits(picks, 5, 5);
            faceGenerationParams.CurrentFaceTexture = Bits(picks, 10, 3);
            faceGenerationParams.CurrentMouthTexture = Bits(picks, 13, 3);
            faceGenerationParams.CurrentFaceTattoo = Bits(picks, 16, 4);
            faceGenerationParams.CurrentEyebrow = Bits(picks, 20, 4);
            faceGenerationParams.CurrentVoice = Bits(picks, 24, 3);
            faceGenerationParams.IsHairFlipped = Bits(picks, 27, 1) == 1;
            faceGenerationParams.CurrentSkinColorOffset = Unit(picks, 28);
            faceGenerationParams.CurrentHairColorOffset = Unit(picks, 34);
            faceGenerationParams.CurrentEyeColorOffset = Unit(picks, 40);
            faceGenerationParams.CurrentFaceTattooColorOffset1 = Unit(picks, 46);
            faceGenerationParams.HeightMultiplier = Unit(picks, 52);
            faceGenerationParams.VoicePitch = Unit(picks, 58);
            faceGenerationParams.KeyWeights = new float[WeightSlots];
            for (int i = 0; i < WeightSlots; i++) faceGenerationParams.KeyWeights[i] = Bits(parts[1 + i / 16], i % 16 * 4, 4) / 15f;
            faceGenerationParams.CurrentAge = bodyProperties.Age;
            faceGenerationParams.CurrentWeight = bodyProperties.Weight;
            faceGenerationParams.CurrentBuild = bodyProperties.Build;
        }

        public static void ProduceNumericKeyWithParams(FaceGenerationParams faceGenerationParams, bool earsAreHidden, bool mouthIsHidden, ref BodyProperties bodyProperties)
        {
            FaceGenerationParams p = faceGenerationParams;
            var parts = new ulong[8];
            parts[0] = Put(p.CurrentHair, 0, 5) | Put(p.CurrentBeard, 5, 5) | Put(p.CurrentFaceTexture, 10, 3) | Put(p.CurrentMouthTexture, 13, 3)
                | Put(p.CurrentFaceTattoo, 16, 4) | Put(p.CurrentEyebrow, 20, 4) | Put(p.CurrentVoice, 24, 3) | Put(p.IsHairFlipped ? 1 : 0, 27, 1)
                | PutUnit(p.CurrentSkinColorOffset, 28) | PutUnit(p.CurrentHairColorOffset, 34) | PutUnit(p.CurrentEyeColorOffset, 40)
                | PutUnit(p.CurrentFaceTattooColorOffset1, 46) | PutUnit(p.HeightMultiplier, 52) | PutUnit(p.VoicePitch, 58);
            for (int i = 0; i < Math.Min(WeightSlots, p.KeyWeights.Length); i++)
                parts[1 + i / 16] |= Put((int)Math.Round(Math.Max(0f, Math.Min(1f, p.KeyWeights[i])) * 15f), i % 16 * 4, 4);
            bodyProperties = new BodyProperties(new DynamicBodyProperties(p.CurrentAge, p.CurrentWeight, p.CurrentBuild), StaticBodyProperties.FromParts(parts));
        }

        /// <summary>How many of each pick there are; women and children have no beards.</summary>
        public static void GetParamsMax(int race, int gender, int age, ref int hairNum, ref int beardNum, ref int faceTextureNum, ref int mouthTextureNum,
            ref int faceTattooNum, ref int soundNum, ref int eyebrowNum, ref float scale)
        {
            hairNum = race == 0 ? 20 : 12;
            beardNum = gender == 1 || age < 14 ? 0 : 12;
            faceTextureNum = 6;
            mouthTextureNum = 4;
            faceTattooNum = 8;
            soundNum = 4;
            eyebrowNum = 10;
            scale = 128f;
        }

        /// <summary>
        /// Takes the picks of one end and, for every nibble, a value between both ends, the same for
        /// the same seed; age, weight and build fall between the ends as well.
        /// </summary>
        public static BodyProperties GetRandomBodyProperties(int race, bool isFemale, BodyProperties bodyPropertiesMin, BodyProperties bodyPropertiesMax, int seed, float variationAmount)
        {
            var random = new Random(seed);
            ulong[] low = bodyPropertiesMin.StaticProperties.Parts, high = bodyPropertiesMax.StaticProperties.Parts;
            var parts = new ulong[8];
            parts[0] = random.Next(2) == 0 ? low[0] : high[0];
            for (int part = 1; part < 8; part++)
                for (int position = 0; position < 64; position += 4)
                {
                    int a = Bits(low[part], position, 4), b = Bits(high[part], position, 4);
                    parts[part] |= Put(Math.Min(a, b) + random.Next(Math.Abs(a - b) + 1), position, 4);
                }
            float t = (float)random.NextDouble();
            Func<float, float, float> between = (a, b) => a + (b - a) * t;
            return new BodyProperties(new DynamicBodyProperties(between(bodyPropertiesMin.Age, bodyPropertiesMax.Age), between(bodyPropertiesMin.Weight, bodyPropertiesMax.Weight),
                between(bodyPropertiesMin.Build, bodyPropertiesMax.Build)), StaticBodyProperties.FromParts(parts));
        }
    }

    public struct SkinGenerationParams
    {
        public int _gender;
        public float _faceDirtAmount;
    }

    /// <summary>Records the skin it was given, its action set and its skeleton.</summary>
    public class MBAgentVisuals
    {
        private readonly Skeleton _skeleton = new Skeleton();

        public SkinGenerationParams SkinParams { get; private set; }
        public MBActionSet ActionSet { get; internal set; }
        public Skeleton GetSkeleton() { return _skeleton; }

        /// <summary>
        /// Only the skin parameters are recorded here, and the body, GPU-morph and face-cache
        /// arguments are ignored. The game builds the skin meshes in its engine from that body.
        /// </summary>
        public void AddSkinMeshes(SkinGenerationParams skinParams, BodyProperties bodyProperties, bool useGPUMorph, bool useFaceCache)
        {
            SkinParams = skinParams;
        }

        public static void FillEntityWithBodyMeshesWithoutAgentVisuals(MBAgentVisuals entity, SkinGenerationParams skinParams, BodyProperties bodyProperties)
        {
            entity.SkinParams = skinParams;
        }
    }

    public class Agent
    {
        public enum FacialAnimChannel { High, Mid, Low }
    }

    public struct ActionIndexCache
    {
        private static readonly string[] Actions =
        {
            "act_inventory_idle_start", "act_inventory_idle",
            "act_character_creation_male_default_standing", "act_character_creation_female_default_standing",
            "act_character_creation_male_default_side_to_side_1", "act_character_creation_male_default_side_to_side_2", "act_character_creation_male_default_side_to_side_3",
            "act_character_creation_female_default_side_to_side_1", "act_character_creation_female_default_side_to_side_2", "act_character_creation_female_default_side_to_side_3"
        };

        public string Name { get; private set; }
        public int Index { get; private set; }

        public static ActionIndexCache Create(string actionName) { return new ActionIndexCache { Name = actionName, Index = Array.IndexOf(Actions, actionName) }; }
    }

    /// <summary>
    /// An action set by name. Every race has its warrior set, which holds only the idle actions;
    /// only humans have the "_facegen" set, which holds every action.
    /// </summary>
    public struct MBActionSet : IEquatable<MBActionSet>
    {
        private readonly string _name;

        internal MBActionSet(string name) { _name = name; }

        public bool IsValid { get { return _name != null; } }

        public static bool CheckActionAnimationClipExists(MBActionSet actionSet, ref ActionIndexCache actionCode)
        {
            return actionSet.IsValid && actionCode.Index >= 0 && (actionSet._name.EndsWith("_facegen", StringComparison.Ordinal) || actionCode.Name.StartsWith("act_inventory_idle", StringComparison.Ordinal));
        }

        public bool Equals(MBActionSet other) { return _name == other._name; }
        public override bool Equals(object obj) { return obj is MBActionSet other && Equals(other); }
        public override int GetHashCode() { return _name == null ? 0 : _name.GetHashCode(); }
        public override string ToString() { return _name ?? "(none)"; }
    }

    public static class MBGlobals
    {
        public static MBActionSet GetActionSetWithSuffix(Monster monster, bool isFemale, string suffix)
        {
            if (monster == null || (suffix != "_warrior" && (suffix != "_facegen" || monster.StringId != "human"))) return default(MBActionSet);
            return new MBActionSet("as_" + monster.StringId + (isFemale ? "_female" : "") + suffix);
        }
    }

    public class AgentVisualsData
    {
        public MBActionSet ActionSetData { get; private set; }

        public AgentVisualsData ActionSet(MBActionSet actionSet)
        {
            ActionSetData = actionSet;
            return this;
        }
    }
}

namespace TaleWorlds.MountAndBlade.View
{
    /// <summary>A preview character: its data is applied to its visuals on Refresh.</summary>
    public class AgentVisuals
    {
        private readonly AgentVisualsData _data;
        private readonly MBAgentVisuals _visuals = new MBAgentVisuals();

        public AgentVisuals(AgentVisualsData data) { _data = data; }

        public MBAgentVisuals GetVisuals() { return _visuals; }
        public AgentVisualsData GetCopyAgentVisualsData() { return new AgentVisualsData().ActionSet(_data.ActionSetData); }

        /// <summary>
        /// This stub's refresh only copies the action set onto the visuals and ignores every
        /// argument. The game rebuilds the character's meshes from its data.
        /// </summary>
        public void Refresh(bool needBatchedVersionForWeaponMeshes, bool removeBanner, Equipment equipment, bool useTranslucency, bool forceUseFaceCache)
        {
            _visuals.ActionSet = _data.ActionSetData;
        }
    }
}

namespace TaleWorlds.MountAndBlade.View.Screens
{
    public interface IFaceGeneratorScreen
    {
        IFaceGeneratorHandler Handler { get; }
    }
}

namespace TaleWorlds.MountAndBlade.View.Tableaus
{
    /// <summary>
    /// A save preview's character. The host's fault: below the teenager age the skin is built male
    /// whatever the character's sex.
    /// </summary>
    public class BasicCharacterTableau
    {
        private readonly BodyProperties _bodyProperties;
        private readonly bool _isFemale;

        public BasicCharacterTableau(BodyProperties bodyProperties, bool isFemale)
        {
            _bodyProperties = bodyProperties;
            _isFemale = isFemale;
        }

        public MBAgentVisuals Visuals { get; private set; }

        public void RefreshCharacterTableau()
        {
            int teenager = Campaign.Current?.Models.AgeModel.BecomeTeenagerAge ?? 14;
            var skin = new SkinGenerationParams { _gender = _isFemale && _bodyProperties.Age >= teenager ? 1 : 0 };
            Visuals = new MBAgentVisuals();
            MBAgentVisuals.FillEntityWithBodyMeshesWithoutAgentVisuals(Visuals, skin, _bodyProperties);
        }
    }
}

namespace TaleWorlds.Engine
{
    /// <summary>Records the animation calls it gets, per channel.</summary>
    public class Skeleton
    {
        private readonly Dictionary<int, string> _actions = new Dictionary<int, string>();
        private readonly Dictionary<int, float> _progress = new Dictionary<int, float>(), _speeds = new Dictionary<int, float>(), _parameters = new Dictionary<int, float>();

        public bool IsValid { get { return true; } }
        public string FacialAnimation { get; private set; }
        public float FaceAnimationTime { get; private set; }

        /// <summary>
        /// This stub records only the action name and the start progress. The blend and face-morph
        /// arguments are ignored, whereas the game's skeleton plays the action on that channel.
        /// </summary>
        public void SetAgentActionChannel(int channelNo, ref TaleWorlds.MountAndBlade.ActionIndexCache actionIndex, float startProgress, float blendPeriodOverride, bool forceFaceMorphRestart, float blendWithNextActionFactor)
        {
            _actions[channelNo] = actionIndex.Name;
            _progress[channelNo] = startProgress;
        }

        public void SetAnimationSpeedAtChannel(int channelNo, float speedMultiplier) { _speeds[channelNo] = speedMultiplier; }
        public void SetAnimationParameterAtChannel(int channelNo, float parameter) { _parameters[channelNo] = parameter; }
        public void SetFacialAnimation(TaleWorlds.MountAndBlade.Agent.FacialAnimChannel channel, string faceAnimation, bool playSound, bool loop) { FacialAnimation = faceAnimation; }
        public void SetSkeletonFaceAnimationTime(float time) { FaceAnimationTime = time; }

        public string Describe(int channelNo)
        {
            Func<Dictionary<int, float>, string> value = map => map.ContainsKey(channelNo) ? map[channelNo].ToString("0.###", CultureInfo.InvariantCulture) : "-";
            return "channel " + channelNo + ": action " + (_actions.ContainsKey(channelNo) ? _actions[channelNo] : "-") + ", progress " + value(_progress) +
                ", speed " + value(_speeds) + ", parameter " + value(_parameters) + "; face " + (FacialAnimation ?? "-") + " at " + FaceAnimationTime.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
