/*
 * Execute either answers the open inquiry or runs a command, by checking
 * InformationManager.OpenInquiry on every line. After each line, Flush prints any screen or
 * inquiry change, comparing against the last one it showed. Start must run before Execute, because
 * it creates the module instance and the first campaign. Save, load, new and end tear down the
 * current campaign with EndCampaign and rebuild one with StartCampaign. The face-generator
 * commands find their view model through the top screen, and reach UIExtenderEx mixins through
 * reflection on their DataSource attributes.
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
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.MountAndBlade.View.Tableaus;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace RenbeVo.Host
{
    /// <summary>
    /// Does the host game's part: loads the module named by its SubModule.xml, calls its lifecycle
    /// in the game's order, plays a sandbox campaign and carries out one command a line, printing
    /// what the game would show. A module callback that throws is reported and the game goes on.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Each simulated frame hands this many seconds, one sixtieth, to the module's tick and to
        /// ScreenManager.Tick.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private readonly TextWriter _out;
        private readonly string _moduleFolder;
        /// <summary>
        /// Maps each XmlName id in the manifest to a full path under ModuleData with ".xml" added.
        /// A repeated id keeps the last path. Only the "Skins" and "GameText" entries are used, and
        /// each only when present.
        /// </summary>
        private readonly Dictionary<string, string> _moduleXmls = new Dictionary<string, string>();
        private MBSubModuleBase _module;
        private CampaignGameStarter _starter;
        /// <summary>
        /// The inquiry and screen Flush last printed, compared by reference, so each new one is
        /// printed once rather than on every line.
        /// </summary>
        private object _shownInquiry;
        private ScreenBase _shownScreen;

        /// <summary>The current campaign's behaviours and models.</summary>
        public CampaignGameStarter Starter { get { return _starter; } }

        /// <summary>
        /// A null moduleFolder makes the host search upward for one, which throws if nothing is
        /// found.
        /// </summary>
        public GameHost(TextWriter output, string moduleFolder = null)
        {
            _out = output;
            _moduleFolder = moduleFolder ?? FindModuleFolder();
        }

        /// <summary>The module beside the checkout: the nearest "module" folder above the program.</summary>
        public static string FindModuleFolder()
        {
            // The working directory is searched before the program's base directory, and each is
            // walked up to the root. The first folder holding module/SubModule.xml wins, so
            // running from repo/host/bin/Debug finds repo/module.
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
                    if (File.Exists(Path.Combine(folder.FullName, "module", "SubModule.xml"))) return Path.Combine(folder.FullName, "module");
            throw new DirectoryNotFoundException("No module/SubModule.xml was found above " + AppContext.BaseDirectory);
        }

        /// <summary>Loads the module, starts it the way the game does and begins a campaign.</summary>
        public void Start()
        {
            // Subscribed before the module is loaded, so messages the module shows from its own
            // callbacks are echoed too.
            InformationManager.MessageDisplayed += message => _out.WriteLine("[message] " + message);
            // The game keeps its files in the user's documents folder, which it makes if missing.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
            XElement manifest = XElement.Load(Path.Combine(_moduleFolder, "SubModule.xml"));
            // Only the first SubModule element is read, and a manifest without SubModules or
            // SubModule ends in a NullReferenceException here.
            XElement sub = manifest.Element("SubModules").Element("SubModule");
            string dll = Path.Combine(_moduleFolder, "bin", "Win64_Shipping_Client", (string)sub.Element("DLLName").Attribute("value"));
            // GetType is called with throwOnError true, so a class name missing from the DLL
            // throws instead of giving null.
            Type type = Assembly.LoadFrom(dll).GetType((string)sub.Element("SubModuleClassType").Attribute("value"), true);
            // The class needs a public parameterless constructor, and the cast fails if it does
            // not derive from MBSubModuleBase.
            _module = (MBSubModuleBase)Activator.CreateInstance(type);
            foreach (XElement xml in manifest.Descendants("XmlName"))
                _moduleXmls[(string)xml.Attribute("id")] = Path.Combine(_moduleFolder, "ModuleData", (string)xml.Attribute("path") + ".xml");
            _out.WriteLine("Loaded module " + (string)manifest.Element("Id").Attribute("value") + " " + (string)manifest.Element("Version").Attribute("value") + " (" + type.FullName + ")");
            // Deform keys are loaded before OnSubModuleLoad, so the module's first callback can
            // already use them.
            if (_moduleXmls.ContainsKey("Skins")) MBBodyProperties.LoadModuleDeformKeys(_moduleXmls["Skins"]);
            // Runs the same order as the game: submodule load, then the moment before the first
            // screen, then the campaign and its game-start callbacks.
            Call("OnSubModuleLoad");
            Call("OnBeforeInitialModuleScreenSetAsRoot");
            StartCampaign(null);
            // Reports any screen or inquiry the module opened while starting, before the first
            // command is read.
            Flush();
        }

        /// <summary>
        /// Looks the callback up on MBSubModuleBase, with non-public included because its lifecycle
        /// methods are protected. Invoke then dispatches to the module's override. Only exceptions
        /// thrown inside the callback are caught and printed, so the host keeps running. A name not
        /// found on MBSubModuleBase is not caught here.
        /// </summary>
        private void Call(string callback, params object[] arguments)
        {
            try
            {
                typeof(MBSubModuleBase).GetMethod(callback, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(_module, arguments);
            }
            catch (TargetInvocationException e)
            {
                _out.WriteLine("[module error] " + callback + ": " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }

        /// <summary>
        /// Order matters here. The starter's behaviours and model are added before the Campaign is
        /// built from it. Heroes exist before OnGameStart, so the module sees them. Events are
        /// registered after OnGameStart, so behaviours the module adds there are registered too. A
        /// save is read only after all of that.
        /// </summary>
        private void StartCampaign(string saveFile)
        {
            var game = new Game();
            // Game.Current is set before anything else, because the calls below and the module's
            // callbacks reach the game through it.
            Game.Current = game;
            game.GameStateManager.PushState(new MapState());
            MBObjectManager.Init();
            _starter = new CampaignGameStarter();
            // Behaviours go in before the module's OnGameStart, so any the module adds come after
            // these natives in CampaignBehaviors and in event registration.
            foreach (CampaignBehaviorBase behavior in new CampaignBehaviorBase[] { new AgingCampaignBehavior(), new DynamicBodyCampaignBehavior(),
                new BannerCampaignBehavior(), new HeroSpawnCampaignBehavior(), new TeleportationCampaignBehavior() }) _starter.AddBehavior(behavior);
            _starter.AddModel(new DefaultAgeModel());
            // Campaign.Current changes here, and each campaign has its own event lists. Listeners
            // registered below therefore belong to this campaign only.
            Campaign.Current = new Campaign(_starter);
            Sandbox.Populate(Campaign.Current);
            Call("OnGameStart", game, _starter);
            foreach (CampaignBehaviorBase behavior in _starter.CampaignBehaviors) behavior.RegisterEvents();
            // Registered again for every campaign, because the previous campaign's listeners left
            // with it.
            CampaignEvents.PlayerBodyPropertiesChangedEvent.AddNonSerializedListener(this, () => _out.WriteLine("[campaign] The player's appearance changed."));
            // The texts are loaded while the game initializes, after its start.
            game.GameTextManager = new GameTextManager();
            // Game texts come from the module's GameText XML only when the manifest names one.
            if (_moduleXmls.ContainsKey("GameText")) game.GameTextManager.LoadGameTexts(_moduleXmls["GameText"]);
            // A save is applied after the texts and before OnSessionLaunched. That way behaviours
            // already hold their saved values when the session-launched listeners and
            // OnGameInitializationFinished run.
            if (saveFile != null) SaveGame.Read(saveFile, Campaign.Current, _starter.CampaignBehaviors);
            CampaignEvents.OnSessionLaunchedEvent.Invoke(_starter);
            Call("OnGameInitializationFinished", game);
            // Prints every hero as id, name and clan, then counts the registered characters that
            // are not heroes: the troop templates.
            _out.WriteLine("Campaign: " + string.Join(", ", Hero.AllAliveHeroes.Select(h => h.CharacterObject.StringId + " (" + h.Name + ", " + h.Clan.Name + ")")) +
                "; " + MBObjectManager.Instance.GetObjectTypeList<CharacterObject>().Count(c => !c.IsHero) + " troop templates.");
        }

        /// <summary>
        /// Screens are popped and the inquiry closed while the campaign still exists. OnGameEnd
        /// receives the game before Mission, Campaign and Game are cleared.
        /// </summary>
        private void EndCampaign()
        {
            while (ScreenManager.TopScreen != null) ScreenManager.PopScreen();
            InformationManager.CloseInquiry();
            Call("OnGameEnd", Game.Current);
            Mission.Current = null;
            Campaign.Current = null;
            Game.Current = null;
        }

        /// <summary>Carries out one line; false once the player quits.</summary>
        public bool Execute(string line)
        {
            // Every exception is caught, so a bad command or a failing module callback prints an
            // error and the loop goes on.
            try
            {
                line = line.Trim();
                // "quit" is checked before the inquiry, so it quits even while a question is open.
                // The match is case-sensitive after trimming.
                if (line == "quit") return false;
                if (InformationManager.OpenInquiry != null) Answer(line);
                else Command(line);
            }
            catch (Exception e)
            {
                // Exceptions from reflective calls, such as CallCommand, arrive wrapped in
                // TargetInvocationException. The inner one is printed instead.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                _out.WriteLine("[error] " + inner.GetType().Name + ": " + inner.Message);
            }
            // Runs after errors too, so a screen or inquiry opened before the failure is still
            // shown.
            Flush();
            return true;
        }

        /// <summary>Shows a newly opened inquiry and a screen that opened or closed.</summary>
        private void Flush()
        {
            // The screen is compared by reference. Closing the last screen prints "closed", and a
            // different screen prints its type name.
            if (ScreenManager.TopScreen != _shownScreen)
            {
                _shownScreen = ScreenManager.TopScreen;
                _out.WriteLine(_shownScreen == null ? "[screen] closed" : "[screen] " + _shownScreen.GetType().Name + " open");
            }
            object inquiry = InformationManager.OpenInquiry;
            // Nothing is printed while no inquiry is open, or while it is the one already printed.
            // An inquiry of any other type is recorded as shown but prints nothing.
            if (inquiry == null || inquiry == _shownInquiry) return;
            _shownInquiry = inquiry;
            if (inquiry is MultiSelectionInquiryData choice)
            {
                _out.WriteLine("== " + choice.TitleText + " ==");
                _out.WriteLine(choice.DescriptionText);
                // Choices are numbered from 1, the numbers Answer expects.
                for (int i = 0; i < choice.InquiryElements.Count; i++) _out.WriteLine("  " + (i + 1) + ". " + choice.InquiryElements[i].Title);
                _out.WriteLine("(answer with a number, or cancel)");
            }
            else if (inquiry is TextInquiryData text)
            {
                _out.WriteLine("== " + text.TitleText + " ==");
                _out.WriteLine(text.Text);
                _out.WriteLine("(type the text, or cancel; it reads: " + text.DefaultInputText + ")");
            }
            else if (inquiry is InquiryData question)
            {
                _out.WriteLine("== " + question.TitleText + " ==");
                _out.WriteLine(question.Text);
                _out.WriteLine("  1. " + question.AffirmativeText + "\n  2. " + question.NegativeText);
            }
        }

        /// <summary>
        /// Closes the inquiry before running its action, so an inquiry the action opens is not
        /// closed with it. When input is rejected the inquiry stays open for another try.
        /// </summary>
        private void Answer(string answer)
        {
            object inquiry = InformationManager.OpenInquiry;
            bool cancel = answer.Equals("cancel", StringComparison.OrdinalIgnoreCase);
            if (inquiry is MultiSelectionInquiryData choice)
            {
                var picked = new List<InquiryElement>();
                // Numbers may be split by spaces or commas. Words that are not numbers, and
                // numbers outside 1 to the count, are dropped without notice. Repeats are kept, so
                // "2 2" picks the second element twice and counts as two. With three elements and
                // a range of 1 to 2, "2,3" picks the second and third.
                foreach (string number in answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(number, out int index) && index >= 1 && index <= choice.InquiryElements.Count) picked.Add(choice.InquiryElements[index - 1]);
                // Cancel skips the count check and runs the negative action with an empty list.
                if (!cancel && (picked.Count < choice.MinSelectableOptionCount || picked.Count > choice.MaxSelectableOptionCount))
                {
                    _out.WriteLine("Choose " + choice.MinSelectableOptionCount + " to " + choice.MaxSelectableOptionCount + " of the numbers shown, or cancel.");
                    return;
                }
                InformationManager.CloseInquiry();
                if (cancel) choice.NegativeAction?.Invoke(new List<InquiryElement>());
                else choice.AffirmativeAction?.Invoke(picked);
            }
            else if (inquiry is TextInquiryData text)
            {
                // The text condition is skipped on cancel and when none is set. A false result
                // prints its message and keeps the inquiry open.
                Tuple<bool, string> condition = cancel || text.TextCondition == null ? null : text.TextCondition(answer);
                if (condition != null && !condition.Item1)
                {
                    _out.WriteLine(condition.Item2);
                    return;
                }
                InformationManager.CloseInquiry();
                if (cancel) text.NegativeAction?.Invoke();
                else text.AffirmativeAction?.Invoke(answer);
            }
            else if (inquiry is InquiryData question)
            {
                InformationManager.CloseInquiry();
                // Only exactly "1" affirms. Any other answer, including "cancel" or "yes", runs
                // the negative action.
                if (answer == "1") question.AffirmativeAction?.Invoke();
                else question.NegativeAction?.Invoke();
            }
        }

        private void Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // Holds everything after the command word, so arguments with spaces survive:
            // "clipboard hello world" gives "hello world".
            string rest = line.Substring(words[0].Length).Trim();
            // Command words match in any case, but the arguments are parsed as written. A missing
            // argument throws, and Execute reports it.
            switch (words[0].ToLowerInvariant())
            {
                // The key name is parsed without regard to case. One frame is ticked so the
                // module's tick sees the released key.
                case "key": Input.ReleaseKey((InputKey)Enum.Parse(typeof(InputKey), rest, true)); Tick(1); break;
                case "tick": Tick(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                case "hours": Hours(int.Parse(words[1])); break;
                // "days 2" runs 48 hourly ticks, so the daily events fire at each 24th hour.
                case "days": Hours(int.Parse(words[1]) * 24); break;
                case "mission": Mission.Current = new Mission(); _out.WriteLine("In a mission."); break;
                case "map": Mission.Current = null; _out.WriteLine("On the campaign map."); break;
                case "show": Show(Character(rest)); break;
                // The third word is passed as the seed with no equipment, so the same seed prints
                // the same body.
                case "spawn": _out.WriteLine(Character(words[1]).GetBodyProperties(null, int.Parse(words[2]))); break;
                case "clipboard":
                    if (rest.Length > 0) Input.SetClipboardText(rest);
                    _out.WriteLine("Clipboard: " + Input.GetClipboardText());
                    break;
                case "save": SaveGame.Write(rest, Campaign.Current, _starter.CampaignBehaviors); _out.WriteLine("Saved to " + rest + "."); break;
                case "load":
                    // A missing file is rejected before EndCampaign, so the running campaign is
                    // kept.
                    if (!File.Exists(rest)) throw new FileNotFoundException("No save named " + rest + ".");
                    EndCampaign();
                    // If loading fails, a fresh campaign replaces the half-built one, and the
                    // error is then rethrown so Execute prints it.
                    try { StartCampaign(rest); }
                    catch
                    {
                        // The game goes back to its menu: the half-loaded campaign gives way to a fresh one.
                        EndCampaign();
                        StartCampaign(null);
                        throw;
                    }
                    break;
                case "new":
                // Both words discard the current campaign, unsaved, and start a new one with no
                // save.
                case "end": EndCampaign(); StartCampaign(null); break;
                // Opens the face generator on any registered character, with no callback when it
                // closes.
                case "bodygen": ScreenManager.PushScreen(new GauntletBodyGeneratorScreen(Character(rest), false, null)); break;
                case "barber": ScreenManager.PushScreen(new SandBox.GauntletUI.GauntletBarberScreen(Hero.MainHero.CharacterObject)); break;
                case "create":
                    var creation = new CharacterCreationState();
                    // The state is pushed before Start, so the state exists before the body
                    // generator screen opens. Its finalize step pops this state again.
                    Game.Current.GameStateManager.PushState(creation);
                    creation.Start();
                    break;
                case "tableau": Tableau(Character(rest)); break;
                case "prefab": Prefab(rest); break;
                case "rows": Rows(); break;
                // Both numbers are parsed with the invariant culture, so a decimal point is always
                // ".".
                case "set": Set(int.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case "call": CallCommand(rest); break;
                // Gender is set straight on the view model's property, while race goes through
                // OnSelectRace. Each reads its result back from the view or view model.
                case "gender": ViewModel().SelectedGender = int.Parse(rest); _out.WriteLine("Gender " + ViewModel().SelectedGender + "."); break;
                case "race": ViewModel().OnSelectRace(int.Parse(rest)); _out.WriteLine("Race " + View().BodyGen.Race + "."); break;
                case "preview": Preview(); break;
                default: _out.WriteLine("Unknown command: " + words[0]); break;
            }
        }

        /// <summary>
        /// Each frame ticks the module first, then the screens, and ends the input frame last.
        /// </summary>
        private void Tick(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Call("OnApplicationTick", FrameTime);
                ScreenManager.Tick(FrameTime);
                Input.EndFrame();
            }
        }

        private void Hours(int hours)
        {
            // Each hour is a separate HourlyTick, so a long span runs every hourly and daily event
            // on the way.
            for (int i = 0; i < hours; i++) Campaign.Current.HourlyTick();
            // Days and hours count from 0: after 50 hours this prints day 2, hour 2.
            _out.WriteLine("Day " + (int)(Campaign.Current.CurrentTime.ToHours / 24) + ", hour " + (int)(Campaign.Current.CurrentTime.ToHours % 24) + ".");
        }

        private static CharacterObject Character(string id)
        {
            // An unknown id throws with the id in its message, which Execute prints.
            return MBObjectManager.Instance.GetObject<CharacterObject>(id) ?? throw new ArgumentException("No character with the id " + id + ".");
        }

        private void Show(CharacterObject character)
        {
            // Shows at most four decimals in the invariant culture: 0.5 prints as "0.5" and
            // 0.123456 as "0.1235".
            string F(float value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }
            BodyProperties body = character.GetBodyProperties(character.Equipment);
            _out.WriteLine(character.StringId + ": " + character.Name + (character.IsHero ? " (hero of " + character.HeroObject.Clan.Name + ")" : " (troop template)"));
            // A hero's age comes from its birthday, and a troop template's from the body its
            // equipment gives.
            _out.WriteLine("  race " + character.Race + ", " + (character.IsFemale ? "female" : "male") + ", age " + F(character.IsHero ? character.HeroObject.Age : body.Age) +
                ", weight " + F(body.Weight) + ", build " + F(body.Build) + ", dirt " + F(character.FaceDirtAmount));
            // Heroes print their full body. Templates print their allowed range and tags instead,
            // since they have no single body.
            if (character.IsHero) _out.WriteLine("  first name " + character.HeroObject.FirstName + ", body " + body);
            else
            {
                _out.WriteLine("  min " + character.GetBodyPropertiesMin());
                _out.WriteLine("  max " + character.GetBodyPropertiesMax());
                MBBodyProperty range = character.BodyPropertyRange;
                _out.WriteLine("  tags: hair \"" + range.HairTags + "\", beard \"" + range.BeardTags + "\", tattoo \"" + range.TattooTags + "\"");
            }
        }

        private void Tableau(CharacterObject character)
        {
            var tableau = new BasicCharacterTableau(character.GetBodyProperties(character.Equipment), character.IsFemale);
            tableau.RefreshCharacterTableau();
            // Gender 1 in the visuals' skin parameters is reported as female and anything else as
            // male.
            _out.WriteLine("Save preview of " + character.StringId + ": " + (tableau.Visuals.SkinParams._gender == 1 ? "female" : "male") + " skin.");
        }

        private void Prefab(string movie)
        {
            var document = new XmlDocument();
            // The prefab is read from the program's Prefabs folder, not the module's.
            document.Load(Path.Combine(AppContext.BaseDirectory, "Prefabs", movie + ".xml"));
            // UIExtenderEx patches for this movie name are applied to the loaded document before
            // it is printed.
            UIExtender.ApplyPrefabPatches(movie, document);
            // Only the root element is written, indented and without an XML declaration, straight
            // to the output.
            using (var writer = XmlWriter.Create(_out, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
                document.DocumentElement.WriteTo(writer);
            _out.WriteLine();
        }

        private BodyGeneratorView View()
        {
            // Needs the top screen to be a face generator whose handler is a BodyGeneratorView.
            // Otherwise the command fails with "No face generator is open."
            return (ScreenManager.TopScreen as IFaceGeneratorScreen)?.Handler as BodyGeneratorView ?? throw new InvalidOperationException("No face generator is open.");
        }

        private FaceGenVM ViewModel() { return View().DataSource; }

        /// <summary>Every row list of the view model and of its mixins, by name.</summary>
        private IEnumerable<KeyValuePair<string, IEnumerable<FaceGenPropertyVM>>> RowLists()
        {
            FaceGenVM vm = ViewModel();
            var lists = new Dictionary<string, IEnumerable<FaceGenPropertyVM>>
            {
                ["BodyProperties"] = vm.BodyProperties, ["FaceProperties"] = vm.FaceProperties, ["HairProperties"] = vm.HairProperties, ["TaintProperties"] = vm.TaintProperties
            };
            foreach (object mixin in UIExtender.GetMixins(vm))
                foreach (PropertyInfo property in mixin.GetType().GetProperties().Where(p => p.IsDefined(typeof(DataSourcePropertyAttribute))))
                {
                    object value = property.GetValue(mixin);
                    if (value is FaceGenPropertyVM row) lists[property.Name] = new[] { row };
                    else if (value is IEnumerable<FaceGenPropertyVM> rows) lists[property.Name] = rows;
                }
            return lists;
        }

        private void Rows()
        {
            FaceGenVM vm = ViewModel();
            // The header line adds every plain bound value of the view model's mixins after
            // gender, race and the undo/redo flags.
            _out.WriteLine("gender " + vm.SelectedGender + ", race " + View().BodyGen.Race + ", undo " + vm.IsUndoEnabled + ", redo " + vm.IsRedoEnabled +
                ", " + string.Join(", ", UIExtender.GetMixins(vm).SelectMany(Bound)));
            foreach (var list in RowLists())
                foreach (FaceGenPropertyVM row in list.Value)
                    _out.WriteLine("  " + list.Key + " " + row.KeyNo + " " + row.Name + " = " + row.Value.ToString("0.####", CultureInfo.InvariantCulture) +
                        " " + string.Join(" ", UIExtender.GetMixins(row).SelectMany(Bound)));
        }

        /// <summary>A mixin's bound plain values, as name=value.</summary>
        private static IEnumerable<string> Bound(object mixin)
        {
            // Only DataSource properties of a primitive type or string are listed. Values are
            // formatted in the invariant culture, and a null gives an empty string after the "=".
            return mixin.GetType().GetProperties().Where(p => p.IsDefined(typeof(DataSourcePropertyAttribute)) && (p.PropertyType.IsPrimitive || p.PropertyType == typeof(string)))
                .Select(p => p.Name + "=" + Convert.ToString(p.GetValue(mixin), CultureInfo.InvariantCulture));
        }

        /// <summary>Presses the slider (its command), then moves it.</summary>
        private void Set(int keyNo, float value)
        {
            // Takes the first row with this KeyNo across all lists, native and mixin.
            FaceGenPropertyVM row = RowLists().SelectMany(list => list.Value).FirstOrDefault(r => r.KeyNo == keyNo) ?? throw new ArgumentException("No row with KeyNo " + keyNo + ".");
            // AddCommand runs before the value changes, as a slider press comes before its move.
            row.AddCommand();
            row.Value = value;
            // Prints the value read back after the change, together with the row's mixin values.
            _out.WriteLine(row.Name + " = " + row.Value.ToString("0.####", CultureInfo.InvariantCulture) + " " + string.Join(" ", UIExtender.GetMixins(row).SelectMany(Bound)));
        }

        /// <summary>A command of the view model, or a [DataSourceMethod] of one of its mixins.</summary>
        private void CallCommand(string name)
        {
            FaceGenVM vm = ViewModel();
            // Any public parameterless instance method of the view model counts. It is tried
            // before the mixins and wins on a name clash.
            MethodInfo own = vm.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (own != null) { own.Invoke(vm, null); return; }
            foreach (object mixin in UIExtender.GetMixins(vm))
            {
                // A mixin method also needs [DataSourceMethod], and the first mixin that has one
                // runs.
                MethodInfo method = mixin.GetType().GetMethod(name, Type.EmptyTypes);
                if (method != null && method.IsDefined(typeof(DataSourceMethodAttribute))) { method.Invoke(mixin, null); return; }
            }
            throw new ArgumentException("No command " + name + ".");
        }

        private void Preview()
        {
            var visual = View().CurrentVisual;
            // The current visual stays null until the screen has ticked at least once.
            if (visual == null) { _out.WriteLine("No preview is shown yet (tick first)."); return; }
            MBAgentVisuals visuals = visual.GetVisuals();
            // Reports the action set, the skin gender (1 is female), the face dirt and the
            // skeleton's description.
            _out.WriteLine("Preview: action set " + visuals.ActionSet + ", " + (visuals.SkinParams._gender == 1 ? "female" : "male") + " skin, dirt " +
                visuals.SkinParams._faceDirtAmount.ToString("0.####", CultureInfo.InvariantCulture) + "; " + visuals.GetSkeleton().Describe(1));
        }
    }
}
