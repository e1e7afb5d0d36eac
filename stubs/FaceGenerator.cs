/*
 * Stand-in for the host game's face generator (the engine and its UI are not rebuilt here): the
 * view model with its rows, undo and redo, the body generator view with its preview visuals, and
 * the native body generator and barber screens. Members the add-on reaches by reflection or patches
 * carry the exact names it looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.View;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator
{
    public class UndoRedoKey
    {
        public UndoRedoKey(int gender, int race, BodyProperties bodyProperties)
        {
            Gender = gender;
            Race = race;
            BodyProperties = bodyProperties;
        }

        public int Gender { get; }
        public int Race { get; }
        public BodyProperties BodyProperties { get; }
    }

    /// <summary>One slider: setting Value hands the change to the face generator.</summary>
    public class FaceGenPropertyVM : ViewModel
    {
        private readonly TextObject _name;
        private readonly Action<int, float, bool, bool> _updateFace;
        private readonly Action _addCommand, _resetSliderPrevValues;
        private float _value;

        public FaceGenPropertyVM(int keyNo, float min, float max, TextObject name, int keyTimePoint, int tabId, float value, float defaultValue,
            Action<int, float, bool, bool> updateFace, Action addCommand, Action resetSliderPrevValues, bool isEnabled, bool isDiscrete, bool isVisible)
        {
            KeyNo = keyNo; Min = min; Max = max; _name = name; TabID = tabId; _value = value;
            _updateFace = updateFace; _addCommand = addCommand; _resetSliderPrevValues = resetSliderPrevValues;
            IsEnabled = isEnabled; IsDiscrete = isDiscrete;
        }

        public int KeyNo { get; }
        public float Min { get; }
        public float Max { get; }
        public string Name { get { return _name.ToString(); } }
        public int TabID { get; set; }
        public bool IsEnabled { get; }
        public bool IsDiscrete { get; }
        public float PrevValue { get; set; } = -1f;

        public float Value
        {
            get { return _value; }
            set
            {
                if (value == _value) return;
                if (PrevValue < 0f) PrevValue = _value;
                _value = value;
                OnPropertyChangedWithValue(value, "Value");
                _updateFace?.Invoke(KeyNo, value, false, true);
            }
        }

        /// <summary>Bound to the slider's press: records an undo step and starts a new drag.</summary>
        public void AddCommand()
        {
            _addCommand?.Invoke();
            _resetSliderPrevValues?.Invoke();
        }

        public override void RefreshValues() { OnPropertyChanged("Name"); }
    }

    public class FaceGenVM : ViewModel
    {
        public const int HeightKey = -16, WeightKey = -17, BuildKey = -18, AgeKey = -19;

        private readonly BodyGenerator _bodyGenerator;
        private readonly IFaceGeneratorHandler _faceGeneratorScreen;
        private readonly ControlCharacterCreationStage _onDone, _onCancel;
        private readonly bool _openedFromMultiplayer;
        private FaceGenerationParams _faceGenerationParams;
        /// <summary>While set, a slider's value is written as given and no linked key follows it.</summary>
        private bool _enforceConstraints;
        private bool _characterRefreshEnabled = true;
        private readonly List<UndoRedoKey> _undoCommands = new List<UndoRedoKey>();
        private readonly List<UndoRedoKey> _redoCommands = new List<UndoRedoKey>();
        private int _selectedGender, _selectedRace;
        private FaceGenPropertyVM _heightSlider;
        /// <summary>Hair and beard picks of each gender, kept across gender switches.</summary>
        private int[] genderBasedSelectedValues = new int[4];

        public FaceGenVM(BodyGenerator bodyGenerator, IFaceGeneratorHandler faceGeneratorScreen, ControlCharacterCreationStage onDone, ControlCharacterCreationStage onCancel,
            bool openedFromMultiplayer, bool canChangeGender)
        {
            _bodyGenerator = bodyGenerator;
            _faceGeneratorScreen = faceGeneratorScreen;
            _onDone = onDone;
            _onCancel = onCancel;
            _openedFromMultiplayer = openedFromMultiplayer;
            CanChangeGender = canChangeGender;
            _selectedGender = bodyGenerator.IsFemale ? 1 : 0;
            _selectedRace = bodyGenerator.Race;
            _faceGenerationParams = Decode(bodyGenerator.CurrentBodyProperties, _selectedRace, _selectedGender);
            Refresh(true);
        }

        public MBBindingList<FaceGenPropertyVM> BodyProperties { get; } = new MBBindingList<FaceGenPropertyVM>();
        public MBBindingList<FaceGenPropertyVM> FaceProperties { get; } = new MBBindingList<FaceGenPropertyVM>();
        public MBBindingList<FaceGenPropertyVM> HairProperties { get; } = new MBBindingList<FaceGenPropertyVM>();
        public MBBindingList<FaceGenPropertyVM> TaintProperties { get; } = new MBBindingList<FaceGenPropertyVM>();
        private IEnumerable<MBBindingList<FaceGenPropertyVM>> Lists { get { return new[] { BodyProperties, FaceProperties, HairProperties, TaintProperties }; } }
        public bool CanChangeGender { get; set; }
        public bool CanChangeRace { get; set; }
        public bool IsUndoEnabled { get; set; }
        public bool IsRedoEnabled { get; set; }
        public bool IsDressed { get; set; }

        /// <summary>Switching keeps each gender's own hair and beard; refused unless CanChangeGender.</summary>
        public int SelectedGender
        {
            get { return _selectedGender; }
            set
            {
                if (!CanChangeGender || value == _selectedGender || value < 0 || value > 1) return;
                AddCommand();
                SaveGenderBasedSelectedValues();
                _selectedGender = value;
                _faceGenerationParams.CurrentGender = value;
                _faceGenerationParams.CurrentHair = genderBasedSelectedValues[value * 2];
                _faceGenerationParams.CurrentBeard = genderBasedSelectedValues[value * 2 + 1];
                Refresh(true);
                UpdateFace();
            }
        }

        /// <summary>Age can be changed for heroes only.</summary>
        private bool _isAgeAvailable { get { return !_openedFromMultiplayer && _bodyGenerator.Character is CharacterObject character && character.IsHero; } }

        /// <summary>Race can be changed during character creation only.</summary>
        private bool _isRaceAvailable { get { return Game.Current?.GameStateManager.ActiveState?.GetType().Name.Contains("CharacterCreation") == true; } }

        private static FaceGenerationParams Decode(BodyProperties body, int race, int gender)
        {
            FaceGenerationParams p = FaceGenerationParams.Create();
            p.CurrentRace = race;
            p.CurrentGender = gender;
            MBBodyProperties.GetParamsFromKey(ref p, body, false, false);
            return p;
        }

        private FaceGenPropertyVM Row(int keyNo, float min, float max, string name, int keyTimePoint, int tabId, float value)
        {
            return new FaceGenPropertyVM(keyNo, min, max, new TextObject(name), keyTimePoint, tabId, value, value, UpdateFace, AddCommand, ResetSliderPrevValues, true, false, true);
        }

        /// <summary>Builds the rows from the deform keys, body-group keys into BodyProperties.</summary>
        public void Refresh(bool clearProperties)
        {
            if (clearProperties)
            {
                FaceGenerationParams p = _faceGenerationParams;
                foreach (MBBindingList<FaceGenPropertyVM> list in Lists) list.Clear();
                int count = MBBodyProperties.GetFaceGenInstancesLength(p.CurrentRace, p.CurrentGender, (int)p.CurrentAge);
                for (int i = 0; i < Math.Min(count, p.KeyWeights.Length); i++)
                {
                    DeformKeyData key = MBBodyProperties.GetDeformKeyData(i, p.CurrentRace, p.CurrentGender, (int)p.CurrentAge);
                    if (key.GroupId < 0) continue;
                    (key.GroupId == MBBodyProperties.BodyGroupId ? BodyProperties : FaceProperties).Add(Row(i, key.KeyMin, key.KeyMax, key.Id, key.KeyTimePoint, key.GroupId, p.KeyWeights[i]));
                }
                if (_isAgeAvailable) BodyProperties.Add(Row(AgeKey, 3f, 128f, "Age", 0, 0, p.CurrentAge));
                _heightSlider = Row(HeightKey, 0f, 1f, "Height", 0, 0, p.HeightMultiplier);
                BodyProperties.Add(_heightSlider);
                BodyProperties.Add(Row(WeightKey, 0f, 1f, "Weight", 0, 0, p.CurrentWeight));
                BodyProperties.Add(Row(BuildKey, 0f, 1f, "Build", 0, 0, p.CurrentBuild));
            }
            RefreshValues();
        }

        public override void RefreshValues()
        {
            foreach (FaceGenPropertyVM row in Lists.SelectMany(list => list)) row.RefreshValues();
        }

        public void SetBodyProperties(BodyProperties bodyProperties, bool ignoreDebugValues, int race, int gender, bool recordChange)
        {
            if (recordChange) AddCommand();
            _selectedRace = race;
            _selectedGender = gender;
            _faceGenerationParams = Decode(bodyProperties, race, gender);
            _bodyGenerator.CurrentBodyProperties = bodyProperties;
            _bodyGenerator.Race = race;
            _bodyGenerator.IsFemale = gender == 1;
            Refresh(true);
            UpdateFace();
        }

        /// <summary>
        /// One slider moved. For adults and children alike, head scaling and old face move
        /// together unless constraints are held.
        /// </summary>
        public void UpdateFace(int keyNo, float value, bool calledFromInit, bool forceUpdate)
        {
            if (calledFromInit) return;
            if (keyNo >= 0 && keyNo < _faceGenerationParams.KeyWeights.Length)
            {
                _faceGenerationParams.KeyWeights[keyNo] = value;
                string id = MBBodyProperties.GetDeformKeyData(keyNo, _selectedRace, _selectedGender, (int)_faceGenerationParams.CurrentAge).Id;
                string linked = id == "head_scaling" ? "old_face" : id == "old_face" ? "head_scaling" : null;
                FaceGenPropertyVM other = FaceProperties.FirstOrDefault(row => linked != null && MBBodyProperties.GetDeformKeyData(row.KeyNo, _selectedRace, _selectedGender, (int)_faceGenerationParams.CurrentAge).Id == linked);
                if (other != null && !_enforceConstraints) other.Value = value;
            }
            else if (keyNo == HeightKey) { _faceGenerationParams.HeightMultiplier = value; OnHeightChanged(); }
            else if (keyNo == WeightKey) _faceGenerationParams.CurrentWeight = value;
            else if (keyNo == BuildKey) _faceGenerationParams.CurrentBuild = value;
            else if (keyNo == AgeKey) { _faceGenerationParams.CurrentAge = value; OnAgeChanged(); }
            if (forceUpdate) UpdateFace();
        }

        /// <summary>Re-encodes the body from the parameters and refreshes the preview.</summary>
        public void UpdateFace()
        {
            if (!_characterRefreshEnabled) return;
            BodyProperties body = _bodyGenerator.CurrentBodyProperties;
            MBBodyProperties.ProduceNumericKeyWithParams(_faceGenerationParams, false, false, ref body);
            _bodyGenerator.CurrentBodyProperties = body;
            _bodyGenerator.Race = _faceGenerationParams.CurrentRace;
            _bodyGenerator.IsFemale = _faceGenerationParams.CurrentGender == 1;
            _faceGeneratorScreen?.RefreshCharacterEntity();
        }

        public void AddCommand()
        {
            if (!_characterRefreshEnabled) return;
            _undoCommands.Add(new UndoRedoKey(_selectedGender, _selectedRace, _bodyGenerator.CurrentBodyProperties));
            _redoCommands.Clear();
            IsUndoEnabled = true;
            IsRedoEnabled = false;
        }

        public void ExecuteUndo() { Move(_undoCommands, _redoCommands); }
        public void ExecuteRedo() { Move(_redoCommands, _undoCommands); }

        private void Move(List<UndoRedoKey> source, List<UndoRedoKey> target)
        {
            if (source.Count == 0) return;
            UndoRedoKey key = source[source.Count - 1];
            source.RemoveAt(source.Count - 1);
            target.Add(new UndoRedoKey(_selectedGender, _selectedRace, _bodyGenerator.CurrentBodyProperties));
            SetBodyProperties(key.BodyProperties, false, key.Race, key.Gender, false);
            IsUndoEnabled = _undoCommands.Count > 0;
            IsRedoEnabled = _redoCommands.Count > 0;
        }

        public void ExecuteDone()
        {
            _bodyGenerator.SaveCurrentCharacter();
            _onDone?.Invoke();
        }

        public void ExecuteCancel() { _onCancel?.Invoke(); }

        public override void OnFinalize()
        {
            base.OnFinalize();
            foreach (MBBindingList<FaceGenPropertyVM> list in Lists) list.Clear();
        }

        private void ResetSliderPrevValues()
        {
            foreach (FaceGenPropertyVM row in Lists.SelectMany(list => list)) row.PrevValue = -1f;
        }

        private void SaveGenderBasedSelectedValues()
        {
            genderBasedSelectedValues[_selectedGender * 2] = _faceGenerationParams.CurrentHair;
            genderBasedSelectedValues[_selectedGender * 2 + 1] = _faceGenerationParams.CurrentBeard;
        }

        private void OnAgeChanged() { KeepPicksInRange(); }

        /// <summary>A new age or race may leave fewer picks (no beard for a child): picks are kept in range.</summary>
        private void KeepPicksInRange()
        {
            int hair = 0, beard = 0, texture = 0, teeth = 0, tattoo = 0, voice = 0, eyebrow = 0;
            float scale = 0f;
            MBBodyProperties.GetParamsMax(_selectedRace, _selectedGender, (int)_faceGenerationParams.CurrentAge, ref hair, ref beard, ref texture, ref teeth, ref tattoo, ref voice, ref eyebrow, ref scale);
            _faceGenerationParams.CurrentHair = Math.Min(_faceGenerationParams.CurrentHair, Math.Max(0, hair - 1));
            _faceGenerationParams.CurrentBeard = Math.Min(_faceGenerationParams.CurrentBeard, Math.Max(0, beard - 1));
        }

        private void OnHeightChanged()
        {
            if (_heightSlider != null) _faceGenerationParams.HeightMultiplier = _heightSlider.Value;
        }

        public void OnSelectSkinColor(int index) { SelectColor(ref _faceGenerationParams.CurrentSkinColorOffset, index); }
        public void OnSelectHairColor(int index) { SelectColor(ref _faceGenerationParams.CurrentHairColorOffset, index); }
        public void OnSelectTattooColor(int index) { SelectColor(ref _faceGenerationParams.CurrentFaceTattooColorOffset1, index); }

        /// <summary>Picks one of ten colours.</summary>
        private void SelectColor(ref float offset, int index)
        {
            AddCommand();
            offset = Math.Max(0, Math.Min(9, index)) / 9f;
            UpdateFace();
        }

        public void OnSelectRace(int index)
        {
            if (!_isRaceAvailable || index < 0 || index >= FaceGen.GetRaceCount() || index == _selectedRace) return;
            AddCommand();
            _selectedRace = index;
            _faceGenerationParams.CurrentRace = index;
            KeepPicksInRange();
            Refresh(true);
            UpdateFace();
        }
    }
}

namespace TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator
{
    /// <summary>
    /// The face generator's view: a refresh builds the next preview visuals, the next tick shows
    /// them.
    /// </summary>
    public class BodyGeneratorView : IFaceGeneratorHandler
    {
        private AgentVisuals _visualToShow, _nextVisualToShow;

        public BodyGeneratorView(ControlCharacterCreationStage affirmativeAction, TextObject affirmativeActionText, ControlCharacterCreationStage negativeAction,
            TextObject negativeActionText, BasicCharacterObject character, bool openedFromMultiplayer, Equipment dressedEquipment,
            ControlCharacterCreationStage previousStageAction, TextObject previousStageText, ControlCharacterCreationStage nextStageAction,
            TextObject nextStageText, int? currentStageIndex, int? totalStageCount)
        {
            // The stub ignores the button texts, the dressed equipment and the previous and next
            // stage actions, texts and counts. The game's view passes these to its view model,
            // which uses them for the screen's buttons, the dressed preview and the stage display.
            BodyGen = new TaleWorlds.Core.BodyGenerator(character);
            DataSource = new FaceGenVM(BodyGen, this, affirmativeAction, negativeAction, openedFromMultiplayer, false);
            SceneLayer = new ScreenLayer();
            GauntletLayer = new ScreenLayer();
            RefreshCharacterEntity();
        }

        public FaceGenVM DataSource { get; }
        public TaleWorlds.Core.BodyGenerator BodyGen { get; }
        public ScreenLayer SceneLayer { get; }
        public ScreenLayer GauntletLayer { get; }

        /// <summary>The preview shown now.</summary>
        public AgentVisuals CurrentVisual { get { return _visualToShow; } }

        public void RefreshCharacterEntity() { RefreshCharacterEntityAux(); }

        private void RefreshCharacterEntityAux()
        {
            var data = new AgentVisualsData().ActionSet(MBGlobals.GetActionSetWithSuffix(FaceGen.GetBaseMonsterFromRace(BodyGen.Race), BodyGen.IsFemale, "_warrior"));
            _nextVisualToShow = new AgentVisuals(data);
            _nextVisualToShow.Refresh(false, false, BodyGen.Character.Equipment, false, false);
            var skin = new SkinGenerationParams { _gender = BodyGen.IsFemale ? 1 : 0, _faceDirtAmount = BodyGen.Character.FaceDirtAmount };
            _nextVisualToShow.GetVisuals().AddSkinMeshes(skin, BodyGen.CurrentBodyProperties, true, true);
        }

        public void OnTick(float dt)
        {
            if (_nextVisualToShow == null) return;
            _visualToShow = _nextVisualToShow;
            _nextVisualToShow = null;
        }

        public void OnFinalize() { DataSource.OnFinalize(); }
    }
}

namespace TaleWorlds.MountAndBlade.GauntletUI
{
    /// <summary>The native body generator: Done saves the character and closes, Cancel closes.</summary>
    public class GauntletBodyGeneratorScreen : ScreenBase, IFaceGeneratorScreen
    {
        private readonly BodyGeneratorView _view;
        private readonly ControlCharacterCreationStage _onDone;

        public GauntletBodyGeneratorScreen(BasicCharacterObject character, bool openedFromMultiplayer, ControlCharacterCreationStage onDone)
        {
            _onDone = onDone;
            _view = new BodyGeneratorView(Done, new TextObject("Done"), ScreenManager.PopScreen, new TextObject("Cancel"), character, openedFromMultiplayer,
                null, null, null, null, null, null, null);
        }

        public IFaceGeneratorHandler Handler { get { return _view; } }

        private void Done()
        {
            ScreenManager.PopScreen();
            _onDone?.Invoke();
        }

        protected override void OnInitialize() { AddLayer(_view.SceneLayer); AddLayer(_view.GauntletLayer); }
        protected override void OnFrameTick(float dt) { _view.OnTick(dt); }
        protected override void OnFinalize() { _view.OnFinalize(); }
    }
}

namespace SandBox.GauntletUI
{
    /// <summary>The native barber: Done saves the character and closes, Cancel closes.</summary>
    public class GauntletBarberScreen : ScreenBase, IFaceGeneratorScreen
    {
        private readonly BodyGeneratorView _view;

        public GauntletBarberScreen(BasicCharacterObject character)
        {
            _view = new BodyGeneratorView(ScreenManager.PopScreen, new TextObject("Done"), ScreenManager.PopScreen, new TextObject("Cancel"), character, false,
                null, null, null, null, null, null, null);
        }

        public IFaceGeneratorHandler Handler { get { return _view; } }

        protected override void OnInitialize() { AddLayer(_view.SceneLayer); AddLayer(_view.GauntletLayer); }
        protected override void OnFrameTick(float dt) { _view.OnTick(dt); }
        protected override void OnFinalize() { _view.OnFinalize(); }
    }
}
