/*
 * Keeps appearance overrides as string values keyed by character id and setting name, and stores
 * them in the campaign save. The committed values live in _values. BeginEdit copies one
 * character's values into a staging dictionary, and Get, Set and Remove go to that staging copy
 * for that id until CommitEdit or CancelEdit. SetDirt writes face dirt both to the live character
 * and to the store, and remembers the first value it replaced so that Reset or CancelEdit can put
 * it back. SyncData turns the committed values into an XML document and splits it into chunks for
 * the save, and OnSession puts the saved dirt back on characters when a session launches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace DRADATO.CharacterStudio
{
    public sealed class StudioStore : CampaignBehaviorBase
    {
        /// <summary>
        /// Matches characters by object identity, so two character instances never share a
        /// remembered original even if the type overrides Equals or GetHashCode.
        /// </summary>
        sealed class CharacterReferenceComparer : IEqualityComparer<BasicCharacterObject>
        {
            internal static readonly CharacterReferenceComparer Instance = new CharacterReferenceComparer();

            public bool Equals(BasicCharacterObject first, BasicCharacterObject second) { return ReferenceEquals(first, second); }
            public int GetHashCode(BasicCharacterObject character) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(character); }
        }
        /// <summary>
        /// Committed values keyed by Path(id, key). Not readonly, because a load swaps in a newly
        /// parsed dictionary.
        /// </summary>
        static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Face dirt each character had before its first SetDirt in this session, restored and
        /// cleared by Reset.
        /// </summary>
        static readonly Dictionary<BasicCharacterObject, float> DirtOriginals =
            new Dictionary<BasicCharacterObject, float>(CharacterReferenceComparer.Instance);
        /// <summary>
        /// Face dirt the edited character had before its first SetDirt in the current edit,
        /// restored by CancelEdit and dropped by CommitEdit.
        /// </summary>
        static readonly Dictionary<BasicCharacterObject, float> EditDirtOriginals =
            new Dictionary<BasicCharacterObject, float>(CharacterReferenceComparer.Instance);
        /// <summary>
        /// Staging copy of the edited character's entries. It is null when no edit is active.
        /// </summary>
        static Dictionary<string, string> _edit;
        static string _editId;
        const char Separator = (char)31;
        /// <summary>
        /// A single chunk may hold at most 16 * 1024 = 16384 UTF-8 bytes, and at most 4096 chunks
        /// are allowed, so the whole state may be up to 64 MiB.
        /// </summary>
        internal const int SaveChunkByteLimit = 16 * 1024;
        internal const int MaxSaveChunks = 4096;
        const string StateKey = "dradato_cs_state_v1";
        const string ChunkCountKey = "dradato_cs_state_v1_chunks";
        const string ChunkKey = "dradato_cs_state_v1_chunk_";
        /// <summary>
        /// The second argument makes GetByteCount throw on invalid UTF-16 instead of quietly
        /// counting a replacement character.
        /// </summary>
        static readonly UTF8Encoding SaveEncoding = new UTF8Encoding(false, true);
        public static bool IsEditing { get { return _edit != null; } }
        string _serialized = "";              // staging slot consumed by SyncData
        public StudioStore() { Reset(); }
        /// <summary>
        /// Puts the live face dirt back before the maps are cleared, so no changed dirt stays on
        /// the characters after the store is emptied. It also drops any active edit without
        /// restoring the dirt originals of that edit.
        /// </summary>
        public static void Reset()
        {
            RestoreDirt(DirtOriginals);
            EditDirtOriginals.Clear();
            _values.Clear(); _edit = null; _editId = null;
        }
        public static void SetDirt(BasicCharacterObject character, float value)
        {
            if (character == null) throw new ArgumentNullException("character");
            // Rejects NaN, infinity and values outside 0..1 before any state is touched, so a bad
            // value neither changes the character nor records an original.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
                throw new ArgumentOutOfRangeException("value", "Face dirt must be a finite value between 0 and 1.");
            // Only the first call per character records the original, so later calls never
            // overwrite the real starting value with an edited one.
            if (!DirtOriginals.ContainsKey(character)) DirtOriginals.Add(character, character.FaceDirtAmount);
            // The edit original is recorded only for the character under edit, and only once per
            // edit.
            if (_edit != null && character.StringId == _editId && !EditDirtOriginals.ContainsKey(character))
                EditDirtOriginals.Add(character, character.FaceDirtAmount);
            character.FaceDirtAmount = value;
            // The "R" format with the invariant culture writes a text that parses back to the same
            // float in any locale.
            Set(character.StringId, "dirt", value.ToString("R", CultureInfo.InvariantCulture));
        }
        static void RestoreDirt(Dictionary<BasicCharacterObject, float> originals)
        {
            foreach (var original in originals)
            {
                // Each restore is guarded on its own, so one failing character does not stop the
                // rest from being restored.
                try { original.Key.FaceDirtAmount = original.Value; }
                catch (Exception ex) { StudioLog.Error("Unable to restore original face dirt for " + original.Key.StringId, ex); }
            }
            originals.Clear();
        }
        /// <summary>
        /// Joins the id and the key with Separator. For example, id "x" and key "dirt" give "x",
        /// the separator, then "dirt". ReadSavedEntries rejects ids and keys that contain the
        /// separator, so the first separator always splits a path correctly.
        /// </summary>
        static string Path(string id, string key) { return id + Separator + key; }
        static Dictionary<string, string> Target(string id)
        { return (_edit != null && id == _editId) ? _edit : _values; }
        public static string Get(string id, string key, string fallback = null)
        {
            string v; return Target(id).TryGetValue(Path(id, key), out v) ? v : fallback;
        }
        public static void Set(string id, string key, string value)
        {
            // Blank ids or keys are silently ignored. A null value is stored as an empty string.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key)) return;
            Target(id)[Path(id, key)] = value ?? "";
        }
        public static void Remove(string id, string key) { Target(id).Remove(Path(id, key)); }
        /// <summary>
        /// Lists only committed entries and never staged ones. ToArray takes a snapshot, so callers
        /// such as OnSession can call Remove while they loop.
        /// </summary>
        public static IEnumerable<StudioEntry> Enumerate()
        {
            return _values.Select(p =>
            {
                var cut = p.Key.IndexOf(Separator);
                return new StudioEntry { Id = p.Key.Substring(0, cut), Key = p.Key.Substring(cut + 1), Value = p.Value };
            }).ToArray();
        }
        public static void BeginEdit(string id)
        {
            if (IsEditing) throw new InvalidOperationException("A character edit is already active.");
            EditDirtOriginals.Clear();
            _editId = id;
            // The prefix includes the separator, so editing id "a" does not pick up the entries of
            // id "ab".
            _edit = _values.Where(p => p.Key.StartsWith(id + Separator, StringComparison.Ordinal))
                           .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        }
        public static void CommitEdit()
        {
            if (_edit == null) return;
            // First removes every committed entry of the edited id, so keys that were removed
            // during the edit also disappear from _values. Then the staged entries are copied in.
            foreach (var old in _values.Keys.Where(k => k.StartsWith(_editId + Separator, StringComparison.Ordinal)).ToArray())
                _values.Remove(old);
            foreach (var p in _edit) _values[p.Key] = p.Value;
            EditDirtOriginals.Clear();
            _edit = null; _editId = null;
        }
        /// <summary>
        /// Only the dirt changed during this edit is restored. DirtOriginals keeps its entries, so
        /// a later Reset still restores the earliest values.
        /// </summary>
        public static void CancelEdit() { RestoreDirt(EditDirtOriginals); _edit = null; _editId = null; }
        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, OnSession);
        }
        /// <summary>
        /// One method handles both saving and loading. The same SyncData calls write when IsSaving
        /// and read when IsLoading, so the order of keys must stay the same in both directions.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            try
            {
                List<string> savedChunks = null;
                int chunkCount = 0;
                if (dataStore.IsSaving)
                {
                    string xml = new XElement("studio", new XAttribute("version", 1),
                        Enumerate().Select(e => new XElement("entry",
                            new XAttribute("id", e.Id), new XAttribute("key", e.Key), e.Value)))
                        .ToString(SaveOptions.DisableFormatting);
                    savedChunks = SplitSaveString(xml);
                    // A single chunk goes straight into StateKey with a count of 0. For several
                    // chunks StateKey stays empty and the count is stored, so a save always holds
                    // exactly one of the two forms.
                    _serialized = savedChunks.Count == 1 ? savedChunks[0] : "";
                    chunkCount = savedChunks.Count == 1 ? 0 : savedChunks.Count;
                }
                else if (dataStore.IsLoading) _serialized = "";
                bool hasState = dataStore.SyncData(StateKey, ref _serialized);
                bool hasChunkCount = dataStore.SyncData(ChunkCountKey, ref chunkCount);
                // The count is checked after it is read back, so a corrupt count cannot drive the
                // loop that follows.
                if (chunkCount < 0 || chunkCount > MaxSaveChunks)
                    throw new InvalidDataException("Character Studio saved chunk count is out of range.");
                // On load, a count without a state entry fails. So does an empty state entry with
                // no chunks or zero chunks, because a save always writes one of the two.
                if (dataStore.IsLoading && ((hasChunkCount && !hasState) ||
                    (hasState && string.IsNullOrEmpty(_serialized) && (!hasChunkCount || chunkCount == 0))))
                    throw new InvalidDataException("Character Studio saved state manifest is missing or incomplete.");
                if (chunkCount > 0 && !string.IsNullOrEmpty(_serialized))
                    throw new InvalidDataException("Character Studio save contains both direct and chunked state.");
                StringBuilder loadedXml = dataStore.IsLoading && chunkCount > 0 ? new StringBuilder() : null;
                for (int i = 0; i < chunkCount; i++)
                {
                    string chunk = dataStore.IsSaving ? savedChunks[i] : null;
                    bool hasChunk = dataStore.SyncData(ChunkKey + i.ToString(CultureInfo.InvariantCulture), ref chunk);
                    if (dataStore.IsLoading)
                    {
                        // Each chunk must exist, must not be empty and must not exceed the byte
                        // limit the writer followed.
                        if (!hasChunk || string.IsNullOrEmpty(chunk) || SaveEncoding.GetByteCount(chunk) > SaveChunkByteLimit)
                            throw new InvalidDataException("Character Studio saved chunk " + i + " is missing or invalid.");
                        loadedXml.Append(chunk);
                    }
                }
                if (dataStore.IsLoading)
                {
                    // The state is parsed before Reset is called, so a malformed save throws and
                    // leaves the current values and the character dirt untouched.
                    var loadedValues = ReadSavedEntries(loadedXml == null ? _serialized : loadedXml.ToString());
                    Reset();
                    _values = loadedValues;
                }
            }
            catch (Exception ex)
            {
                StudioLog.Error(dataStore.IsLoading ? "Could not load saved character edits" : "Could not save character edits", ex);
                // The error is logged and then rethrown, so the game still sees the failure of the
                // save or load.
                throw;
            }
        }
        internal static List<string> SplitSaveString(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // The total size is checked first, so an oversize state fails at once before any chunk
            // is built.
            if (SaveEncoding.GetByteCount(value) > SaveChunkByteLimit * MaxSaveChunks)
                throw new InvalidDataException("Character Studio saved state exceeds its supported size.");
            var chunks = new List<string>();
            int start = 0, bytes = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // A surrogate pair counts as a single 4-byte character and is skipped as one unit,
                // so a chunk never splits a pair. Other characters count as 1, 2 or 3 bytes, as
                // UTF-8 encodes them.
                int characterLength = char.IsHighSurrogate(ch) ? 2 : 1;
                int characterBytes = characterLength == 2 ? 4 : ch <= 0x7f ? 1 : ch <= 0x7ff ? 2 : 3;
                // A new chunk starts before the character that would go over the limit. For
                // example, 16385 ASCII characters give a chunk of 16384 and a chunk of 1.
                if (bytes + characterBytes > SaveChunkByteLimit)
                {
                    chunks.Add(value.Substring(start, i - start));
                    start = i;
                    bytes = 0;
                }
                bytes += characterBytes;
                i += characterLength - 1;
            }
            // The rest of the string always becomes the last chunk, so an empty string still gives
            // one empty chunk.
            chunks.Add(value.Substring(start));
            if (chunks.Count > MaxSaveChunks)
                throw new InvalidDataException("Character Studio saved state requires too many chunks.");
            return chunks;
        }
        static Dictionary<string, string> ReadSavedEntries(string xml)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // An empty state means no entries.
            if (string.IsNullOrEmpty(xml)) return values;
            if (SaveEncoding.GetByteCount(xml) > SaveChunkByteLimit * MaxSaveChunks)
                throw new InvalidDataException("Character Studio saved state exceeds its supported size.");
            // DTDs are prohibited, no resolver is used and the size is capped, so the parser does
            // not load outside content and stops on input that is too large.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = SaveChunkByteLimit * MaxSaveChunks };
            XElement root;
            using (var text = new StringReader(xml)) using (var reader = XmlReader.Create(text, settings)) root = XElement.Load(reader);
            // Only a "studio" root with version "1" is accepted.
            if (root.Name != "studio" || (string)root.Attribute("version") != "1")
                throw new InvalidDataException("Character Studio saved state has an unsupported format.");
            foreach (var entry in root.Elements())
            {
                string id = (string)entry.Attribute("id"), key = (string)entry.Attribute("key");
                // Every child must be an "entry" with no child elements and with non-blank id and
                // key attributes that do not contain the separator. Otherwise the whole load fails
                // and nothing is partly applied.
                if (entry.Name != "entry" || entry.HasElements || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key)
                    || id.IndexOf(Separator) >= 0 || key.IndexOf(Separator) >= 0)
                    throw new InvalidDataException("Character Studio save contains a malformed entry.");
                string path = Path(id, key);
                // A duplicated id and key pair is rejected instead of letting the last one win.
                if (values.ContainsKey(path)) throw new InvalidDataException("Character Studio save contains duplicate entries.");
                values.Add(path, entry.Value);
            }
            return values;
        }
        /// <summary>
        /// Runs when the session launches, after the save has loaded. Morphs and editor overrides
        /// are reset or restored before the saved dirt is put back on characters.
        /// </summary>
        void OnSession(CampaignGameStarter starter)
        {
            Morphs.Reset();
            Editor.RestoreCampaignOverrides();
            foreach (var entry in Enumerate().Where(e => e.Key == "dirt"))
            {
                var character = MBObjectManager.Instance.GetObject<CharacterObject>(entry.Id);
                float dirt;
                // A stored dirt value that does not parse or is outside 0..1 is removed from the
                // store. A valid value whose character cannot be found is kept but not applied.
                if (!float.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out dirt) ||
                    float.IsNaN(dirt) || float.IsInfinity(dirt) || dirt < 0f || dirt > 1f)
                {
                    Remove(entry.Id, entry.Key);
                    StudioLog.Info("Discarded invalid saved face dirt for " + entry.Id + ".");
                }
                else if (character != null) SetDirt(character, dirt);
            }
            // The count is taken after invalid entries were removed.
            StudioLog.Info("Campaign character overrides restored: " + _values.Count + " entries.");
        }
    }
}
