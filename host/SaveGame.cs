/*
 * Works as a flat IDataStore. Write lets each behaviour put values into a saving store, then
 * writes one XML root holding the clock, one element per hero and one per value. Read never
 * creates heroes. It restores the saved ones onto the campaign that was just populated, matched by
 * character id, then fills a loading store that each behaviour reads from. GameHost calls Read
 * after Populate and the module's start, and before the session-launched event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace RenbeVo.Host
{
    /// <summary>
    /// A save file: the campaign's clock, each hero's name, body and birthday, and the values the
    /// behaviours write through SyncData (strings and numbers).
    /// </summary>
    internal sealed class SaveGame : IDataStore
    {
        /// <summary>
        /// One entry per key: when two behaviours use the same key, the last one written wins.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private SaveGame(bool saving) { IsSaving = saving; }

        public bool IsSaving { get; }
        public bool IsLoading { get { return !IsSaving; } }

        public bool SyncData<T>(string key, ref T data)
        {
            // When saving, the value is stored as given. When loading, a missing key leaves data
            // untouched and returns false.
            if (IsSaving) { _values[key] = data; return true; }
            object value;
            if (!_values.TryGetValue(key, out value)) return false;
            // Values are converted to the requested type with the invariant culture, so the string
            // "12" reads back as the int 12. A type that cannot be converted throws.
            data = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }

        internal static void Write(string path, Campaign campaign, IEnumerable<CampaignBehaviorBase> behaviors)
        {
            var save = new SaveGame(true);
            foreach (CampaignBehaviorBase behavior in behaviors) behavior.SyncData(save);
            // Only int values are marked "int". Every other value is written as invariant text and
            // read back as a string, so a float 0.5 is saved as "0.5" and turned back into 0.5 by
            // the ChangeType in SyncData.
            new XElement("save", new XAttribute("time", campaign.CurrentTime.ToHours),
                campaign.Heroes.Select(hero => new XElement("hero", new XAttribute("id", hero.CharacterObject.StringId),
                    new XAttribute("name", hero.Name), new XAttribute("first", hero.FirstName), new XAttribute("birthday", hero.BirthDay.ToHours),
                    new XAttribute("race", hero.CharacterObject.Race), new XAttribute("female", hero.IsFemale), hero.BodyProperties.ToString())),
                save._values.Select(value => new XElement("value", new XAttribute("key", value.Key), new XAttribute("type", value.Value is int ? "int" : "string"),
                    Convert.ToString(value.Value, CultureInfo.InvariantCulture)))).Save(path);
        }

        /// <summary>Puts the saved heroes and clock on the fresh campaign, then lets the behaviours read.</summary>
        internal static void Read(string path, Campaign campaign, IEnumerable<CampaignBehaviorBase> behaviors)
        {
            XElement root = XElement.Load(path);
            campaign.SetTime(CampaignTime.Hours((double)root.Attribute("time")));
            foreach (XElement saved in root.Elements("hero"))
            {
                // First throws when a saved id is missing from the campaign, so a save loads only
                // into a campaign holding the same heroes. Heroes absent from the file keep their
                // fresh values.
                Hero hero = campaign.Heroes.First(h => h.CharacterObject.StringId == (string)saved.Attribute("id"));
                BodyProperties body;
                // The hero's body is kept as the element's text, in the form
                // BodyProperties.ToString gives.
                BodyProperties.FromString(saved.Value, out body);
                hero.SetName(new TextObject((string)saved.Attribute("name")), new TextObject((string)saved.Attribute("first")));
                hero.SetBirthDay(CampaignTime.Hours((double)saved.Attribute("birthday")));
                hero.CharacterObject.Race = (int)saved.Attribute("race");
                // The hero's sex is stored on its character object, like its race.
                hero.IsFemale = (bool)saved.Attribute("female");
                hero.StaticBodyProperties = body.StaticProperties;
                hero.Weight = body.Weight;
                hero.Build = body.Build;
            }
            var load = new SaveGame(false);
            foreach (XElement value in root.Elements("value"))
                load._values[(string)value.Attribute("key")] = (string)value.Attribute("type") == "int" ? (object)(int)value : value.Value;
            // Behaviours read only after the heroes and the clock are restored, so they see the
            // loaded campaign.
            foreach (CampaignBehaviorBase behavior in behaviors) behavior.SyncData(load);
        }
    }
}
