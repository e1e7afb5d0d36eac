/*
 * Drives an in-campaign character editor through a chain of selection and text inquiries. A key
 * press on the campaign map opens a chooser, which leads to a character list and then a
 * per-character action menu whose entries rename, retag, export, import, undo or open the
 * appearance screen. Hero edits are written straight onto the hero, with undo values kept in
 * StudioStore. Troop edits are saved as "troop."-prefixed StudioStore entries and rebuilt onto the
 * template by ApplyTroop. Before a troop is first changed, its original range, name, race, sex and
 * dirt are captured in Defaults, so the restore actions and EndCampaign can put them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Bannerlord.UIExtenderEx;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace DRADATO.CharacterStudio
{
    public static class Editor
    {
        /// <summary>
        /// Set by OpenAppearance when the edit screen is pushed and cleared there if opening fails.
        /// While it is non-null, IsOpen is true and Tick, OpenChooser, ShowActions and
        /// OpenAppearance refuse to start anything new.
        /// </summary>
        internal static StudioEditScreen Current;
        /// <summary>
        /// Reflection handle on the _basicName field, used to rename troops directly and by
        /// TroopDefault to capture and put back the original name.
        /// </summary>
        static readonly FieldInfo NameField = AccessTools.Field(typeof(BasicCharacterObject), "_basicName");
        /// <summary>
        /// Reflection setter for BodyPropertyRange, letting ApplyTroop and TroopDefault.Restore
        /// replace a character's whole range object.
        /// </summary>
        static readonly MethodInfo RangeSetter = AccessTools.PropertySetter(typeof(BasicCharacterObject), "BodyPropertyRange");
        /// <summary>
        /// One snapshot per troop template, taken on its first change only. Later captures are
        /// no-ops, so each snapshot holds the state from before the first edit. EndCampaign empties
        /// it after restoring every entry.
        /// </summary>
        static readonly Dictionary<CharacterObject, TroopDefault> Defaults = new Dictionary<CharacterObject, TroopDefault>();
        /// <summary>
        /// Redraw callback supplied by whoever called ShowActions. It is replaced on each
        /// ShowActions call and dropped by EndCampaign.
        /// </summary>
        static Action _refreshPage;
        public static bool IsOpen => Current != null;
        public static CharacterObject ActiveCharacter => Current?.Target;

        public static void RegisterUi(UIExtender ui) { ui.Register(typeof(Editor).Assembly); }

        public static void Tick(float dt)
        {
            // The chooser opens only on the campaign map, outside missions and when no editor is
            // open. A key release fires once per press, so holding F7 does not reopen it on every
            // frame.
            if (IsOpen || Campaign.Current == null || Mission.Current != null) return;
            if (Game.Current?.GameStateManager.ActiveState is MapState && Input.IsKeyReleased(InputKey.F7))
                OpenChooser();
        }

        public static void OpenChooser()
        {
            if (!CanOpen()) return;
            // Each option carries its own action, and Choose invokes the selected one.
            Choose("Character Studio", "Choose a character to edit.", new[] {
                Option("Player character", () => ShowActions(Hero.MainHero.CharacterObject)),
                Option("Player clan", () => ShowCharacters(Hero.AllAliveHeroes.Where(h => h.Clan == Clan.PlayerClan).Select(h => h.CharacterObject).ToList(), 0)),
                Option("Find a hero", () => Search(true)),
                Option("Find a troop", () => Search(false)),
                Option("Campaign appearance settings", () => StudioOptions.Show()) });
        }

        /// <summary>
        /// Hero.MainHero must exist because the first chooser option edits the player character.
        /// </summary>
        static bool CanOpen() { return !IsOpen && Campaign.Current != null && Mission.Current == null && Hero.MainHero != null; }

        static void Search(bool heroes)
        {
            // The search runs only when the text inquiry is accepted; a lone * matches every
            // candidate.
            TextInput("Find a " + (heroes ? "hero" : "troop"), "Enter part of a name or character ID. Use * to show all.", "*", text =>
            {
                string query = text.Trim();
                // Hero mode keeps hero characters that still have a Hero object, and troop mode
                // keeps non-hero templates. Names match by current culture and IDs by ordinal
                // comparison, both ignoring case, and results are sorted by display name. For
                // example, "guard" matches a name "Imperial Guard" or an ID "imperial_guard".
                var found = MBObjectManager.Instance.GetObjectTypeList<CharacterObject>().Where(c => c.IsHero == heroes && (!heroes || c.HeroObject != null) &&
                    (query == "*" || c.Name.ToString().IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                     c.StringId.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(c => c.Name.ToString()).ToList();
                if (found.Count == 0) Notice("No characters matched that search.");
                else ShowCharacters(found, 0);
            });
        }

        static void ShowCharacters(List<CharacterObject> characters, int page)
        {
            // Pages hold 30 characters, so zero-based page 1 shows entries 30 to 59. The
            // navigation options are appended after these and are not counted in the 30.
            var options = characters.Skip(page * 30).Take(30).Select(c => Option(c.Name + " [" + c.StringId + "]", () => ShowActions(c))).ToList();
            if (page > 0) options.Add(Option("Previous page", () => ShowCharacters(characters, page - 1)));
            // Next page appears only when entries remain past this page. With 61 characters, page
            // 1 ends at 60, which is less than 61, so page 2 exists and holds one entry.
            if ((page + 1) * 30 < characters.Count) options.Add(Option("Next page", () => ShowCharacters(characters, page + 1)));
            // The page count rounds up and is at least 1: 61 characters give (61+29)/30 = 3, and 0
            // characters give 1.
            Choose("Choose character", "Page " + (page + 1) + " of " + Math.Max(1, (characters.Count + 29) / 30), options);
        }

        /// <summary>
        /// Heroes get a single body edit. Troops get separate minimum and maximum bodies plus tag
        /// restrictions, since their appearance is a range.
        /// </summary>
        public static void ShowActions(CharacterObject target, Action refreshPage = null)
        {
            if (target == null || !CanOpen()) return;
            // The callback is overwritten even with null, so a callback from a previously shown
            // character never fires for this one.
            _refreshPage = refreshPage;
            var options = new List<InquiryElement>();
            if (target.IsHero)
            {
                options.Add(Option("Edit appearance", () => OpenAppearance(target)));
                options.Add(Option("Appearance progression", () => StudioOptions.ShowCharacter(target)));
            }
            else
            {
                // Endpoint 1 edits the minimum and 2 the maximum. Endpoint 3 writes the same body
                // to both ends and marks the troop uniform, as handled in ApplyAppearance.
                options.Add(Option("Edit minimum appearance", () => OpenAppearance(target, 1)));
                options.Add(Option("Edit maximum appearance", () => OpenAppearance(target, 2)));
                options.Add(Option("Set one appearance for every troop", () => OpenAppearance(target, 3)));
                options.Add(Option("Edit hairstyle tags", () => EditTags(target, "hair", target.BodyPropertyRange.HairTags)));
                options.Add(Option("Edit beard tags", () => EditTags(target, "beard", target.BodyPropertyRange.BeardTags)));
                options.Add(Option("Edit tattoo tags", () => EditTags(target, "tattoo", target.BodyPropertyRange.TattooTags)));
            }
            options.Add(Option("Rename character", () => Rename(target)));
            options.Add(Option("Export appearance to clipboard", () => Export(target)));
            options.Add(Option("Import appearance from clipboard", () => Import(target)));
            // Undo entries are offered only once a saved undo value exists in StudioStore.
            if (target.IsHero && StudioStore.Get(target.StringId, "edit.undo.body", null) != null) options.Add(Option("Undo last appearance edit", () => UndoHero(target)));
            if (target.IsHero && StudioStore.Get(target.StringId, "edit.undo.name", null) != null) options.Add(Option("Undo last name change", () => UndoName(target)));
            // Restore options appear only when the troop has at least one saved "troop."-prefixed
            // entry.
            if (!target.IsHero && StudioStore.Enumerate().Any(e => e.Id == target.StringId && e.Key.StartsWith("troop.", StringComparison.Ordinal)))
            {
                options.Add(Option("Restore original troop appearance", () => RestoreTroopAppearance(target)));
                options.Add(Option("Restore original troop name", () => RestoreTroopName(target)));
                options.Add(Option("Restore original troop", () => RestoreTroop(target)));
            }
            Choose(target.Name + " — Character Studio", target.IsHero ? "Appearance and identity" : "Troop appearance ranges apply to units spawned from this character template.", options);
        }

        /// <summary>
        /// The Action itself is stored as the element's identifier, and Choose recovers and invokes
        /// it.
        /// </summary>
        static InquiryElement Option(string label, Action action) { return new InquiryElement(action, label, new EmptyImageIdentifier()); }
        static void Choose(string title, string description, IEnumerable<InquiryElement> options)
        {
            // Exactly one selection is required (minimum and maximum 1). Any exception thrown by
            // the chosen action is logged and shown instead of leaving the inquiry callback.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(title, description, options.ToList(), true, 1, 1, "Continue", "Cancel", selected =>
            {
                try { (selected.FirstOrDefault()?.Identifier as Action)?.Invoke(); }
                catch (Exception ex) { Fail("Unable to open character option.", ex); }
            }, null, "", false), true, false);
        }

        static void TextInput(string title, string description, string initial, Action<string> accept)
        {
            InformationManager.ShowTextInquiry(new TextInquiryData(title, description, true, true, "Apply", "Cancel", value =>
            {
                // A null result is passed on as an empty string, so accept callbacks can Trim
                // without a null check.
                try { accept(value ?? ""); }
                catch (Exception ex) { Fail("Unable to apply character change.", ex); }
            }, null, false, null, "", initial), true, false);
        }

        static void Rename(CharacterObject target)
        {
            TextInput("Rename " + target.Name, "Enter the character's new name.", target.Name.ToString(), value =>
            {
                value = value.Trim();
                // Names are checked after trimming. For example, "  Ragnar  " becomes "Ragnar",
                // which is 6 characters and passes; an empty, over-long or control-character name
                // is refused.
                if (value.Length == 0 || value.Length > 100 || value.Any(char.IsControl)) { Notice("Use a name from 1 to 100 characters without control characters."); return; }
                if (target.IsHero)
                {
                    // Only one level of name undo is kept: each rename overwrites the previously
                    // saved name and first name.
                    StudioStore.Set(target.StringId, "edit.undo.name", target.HeroObject.Name.ToString());
                    StudioStore.Set(target.StringId, "edit.undo.first", target.HeroObject.FirstName.ToString());
                    target.HeroObject.SetName(new TextObject(value), new TextObject(value));
                }
                else
                {
                    // The default is captured before the name changes, so the original name can
                    // still be restored later.
                    CaptureDefault(target);
                    StudioStore.Set(target.StringId, "troop.name", value);
                    // The name is set directly as well as stored, so it shows at once; ApplyTroop
                    // would set the same value from troop.name.
                    NameField.SetValue(target, new TextObject(value));
                }
                RefreshPage();
                Notice("Character renamed to " + value + ".");
            });
        }

        static void EditTags(CharacterObject target, string kind, string current)
        {
            // The initial text is * when the troop has no tag restriction.
            TextInput("Edit " + kind + " tags", "Enter comma-separated native tags. Use * to clear the restriction. Saving tags switches a uniform troop back to generated appearance ranges.", string.IsNullOrEmpty(current) ? "*" : current, text =>
            {
                CaptureDefault(target);
                // A lone * is stored as an empty string. ApplyTroop applies that empty value as
                // the tags instead of falling back to the captured defaults.
                StudioStore.Set(target.StringId, "troop." + kind, text.Trim() == "*" ? "" : text.Trim());
                // Removing troop.uniform makes the troop count as a range again, while the stored
                // minimum and maximum bodies are kept.
                StudioStore.Remove(target.StringId, "troop.uniform");
                ApplyTroop(target);
                RefreshPage();
                Notice("Troop " + kind + " tags saved.");
            });
        }

        /// <summary>
        /// Endpoint 0 edits a hero, 1 a troop minimum, 2 its maximum and 3 both. imported, race and
        /// female preset the screen, while dirt and pending are written into StudioStore for the
        /// target.
        /// </summary>
        public static void OpenAppearance(CharacterObject target, int endpoint = 0, BodyProperties? imported = null, int? race = null, bool? female = null, string dirt = null, IDictionary<string, string> pending = null)
        {
            if (target == null || !CanOpen()) return;
            // A troop opened without an endpoint edits both ends.
            if (!target.IsHero && endpoint == 0) endpoint = 3;
            // An out-of-range imported body throws before anything is changed, and the exception
            // reaches the calling inquiry's handler.
            if (imported.HasValue) ValidateBody(imported.Value, race ?? target.Race);
            if (!target.IsHero) CaptureDefault(target);
            // The dirt and pending values are written only after BeginEdit. Any failure from here
            // on calls the matching CancelEdit.
            StudioStore.BeginEdit(target.StringId);
            try
            {
                if (dirt != null) StudioStore.Set(target.StringId, "dirt", dirt);
                if (pending != null) foreach (var kv in pending) StudioStore.Set(target.StringId, kv.Key, kv.Value);
                Current = new StudioEditScreen(target, endpoint, imported, race, female);
                ScreenManager.PushScreen(Current);
            }
            catch (Exception ex)
            {
                // Current is cleared so IsOpen turns false and the editor can be opened again.
                Current = null; StudioStore.CancelEdit(); Fail("Unable to open the appearance editor.", ex);
            }
        }

        /// <summary>
        /// Applies the finished body. originalMin and originalMax are the character's range before
        /// editing: they serve as undo data for heroes and as first-time end values for troops.
        /// </summary>
        internal static void ApplyAppearance(CharacterObject target, int endpoint, BodyProperties body, int race, bool female, BodyProperties originalMin, BodyProperties originalMax)
        {
            // The body is validated first, so nothing is written when it is out of range.
            ValidateBody(body, race);
            if (target.IsHero)
            {
                var hero = target.HeroObject;
                // The undo values are saved before the hero changes, so UndoHero can reopen the
                // editor with the previous body, race and sex.
                StudioStore.Set(target.StringId, "edit.undo.body", AppearanceData.SerializeBody(originalMin));
                StudioStore.Set(target.StringId, "edit.undo.race", target.Race.ToString(CultureInfo.InvariantCulture));
                StudioStore.Set(target.StringId, "edit.undo.sex", hero.IsFemale ? "1" : "0");
                hero.StaticBodyProperties = body.StaticProperties;
                hero.Weight = body.Weight; hero.Build = body.Build; target.Race = race; hero.IsFemale = female;
                // Age is stored as a birthday: an age of 30 sets the birthday 30 years before now.
                // It is changed only when it differs, so an unchanged age keeps the existing
                // birthday.
                if (body.Age != hero.Age) hero.SetBirthDay(CampaignTime.YearsFromNow(-body.Age));
                // Only the main hero's change is announced to the campaign.
                if (hero == Hero.MainHero) CampaignEventDispatcher.Instance.OnPlayerBodyPropertiesChanged();
            }
            else
            {
                CaptureDefault(target);
                // A missing end is seeded with its pre-edit value, so editing only the minimum
                // with endpoint 1 still leaves a stored maximum.
                if (StudioStore.Get(target.StringId, "troop.min", null) == null) StudioStore.Set(target.StringId, "troop.min", AppearanceData.SerializeBody(originalMin));
                if (StudioStore.Get(target.StringId, "troop.max", null) == null) StudioStore.Set(target.StringId, "troop.max", AppearanceData.SerializeBody(originalMax));
                if (endpoint == 1 || endpoint == 3) StudioStore.Set(target.StringId, "troop.min", AppearanceData.SerializeBody(body));
                if (endpoint == 2 || endpoint == 3) StudioStore.Set(target.StringId, "troop.max", AppearanceData.SerializeBody(body));
                // Endpoint 3 marks the troop uniform, and editing a single end removes that mark.
                if (endpoint == 3) StudioStore.Set(target.StringId, "troop.uniform", "1");
                else StudioStore.Remove(target.StringId, "troop.uniform");
                StudioStore.Set(target.StringId, "troop.race", race.ToString(CultureInfo.InvariantCulture));
                StudioStore.Set(target.StringId, "troop.sex", female ? "1" : "0");
                ApplyTroop(target);
            }
        }

        /// <summary>
        /// Requires an age from 0 to 128, a race index below FaceGen.GetRaceCount(), and weight and
        /// build from 0 to 1; NaN or infinity fails. A failure throws InvalidOperationException
        /// with a message meant for the user.
        /// </summary>
        static void ValidateBody(BodyProperties body, int race)
        {
            if (float.IsNaN(body.Age) || float.IsInfinity(body.Age) || body.Age < 0f || body.Age > 128f) throw new InvalidOperationException("The appearance age must be between 0 and 128.");
            if (race < 0 || race >= FaceGen.GetRaceCount()) throw new InvalidOperationException("This appearance requires a race that is not installed.");
            if (float.IsNaN(body.Weight) || float.IsInfinity(body.Weight) || body.Weight < 0f || body.Weight > 1f || float.IsNaN(body.Build) || float.IsInfinity(body.Build) || body.Build < 0f || body.Build > 1f)
                throw new InvalidOperationException("The appearance has invalid weight or build values.");
        }

        static void UndoHero(CharacterObject target)
        {
            // Returns quietly if the undo body is missing or unreadable. The race falls back to
            // the current race, and the character is female only when "1" is stored.
            if (!AppearanceData.TryReadBody(StudioStore.Get(target.StringId, "edit.undo.body", ""), out BodyProperties body)) return;
            int race = ParseInt(StudioStore.Get(target.StringId, "edit.undo.race", null), target.Race);
            bool female = StudioStore.Get(target.StringId, "edit.undo.sex", null) == "1";
            // Reopens the editor preset with the saved values instead of applying them directly.
            OpenAppearance(target, 0, body, race, female, StudioStore.Get(target.StringId, "edit.undo.dirt", null));
        }

        static void UndoName(CharacterObject target)
        {
            string name = StudioStore.Get(target.StringId, "edit.undo.name", null);
            if (name == null) return;
            // The first name falls back to the saved full name when none was stored.
            target.HeroObject.SetName(new TextObject(name), new TextObject(StudioStore.Get(target.StringId, "edit.undo.first", name)));
            StudioStore.Remove(target.StringId, "edit.undo.name"); StudioStore.Remove(target.StringId, "edit.undo.first"); RefreshPage(); Notice("Previous character name restored.");
        }

        /// <summary>
        /// Only the first capture per template is kept.
        /// </summary>
        static void CaptureDefault(CharacterObject target) { if (!Defaults.ContainsKey(target)) Defaults.Add(target, new TroopDefault(target)); }

        /// <summary>
        /// Rebuilds a troop from its Defaults snapshot plus whatever troop.* keys exist. Removing a
        /// key therefore makes that property revert to its captured original.
        /// </summary>
        static void ApplyTroop(CharacterObject target)
        {
            CaptureDefault(target);
            var defaults = Defaults[target];
            BodyProperties min = defaults.Range.BodyPropertyMin, max = defaults.Range.BodyPropertyMax;
            string text = StudioStore.Get(target.StringId, "troop.min", null);
            // A body that is stored but unreadable throws instead of quietly using the default.
            if (text != null && !AppearanceData.TryReadBody(text, out min)) throw new InvalidOperationException("The saved minimum appearance is invalid.");
            text = StudioStore.Get(target.StringId, "troop.max", null);
            if (text != null && !AppearanceData.TryReadBody(text, out max)) throw new InvalidOperationException("The saved maximum appearance is invalid.");
            int race = ParseInt(StudioStore.Get(target.StringId, "troop.race", null), defaults.Race);
            ValidateBody(min, race); ValidateBody(max, race);
            // A new range object is built on every call, and the snapshot's range is only read
            // here.
            var range = new MBBodyProperty();
            range.Init(min, max);
            range.HairTags = StudioStore.Get(target.StringId, "troop.hair", defaults.Range.HairTags);
            range.BeardTags = StudioStore.Get(target.StringId, "troop.beard", defaults.Range.BeardTags);
            range.TattooTags = StudioStore.Get(target.StringId, "troop.tattoo", defaults.Range.TattooTags);
            RangeSetter.Invoke(target, new object[] { range });
            target.Race = race;
            // Sex falls back to the captured value, using the same "1"/"0" encoding.
            target.IsFemale = StudioStore.Get(target.StringId, "troop.sex", defaults.Female ? "1" : "0") == "1";
            text = StudioStore.Get(target.StringId, "troop.name", null);
            // When no name is stored, the captured TextObject itself is put back.
            NameField.SetValue(target, text == null ? defaults.Name : new TextObject(text));
        }

        /// <summary>
        /// Resets templates to their captured originals, then reapplies every troop that has saved
        /// troop.* entries. IDs that no longer resolve, or that resolve to heroes, are skipped, and
        /// a failure on one troop is logged while the loop continues.
        /// </summary>
        public static void RestoreCampaignOverrides()
        {
            EndCampaign();
            foreach (string id in StudioStore.Enumerate().Where(e => e.Key.StartsWith("troop.", StringComparison.Ordinal)).Select(e => e.Id).Distinct().ToArray())
            {
                var troop = MBObjectManager.Instance.GetObject<CharacterObject>(id);
                if (troop != null && !troop.IsHero)
                    try { ApplyTroop(troop); }
                    catch (Exception ex) { StudioLog.Error("Unable to restore troop " + id, ex); }
            }
        }

        /// <summary>
        /// Puts every captured template back and forgets the snapshots, so the next edit captures
        /// afresh.
        /// </summary>
        public static void EndCampaign()
        {
            foreach (var pair in Defaults)
                try { pair.Value.Restore(pair.Key); }
                catch (Exception ex) { StudioLog.Error("Unable to restore original troop definition " + pair.Key.StringId, ex); }
            Defaults.Clear();
            _refreshPage = null;
        }

        static void RestoreTroop(CharacterObject target)
        {
            // ToArray collects the matches before removal, so the store is not modified while it
            // is being enumerated.
            foreach (var entry in StudioStore.Enumerate().Where(e => e.Id == target.StringId && e.Key.StartsWith("troop.", StringComparison.Ordinal)).ToArray()) StudioStore.Remove(entry.Id, entry.Key);
            // morph and dirt are removed separately because they do not carry the troop. prefix.
            StudioStore.Remove(target.StringId, "morph"); StudioStore.Remove(target.StringId, "dirt");
            // Without a captured default, the live character is left as it is.
            if (Defaults.TryGetValue(target, out TroopDefault defaults)) defaults.Restore(target);
            RefreshPage();
            Notice("Original troop appearance, tags, and name restored.");
        }

        static void RestoreTroopAppearance(CharacterObject target)
        {
            // Name and tag keys are kept, and ApplyTroop then rebuilds the body, race and sex from
            // the defaults.
            foreach (var key in new[] { "troop.min", "troop.max", "troop.race", "troop.sex", "troop.uniform", "morph", "dirt" }) StudioStore.Remove(target.StringId, key);
            ApplyTroop(target);
            // ApplyTroop does not set dirt, so it is reset from the snapshot here.
            if (Defaults.TryGetValue(target, out TroopDefault defaults)) target.FaceDirtAmount = defaults.Dirt;
            RefreshPage(); Notice("Original troop appearance restored. Name and tag choices are preserved.");
        }

        static void RestoreTroopName(CharacterObject target)
        {
            StudioStore.Remove(target.StringId, "troop.name"); ApplyTroop(target); RefreshPage(); Notice("Original troop name restored.");
        }

        /// <summary>
        /// Heroes export race, sex, dirt and the minimum body, while troops also export the
        /// maximum, the uniform flag and the tags. Dirt prefers the stored value and otherwise
        /// writes the current amount in round-trip "R" format.
        /// </summary>
        static void Export(CharacterObject target)
        {
            var doc = new XElement("DradatoAppearance", new XAttribute("version", "1"), new XAttribute("race", target.Race), new XAttribute("female", target.IsFemale),
                new XAttribute("dirt", StudioStore.Get(target.StringId, "dirt", target.FaceDirtAmount.ToString("R", CultureInfo.InvariantCulture))),
                AppearanceData.WriteBody(target.GetBodyPropertiesMin()));
            if (!target.IsHero) doc.Add(new XElement("Maximum", AppearanceData.SerializeBody(target.GetBodyPropertiesMax())));
            if (!target.IsHero) doc.Add(new XAttribute("uniform", StudioStore.Get(target.StringId, "troop.uniform", null) == "1"));
            if (!target.IsHero) doc.Add(new XElement("HairTags", target.BodyPropertyRange.HairTags), new XElement("BeardTags", target.BodyPropertyRange.BeardTags), new XElement("TattooTags", target.BodyPropertyRange.TattooTags));
            // The XML is written on one line, without indentation.
            Input.SetClipboardText(doc.ToString(SaveOptions.DisableFormatting));
            Notice("Appearance copied to the clipboard, including body ranges and dirt. Paste it into a text file to keep a preset.");
        }

        static void Import(CharacterObject target)
        {
            string text = Input.GetClipboardText();
            // Empty text, or text over 65536 characters, is rejected before parsing.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 65536) { Notice("The clipboard does not contain a valid appearance preset."); return; }
            XElement doc;
            try
            {
                // DTDs are prohibited, no resolver is used and the document is capped at 65536
                // characters.
                using (var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 }))
                    doc = XElement.Load(reader);
            }
            catch { Notice("Copy a Character Studio preset or native BodyProperties value before importing."); return; }
            // A bare native BodyProperties element opens the editor at once with only the body,
            // and a troop edits both ends.
            if (doc.Name == "BodyProperties" && AppearanceData.TryReadBody(text, out BodyProperties anyBody)) { OpenAppearance(target, target.IsHero ? 0 : 3, anyBody); return; }
            // Otherwise only a version "1" DradatoAppearance with a readable BodyProperties child
            // is accepted.
            if (doc.Name != "DradatoAppearance" || (string)doc.Attribute("version") != "1" || doc.Element("BodyProperties") == null || !AppearanceData.TryReadBody(doc.Element("BodyProperties").ToString(), out BodyProperties body)) { Notice("This appearance preset format is not supported."); return; }
            int race = ParseInt((string)doc.Attribute("race"), target.Race);
            // A missing or unparsable race falls back to the target's race, while a parsed race
            // outside the installed range is refused.
            if (race < 0 || race >= FaceGen.GetRaceCount()) { Notice("This appearance requires a race that is not installed."); return; }
            bool female = bool.TryParse((string)doc.Attribute("female"), out bool parsedFemale) ? parsedFemale : target.IsFemale;
            string dirt = (string)doc.Attribute("dirt");
            // Dirt must parse with invariant culture to a value from 0 to 1. A missing attribute
            // leaves dirt null, so OpenAppearance writes nothing for it.
            if (dirt != null && (!float.TryParse(dirt, NumberStyles.Float, CultureInfo.InvariantCulture, out float dirtAmount) || float.IsNaN(dirtAmount) || float.IsInfinity(dirtAmount) || dirtAmount < 0f || dirtAmount > 1f)) { Notice("The appearance has an invalid dirt value."); return; }
            // pending collects troop values that OpenAppearance writes after BeginEdit.
            var pending = new Dictionary<string, string>();
            int endpoint = target.IsHero ? 0 : 3;
            if (!target.IsHero)
            {
                if (doc.Element("Maximum") != null)
                {
                    if (!AppearanceData.TryReadBody(doc.Element("Maximum").Value, out BodyProperties max))
                    { Notice("The maximum troop appearance is invalid."); return; }
                    ValidateBody(max, race);
                    pending["troop.max"] = AppearanceData.SerializeBody(max);
                    endpoint = 1; // Importing a range opens the minimum editor first.
                }
                if (doc.Attribute("uniform") != null)
                {
                    if (!bool.TryParse((string)doc.Attribute("uniform"), out bool uniform))
                    { Notice("The preset has an invalid uniform-appearance setting."); return; }
                    if (uniform)
                    {
                        // A uniform preset that also carries a maximum must serialize exactly like
                        // its minimum; then both ends are edited.
                        if (pending.TryGetValue("troop.max", out string max) && max != AppearanceData.SerializeBody(body))
                        { Notice("A uniform troop preset must have matching appearance endpoints."); return; }
                        endpoint = 3;
                    }
                }
                // Each tag element present in the preset is stored as-is, even when it is empty.
                foreach (string[] m in new[] { new[] { "HairTags", "hair" }, new[] { "BeardTags", "beard" }, new[] { "TattooTags", "tattoo" } })
                    if (doc.Element(m[0]) != null) pending["troop." + m[1]] = doc.Element(m[0]).Value;
            }
            OpenAppearance(target, endpoint, body, race, female, dirt, pending);
        }

        /// <summary>
        /// Parses with invariant culture; null or bad text yields the fallback.
        /// </summary>
        static int ParseInt(string value, int fallback) { return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : fallback; }
        /// <summary>
        /// A throwing refresh callback is logged and never interrupts the action that asked for the
        /// refresh.
        /// </summary>
        internal static void RefreshPage() { try { _refreshPage?.Invoke(); } catch (Exception ex) { StudioLog.Error("Unable to refresh encyclopedia character preview", ex); } }
        internal static void Notice(string text) { InformationManager.DisplayMessage(new InformationMessage("[DRADATO] " + text)); }
        internal static void Fail(string text, Exception ex) { StudioLog.Error(text, ex); Notice(text + " " + ex.Message); }
        /// <summary>
        /// Snapshot of a troop template before its first change. Range keeps the original object
        /// reference, and Restore puts every captured value back, including face dirt.
        /// </summary>
        sealed class TroopDefault
        {
            internal readonly MBBodyProperty Range; internal readonly TextObject Name; internal readonly int Race; internal readonly bool Female; internal readonly float Dirt;
            internal TroopDefault(CharacterObject target) { Range = target.BodyPropertyRange; Name = (TextObject)NameField.GetValue(target); Race = target.Race; Female = target.IsFemale; Dirt = target.FaceDirtAmount; }
            internal void Restore(CharacterObject target) { RangeSetter.Invoke(target, new object[] { Range }); NameField.SetValue(target, Name); target.Race = Race; target.IsFemale = Female; target.FaceDirtAmount = Dirt; }
        }
    }
}
