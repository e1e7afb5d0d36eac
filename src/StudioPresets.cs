/*
 * Moves the face generator's current appearance in and out as XML. Serialize reads the
 * BodyGenerator from FaceGenVM's private field along with race, gender and dirt. Apply parses and
 * checks every value before changing anything, then applies the result with a FaceRestore point
 * captured for rollback. Export and Import go through the clipboard; Save and Load go through .xml
 * files in a presets folder under the user's Documents directory. Every user action runs inside
 * Guard, so failures are logged and shown as a game message instead of escaping into the UI.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;

namespace DRADATO.CharacterStudio
{
    /// <summary>Copies, saves and loads the combined appearance state.</summary>
    internal static class StudioPresets
    {
        /// <summary>
        /// Root element name of a full preset. Apply also accepts a bare BodyProperties root.
        /// </summary>
        private const string Format = "DradatoAppearance";

        private static string Folder
        {
            get
            {
                // Recomputed on every access from the Personal special folder.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Mount and Blade II Bannerlord", "Configs", "RenbeVo", "Presets");
            }
        }

        private static BodyGenerator Generator(FaceGenVM vm)
        {
            // Reads the private "_bodyGenerator" field through reflection.
            return (BodyGenerator)AccessTools.Field(typeof(FaceGenVM), "_bodyGenerator").GetValue(vm);
        }

        private static string Serialize(FaceGenVM vm)
        {
            BodyGenerator generator = Generator(vm);
            // Writes version 1, race, gender, dirt as a round-trip string and the body element
            // from AppearanceData.WriteBody.
            return new XElement(Format,
                new XAttribute("version", 1),
                new XAttribute("race", generator.Race),
                new XAttribute("female", generator.IsFemale),
                new XAttribute("dirt", Face.GetDirt(vm).ToString("R", CultureInfo.InvariantCulture)),
                AppearanceData.WriteBody(generator.CurrentBodyProperties)).ToString();
        }

        private static void Apply(FaceGenVM vm, string xml)
        {
            // The 128 K-character limit is checked here and again by the reader settings below.
            if (string.IsNullOrWhiteSpace(xml) || xml.Length > 128 * 1024)
                throw new FormatException("The appearance data is empty or too large.");

            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 128 * 1024
            };
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) doc = XDocument.Load(reader);
            XElement root = doc.Root;
            // Because && binds tighter than ||, this accepts either a bare BodyProperties root or
            // a DradatoAppearance root whose version is exactly "1".
            if (root == null || root.Name.LocalName != "BodyProperties" &&
                (root.Name.LocalName != Format || (string)root.Attribute("version") != "1"))
                throw new FormatException("The appearance preset format is not supported.");
            BodyProperties body = AppearanceData.ReadBody(
                root.Name.LocalName == "BodyProperties" ? root : root.Element("BodyProperties"));

            BodyGenerator current = Generator(vm);
            // Attributes that are missing, as in a bare BodyProperties document, fall back to the
            // generator's current race and gender.
            int race = (int?)root.Attribute("race") ?? current.Race;
            bool female = (bool?)root.Attribute("female") ?? current.IsFemale;
            if (race < 0 || race >= FaceGen.GetRaceCount())
                throw new FormatException("The appearance uses a race that is not installed.");
            // For example, an age of 2.5 or a NaN age is rejected here, before any state changes.
            if (!FiniteInRange(body.Age, 3f, 128f))
                throw new FormatException("Appearance age must be a finite value between 3 and 128.");
            if (!FiniteInRange(body.Weight, 0f, 1f) || !FiniteInRange(body.Build, 0f, 1f))
                throw new FormatException("Appearance weight and build must be finite values between 0 and 1.");
            // A missing dirt attribute keeps the current dirt value.
            float dirt = (float?)root.Attribute("dirt") ?? Face.GetDirt(vm);
            if (!FiniteInRange(dirt, 0f, 1f))
                throw new FormatException("Appearance dirt must be a finite value between 0 and 1.");

            // Validate every field before the first mutation.
            FaceRestore.RestorePoint restore = FaceRestore.Capture(vm);
            try
            {
                vm.SetBodyProperties(body, false, race, female ? 1 : 0, true);
                Face.State(vm).RestoreDirt(dirt);
                Face.Refresh(vm);
            }
            catch
            {
                // Rolls back to the captured state, then rethrows so Guard reports the error.
                FaceRestore.TryRestore(restore);
                throw;
            }
        }

        private static bool FiniteInRange(float value, float minimum, float maximum)
        {
            // NaN fails every comparison, so the explicit checks only matter for infinity, which
            // also covers an open-ended range.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Logs the exception and shows its message in game, so the callers and inquiry callbacks
        /// never throw.
        /// </summary>
        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                StudioLog.Error("Appearance preset", ex);
                InformationManager.DisplayMessage(
                    new InformationMessage("Character Studio: " + ex.Message));
            }
        }

        public static void Export(FaceGenVM vm)
        {
            Guard(() =>
            {
                Input.SetClipboardText(Serialize(vm));
                InformationManager.DisplayMessage(
                    new InformationMessage("Appearance copied, including colors, proportions and dirt."));
            });
        }

        public static void Import(FaceGenVM vm)
        {
            // All checks happen in Apply, so clipboard text gets the same validation as a saved
            // file.
            Guard(() => Apply(vm, Input.GetClipboardText()));
        }

        public static void Save(FaceGenVM vm)
        {
            InformationManager.ShowTextInquiry(new TextInquiryData(
                "Save appearance preset",
                "Choose a name for this appearance. Presets are available across campaigns.",
                true, true, "Save", "Cancel",
                name => Guard(() =>
                {
                    // Runs when the name is confirmed, so the folder is created only if a save
                    // actually happens.
                    Directory.CreateDirectory(Folder);
                    string path = Path.Combine(Folder, name.Trim() + ".xml");
                    Action write = () =>
                    {
                        File.WriteAllText(path, Serialize(vm));
                        InformationManager.DisplayMessage(new InformationMessage(
                            "Saved appearance preset: " + name.Trim()));
                    };
                    // Asks for confirmation before overwriting an existing file. The write is
                    // wrapped in Guard again because it runs later, from the confirmation
                    // callback.
                    if (File.Exists(path))
                        InformationManager.ShowInquiry(new InquiryData(
                            "Replace preset?",
                            "A preset with this name already exists.",
                            true, true, "Replace", "Cancel",
                            () => Guard(write), null));
                    else write();
                }),
                null, false,
                name => Tuple.Create(
                    !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 50 &&
                    name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !name.Contains(".."),
                    "Use 1–50 characters without file-name symbols.")));
        }

        public static void Load(FaceGenVM vm)
        {
            Guard(() =>
            {
                // Creating the folder first keeps GetFiles from throwing on first use.
                Directory.CreateDirectory(Folder);
                // Entries are sorted by display name, and each entry carries its full path as its
                // identifier.
                var files = Directory.GetFiles(Folder, "*.xml").OrderBy(Path.GetFileNameWithoutExtension)
                    .Select(path => new InquiryElement(path, Path.GetFileNameWithoutExtension(path), null)).ToList();
                if (files.Count == 0)
                {
                    InformationManager.DisplayMessage(
                        new InformationMessage("No appearance presets have been saved yet."));
                    return;
                }
                // Minimum and maximum selections are both 1, so items[0] always exists in the
                // callback.
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                    "Load appearance preset",
                    "Select a saved appearance.", files, true, 1, 1,
                    "Load", "Cancel",
                    items => Guard(() => Apply(vm, File.ReadAllText((string)items[0].Identifier))),
                    null, "", true));
            });
        }
    }
}
