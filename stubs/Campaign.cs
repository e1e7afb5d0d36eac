/*
 * Stand-in for the host game's TaleWorlds.CampaignSystem (the engine is not rebuilt here): the
 * campaign with its clock, heroes, clans and models, behaviours and their events, the map and
 * character-creation states, and the native behaviours the add-on patches, each with a plain,
 * visible effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();
        public abstract void SyncData(IDataStore dataStore);
    }

    public interface IDataStore
    {
        bool IsSaving { get; }
        bool IsLoading { get; }

        /// <summary>Writes or reads one value; true when the key is (or was) in the save.</summary>
        bool SyncData<T>(string key, ref T data);
    }

    public class MbEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        /// <summary>
        /// The owner is ignored in this stub. In the game it is kept with the listener, so
        /// ClearListeners can remove an owner's listeners.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action action) { _listeners.Add(action); }
        public void Invoke() { foreach (Action listener in _listeners.ToArray()) listener(); }
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();

        public void AddNonSerializedListener(object owner, Action<T> action) { _listeners.Add(action); }
        public void Invoke(T argument) { foreach (Action<T> listener in _listeners.ToArray()) listener(argument); }
    }

    /// <summary>The current campaign's events; a new campaign starts with no listeners.</summary>
    public class CampaignEvents
    {
        private readonly MbEvent<CampaignGameStarter> _onSessionLaunched = new MbEvent<CampaignGameStarter>();
        private readonly MbEvent _hourlyTick = new MbEvent(), _dailyTick = new MbEvent(), _playerBodyPropertiesChanged = new MbEvent();
        private readonly MbEvent<Hero> _dailyTickHero = new MbEvent<Hero>(), _heroComesOfAge = new MbEvent<Hero>();
        private readonly MbEvent<int> _onCharacterCreationIsOver = new MbEvent<int>();

        internal CampaignEvents() { }

        private static CampaignEvents Instance { get { return Campaign.Current.Events; } }
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent { get { return Instance._onSessionLaunched; } }
        public static MbEvent HourlyTickEvent { get { return Instance._hourlyTick; } }
        public static MbEvent DailyTickEvent { get { return Instance._dailyTick; } }
        public static MbEvent<Hero> DailyTickHeroEvent { get { return Instance._dailyTickHero; } }
        public static MbEvent<Hero> HeroComesOfAgeEvent { get { return Instance._heroComesOfAge; } }

        /// <summary>Raised with 1 when the player's character creation ends.</summary>
        public static MbEvent<int> OnCharacterCreationIsOverEvent { get { return Instance._onCharacterCreationIsOver; } }
        public static MbEvent PlayerBodyPropertiesChangedEvent { get { return Instance._playerBodyPropertiesChanged; } }
    }

    public class CampaignEventDispatcher
    {
        public static CampaignEventDispatcher Instance { get; } = new CampaignEventDispatcher();
        public void OnPlayerBodyPropertiesChanged() { CampaignEvents.PlayerBodyPropertiesChangedEvent.Invoke(); }
    }

    public class CampaignGameStarter : IGameStarter
    {
        private readonly List<CampaignBehaviorBase> _behaviors = new List<CampaignBehaviorBase>();
        private readonly List<GameModel> _models = new List<GameModel>();

        public IReadOnlyList<CampaignBehaviorBase> CampaignBehaviors { get { return _behaviors; } }
        public IReadOnlyList<GameModel> Models { get { return _models; } }

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) { _behaviors.Add(campaignBehavior); }

        /// <summary>A model of a kind already present replaces it and gets it as its BaseModel.</summary>
        public void AddModel(GameModel model)
        {
            int replaced = _models.FindLastIndex(m => model.Kind.IsInstanceOfType(m));
            if (replaced < 0) { _models.Add(model); return; }
            model.Replace(_models[replaced]);
            _models[replaced] = model;
        }
    }

    public class GameModels
    {
        private readonly CampaignGameStarter _starter;

        internal GameModels(CampaignGameStarter starter) { _starter = starter; }

        public AgeModel AgeModel { get { return _starter.Models.OfType<AgeModel>().Last(); } }
    }

    /// <summary>The campaign clock: hours since the campaign's start. A year has 120 days.</summary>
    public struct CampaignTime
    {
        /// <summary>
        /// A year has 120 days in this stub. In the game it has 84, four seasons of 21 days, so
        /// ages and birthdays are measured on a different scale.
        /// </summary>
        private const double HoursInYear = 120 * 24;
        private readonly double _hours;

        private CampaignTime(double hours) { _hours = hours; }

        public static CampaignTime Now { get { return Campaign.Current?.CurrentTime ?? default(CampaignTime); } }
        public double ToHours { get { return _hours; } }
        public float ElapsedYearsUntilNow { get { return (float)((Now._hours - _hours) / HoursInYear); } }

        public static CampaignTime Hours(double hours) { return new CampaignTime(hours); }
        public static CampaignTime YearsFromNow(float valueInYears) { return new CampaignTime(Now._hours + valueInYears * HoursInYear); }
    }

    public class Campaign
    {
        private readonly List<Hero> _heroes = new List<Hero>();

        public Campaign(CampaignGameStarter starter)
        {
            Models = new GameModels(starter);
        }

        public static Campaign Current { get; set; }
        public GameModels Models { get; }
        public CampaignTime CurrentTime { get; private set; } = CampaignTime.Hours(0);
        public Hero MainHero { get; set; }
        public Clan PlayerClan { get; set; }
        public IReadOnlyList<Hero> Heroes { get { return _heroes; } }
        internal CampaignEvents Events { get; } = new CampaignEvents();

        public void AddHero(Hero hero) { _heroes.Add(hero); }
        public void SetTime(CampaignTime time) { CurrentTime = time; }

        /// <summary>One hour passes; at each new day the daily events run, then one per hero.</summary>
        public void HourlyTick()
        {
            CurrentTime = CampaignTime.Hours(CurrentTime.ToHours + 1);
            CampaignEvents.HourlyTickEvent.Invoke();
            if ((long)CurrentTime.ToHours % 24 != 0) return;
            CampaignEvents.DailyTickEvent.Invoke();
            foreach (Hero hero in _heroes.ToArray()) CampaignEvents.DailyTickHeroEvent.Invoke(hero);
        }
    }

    public sealed class Clan
    {
        public Clan(TextObject name) { Name = name; }

        public static Clan PlayerClan { get { return Campaign.Current?.PlayerClan; } }
        public TextObject Name { get; }
    }

    public sealed class CharacterObject : BasicCharacterObject
    {
        public CharacterObject(string stringId, TextObject name, MBBodyProperty bodyPropertyRange) : base(stringId, name, bodyPropertyRange) { }

        public Hero HeroObject { get; internal set; }
        public bool IsHero { get { return HeroObject != null; } }
        public override TextObject Name { get { return IsHero ? HeroObject.Name : base.Name; } }
        internal override BodyProperties? OwnBody { get { return HeroObject?.BodyProperties; } }

        internal override void SaveBody(BodyProperties body, int race, bool isFemale)
        {
            if (!IsHero) { base.SaveBody(body, race, isFemale); return; }
            HeroObject.StaticBodyProperties = body.StaticProperties;
            HeroObject.Weight = body.Weight;
            HeroObject.Build = body.Build;
            HeroObject.SetBirthDay(CampaignTime.YearsFromNow(-body.Age));
            Race = race;
            IsFemale = isFemale;
        }
    }

    public sealed class Hero
    {
        public Hero(CharacterObject characterObject, TextObject firstName, TextObject name, Clan clan)
        {
            CharacterObject = characterObject;
            characterObject.HeroObject = this;
            FirstName = firstName;
            Name = name;
            Clan = clan;
        }

        public static Hero MainHero { get { return Campaign.Current?.MainHero; } }
        public static IEnumerable<Hero> AllAliveHeroes { get { return Campaign.Current?.Heroes ?? Enumerable.Empty<Hero>(); } }

        public CharacterObject CharacterObject { get; }
        public Clan Clan { get; }
        public TextObject Name { get; private set; }
        public TextObject FirstName { get; private set; }
        public StaticBodyProperties StaticBodyProperties { get; set; }
        public float Weight { get; set; }
        public float Build { get; set; }
        public bool IsFemale { get { return CharacterObject.IsFemale; } set { CharacterObject.IsFemale = value; } }
        public CampaignTime BirthDay { get; private set; }
        public float Age { get { return BirthDay.ElapsedYearsUntilNow; } }
        public bool IsHumanPlayerCharacter { get { return this == MainHero; } }
        public BodyProperties BodyProperties { get { return new BodyProperties(new DynamicBodyProperties(Age, Weight, Build), StaticBodyProperties); } }

        public void SetName(TextObject fullName, TextObject firstName)
        {
            Name = fullName;
            FirstName = firstName;
        }

        public void SetBirthDay(CampaignTime birthday) { BirthDay = birthday; }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class MapState : TaleWorlds.Core.GameState
    {
    }

    /// <summary>The player's character creation: the face stage, then the native start age.</summary>
    public class CharacterCreationState : TaleWorlds.Core.GameState
    {
        /// <summary>The age every new character starts at once creation is over.</summary>
        public const float StartingAge = 20f;

        public void Start()
        {
            ScreenSystem.ScreenManager.PushScreen(new MountAndBlade.GauntletUI.GauntletBodyGeneratorScreen(Hero.MainHero.CharacterObject, false, FinalizeCharacterCreation));
        }

        private void FinalizeCharacterCreation()
        {
            Game.Current.GameStateManager.PopState();
            Hero.MainHero.SetBirthDay(CampaignTime.YearsFromNow(-StartingAge));
            CampaignEvents.OnCharacterCreationIsOverEvent.Invoke(1);
        }
    }
}

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    public abstract class AgeModel : MBGameModel<AgeModel>
    {
        public abstract int BecomeInfantAge { get; }
        public abstract int BecomeChildAge { get; }
        public abstract int BecomeTeenagerAge { get; }
        public abstract int HeroComesOfAge { get; }
        public abstract int BecomeOldAge { get; }
        public abstract int MiddleAdultHoodAge { get; }
        public abstract int MaxAge { get; }
        public abstract void GetAgeLimitForLocation(CharacterObject character, out int minimumAge, out int maximumAge, string additionalTags = "");
    }
}

namespace TaleWorlds.CampaignSystem.GameComponents
{
    public class DefaultAgeModel : AgeModel
    {
        public override int BecomeInfantAge { get { return 3; } }
        public override int BecomeChildAge { get { return 6; } }
        public override int BecomeTeenagerAge { get { return 14; } }
        public override int HeroComesOfAge { get { return 18; } }
        public override int BecomeOldAge { get { return 60; } }
        public override int MiddleAdultHoodAge { get { return 40; } }
        public override int MaxAge { get { return 100; } }

        public override void GetAgeLimitForLocation(CharacterObject character, out int minimumAge, out int maximumAge, string additionalTags = "")
        {
            minimumAge = HeroComesOfAge;
            maximumAge = MaxAge;
        }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>Each day every hero puts on a little weight and loses a little build.</summary>
    public class DynamicBodyCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, DailyTick); }
        public override void SyncData(IDataStore dataStore) { }

        private void DailyTick()
        {
            foreach (Hero hero in Hero.AllAliveHeroes)
            {
                hero.Weight = Math.Min(1f, hero.Weight + .01f);
                hero.Build = Math.Max(0f, hero.Build - .01f);
            }
        }
    }

    /// <summary>A hero seen below the adult age comes of age on the first day it is past it.</summary>
    public class AgingCampaignBehavior : CampaignBehaviorBase
    {
        private readonly HashSet<Hero> _children = new HashSet<Hero>();

        public override void RegisterEvents()
        {
            CampaignEvents.DailyTickHeroEvent.AddNonSerializedListener(this, DailyTickHero);
            CampaignEvents.HeroComesOfAgeEvent.AddNonSerializedListener(this, OnHeroComesOfAge);
        }

        public override void SyncData(IDataStore dataStore) { }

        private void DailyTickHero(Hero hero)
        {
            if (hero.Age < Campaign.Current.Models.AgeModel.HeroComesOfAge) _children.Add(hero);
            else if (_children.Remove(hero)) CampaignEvents.HeroComesOfAgeEvent.Invoke(hero);
        }

        private void OnHeroComesOfAge(Hero hero) { InformationManager.DisplayMessage(new InformationMessage(hero.Name + " has come of age.")); }
    }

    public class BannerCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.HeroComesOfAgeEvent.AddNonSerializedListener(this, OnHeroComesOfAge); }
        public override void SyncData(IDataStore dataStore) { }
        private void OnHeroComesOfAge(Hero hero) { InformationManager.DisplayMessage(new InformationMessage(hero.Name + " receives a banner.")); }
    }

    public class HeroSpawnCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.HeroComesOfAgeEvent.AddNonSerializedListener(this, OnHeroComesOfAge); }
        public override void SyncData(IDataStore dataStore) { }
        private void OnHeroComesOfAge(Hero hero) { InformationManager.DisplayMessage(new InformationMessage(hero.Name + " leaves home to lead a party.")); }
    }

    public class TeleportationCampaignBehavior : CampaignBehaviorBase
    {
        public override void RegisterEvents() { CampaignEvents.HeroComesOfAgeEvent.AddNonSerializedListener(this, OnHeroComesOfAge); }
        public override void SyncData(IDataStore dataStore) { }
        private void OnHeroComesOfAge(Hero hero) { InformationManager.DisplayMessage(new InformationMessage(hero.Name + " moves to the clan's home settlement.")); }
    }
}
