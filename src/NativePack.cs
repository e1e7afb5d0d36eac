/*
 * Installs a native detour on the body-key encoder in TaleWorlds.Native.dll. It does so only after
 * four checks match fixed values: the module's image size, the file's SHA-256, the Native module
 * manifest version and the SHA-256 of the encoder's in-memory bytes. ReadLayout builds a bool
 * table recording, for each race, gender and age band, whether the skin exposes the exact 107-key
 * studio layout. That table is swapped in whole and read both by SupportsVariant and by the
 * replacement Encode. Encode runs the original encoder first, then, for supported variants,
 * rewrites the low 31 bits of the 64-bit word at byte 72 of the output from fields of the input
 * block. Callbacks block on CallbackReady until Install has either finished or failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using MonoMod.Core;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace DRADATO.CharacterStudio
{
    /// <summary>
    /// Hooks the native body-key encoder of the verified engine build and writes the reserved
    /// appearance metadata bits for skin variants that carry the studio's key layout.
    /// </summary>
    internal static class NativePack
    {
        /// <summary>
        /// Matches the native encoder's cdecl signature: generator, input parameters and output
        /// body, all passed as raw pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void EncodeCallback(IntPtr faceGenerator, IntPtr parameters, IntPtr body);
        private const string NativeHash = "27DF81F6A94555BED79D9BD9A61BF523B64066E5FDB0DD9AC69D9EDED20BBC26";
        private const string EncoderHash = "0B52B4F0036C01BB5AB1B78158DB07E10A23F1A7F25196681322EB5F8732AD75";
        /// <summary>
        /// Offset of the encoder from the module base. It is used both for hashing its bytes and as
        /// the detour target.
        /// </summary>
        private const int EncoderRva = 0x57CC60;
        private const int EncoderLength = 1042;
        private const int NativeImageSize = 0xED3000;
        /// <summary>
        /// Encode owns only the bits under this mask. Bit 31 and everything above it keep the
        /// original encoder's output.
        /// </summary>
        private const ulong MetadataMask = 0x7fffffff;
        private static ICoreNativeDetour _detour;
        private static EncodeCallback _original;
        private static readonly object InstallGate = new object();
        /// <summary>
        /// Reset before the detour is applied. It is set once _original is usable, whether
        /// installation succeeded or failed.
        /// </summary>
        private static readonly ManualResetEventSlim CallbackReady = new ManualResetEventSlim(false);
        /// <summary>
        /// Held in a static field so the delegate stays reachable while native code holds its
        /// function pointer.
        /// </summary>
        private static readonly EncodeCallback Replacement = Encode;
        /// <summary>
        /// Indexed as race * 10 + gender * 5 + age slot. It is replaced rather than mutated, so a
        /// reader always sees a complete table.
        /// </summary>
        private static bool[] _variants = Array.Empty<bool>();
        /// <summary>
        /// Updated with Interlocked.Increment and read with Interlocked.Read, so the 64-bit value
        /// is never read torn.
        /// </summary>
        private static long _repairCount;

        public static bool IsInstalled { get { return _detour != null && _detour.IsApplied; } }
        public static int VariantCount { get { return _variants.Count(value => value); } }
        public static long RepairCount { get { return Interlocked.Read(ref _repairCount); } }

        public static bool SupportsVariant(int race, int gender, float age)
        {
            bool[] variants = _variants;
            if (race < 0 || race >= variants.Length / 10 || (uint)gender > 1 ||
                float.IsNaN(age) || float.IsInfinity(age)) return false;
            // Age bands: below 5 is slot 0, below 10 slot 1, below 16 slot 2, below 19 slot 3,
            // anything else slot 4. For example, race 2, female, age 17 gives index 2*10 + 1*5 + 3
            // = 28.
            int slot = age < 5f ? 0 : age < 10f ? 1 : age < 16f ? 2 : age < 19f ? 3 : 4;
            return variants[race * 10 + gender * 5 + slot];
        }

        public static void Install()
        {
            lock (InstallGate)
            {
                if (IsInstalled) return;
                if (IntPtr.Size != 8) throw new PlatformNotSupportedException("Character Studio requires the 64-bit game client.");

                ProcessModule native;
                // SingleOrDefault throws if two matching modules are loaded. Null means none is
                // loaded.
                using (Process process = Process.GetCurrentProcess())
                    native = process.Modules.Cast<ProcessModule>().SingleOrDefault(module =>
                        string.Equals(module.ModuleName, "TaleWorlds.Native.dll", StringComparison.OrdinalIgnoreCase));
                if (native == null) throw new InvalidOperationException("The native appearance engine is not loaded.");
                VerifyEngine(native);
                bool[] layout = ReadLayout();
                // Fails before any native code is touched if no race, gender and age variant
                // carries the layout.
                if (!layout.Any(value => value))
                    throw new InvalidOperationException("Character Studio's reserved appearance layout was not registered. " +
                                                        "Check the module's skin resource and load order.");

                IDetourFactory factory = DetourFactory.Current;
                if (!factory.SupportsNativeDetourOrigEntrypoint)
                    throw new PlatformNotSupportedException("The installed Harmony runtime cannot supply a native appearance trampoline.");

                IntPtr target = IntPtr.Add(native.BaseAddress, EncoderRva);
                // Published before the detour is applied, so the first callback already sees the
                // layout.
                _variants = layout;
                CallbackReady.Reset();
                ICoreNativeDetour detour = null;
                try
                {
                    // The detour is applied explicitly inside the try block, so a failure after
                    // creation can still be undone.
                    detour = factory.CreateNativeDetour(new CreateNativeDetourRequest(target,
                        Marshal.GetFunctionPointerForDelegate(Replacement)) { ApplyByDefault = false });
                    detour.Apply();
                    if (!detour.HasOrigEntrypoint) throw new InvalidOperationException("The native appearance trampoline was not created.");
                    _original = Marshal.GetDelegateForFunctionPointer<EncodeCallback>(detour.OrigEntrypoint);
                    // _original is assigned before _detour, so IsInstalled turns true only once
                    // the trampoline delegate exists.
                    _detour = detour;
                    CallbackReady.Set();
                    StudioLog.Info("Reserved appearance metadata protection installed for " +
                                   VariantCount + " skin variants; native v1.5.7 fingerprint verified.");
                }
                catch
                {
                    if (detour != null)
                    {
                        if (detour.IsApplied) detour.Undo();
                        detour.Dispose();
                    }
                    // With the detour undone, the target holds the original code again. A callback
                    // already waiting inside Encode then calls it directly, finds an empty table
                    // and leaves the output alone.
                    _original = Marshal.GetDelegateForFunctionPointer<EncodeCallback>(target);
                    _variants = Array.Empty<bool>();
                    CallbackReady.Set();
                    throw;
                }
            }
        }

        private static void VerifyEngine(ProcessModule native)
        {
            // The checks run from cheapest to most expensive. Any mismatch throws
            // NotSupportedException.
            if (native.ModuleMemorySize != NativeImageSize)
                throw new NotSupportedException("The native appearance engine has an unsupported image size.");
            using (FileStream stream = File.OpenRead(native.FileName))
            using (SHA256 sha = SHA256.Create())
            {
                if (Hex(sha.ComputeHash(stream)) != NativeHash)
                    throw new NotSupportedException("Character Studio's appearance layout requires the verified " +
                                                    "Bannerlord v1.5.7 native engine (build 125802).");
            }
            // Resolves two directories up from the DLL's folder, then into
            // Modules/Native/SubModule.xml.
            string manifest = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(native.FileName),
                "..", "..", "Modules", "Native", "SubModule.xml"));
            // DTDs are refused and no resolver is set, so external entities are never fetched
            // while reading the manifest.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(manifest, settings))
            {
                // A missing root, Version element or value attribute yields null and fails the
                // comparison.
                string version = (string)XDocument.Load(reader).Root?.Element("Version")?.Attribute("value");
                if (version != "v1.5.7")
                    throw new NotSupportedException("The Native module version does not match the verified appearance engine.");
            }
            byte[] encoder = new byte[EncoderLength];
            // The bytes come from live process memory, so changes made to the loaded encoder alter
            // this hash even when the file on disk matches.
            Marshal.Copy(IntPtr.Add(native.BaseAddress, EncoderRva), encoder, 0, encoder.Length);
            using (SHA256 sha = SHA256.Create())
            {
                if (Hex(sha.ComputeHash(encoder)) != EncoderHash)
                    throw new NotSupportedException("Another runtime change has replaced the native appearance encoder; " +
                                                    "Character Studio cannot safely reserve its metadata bits.");
            }
        }

        /// <summary>
        /// Produces uppercase hex without separators, the same form as the stored hash constants.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }

        private static bool[] ReadLayout()
        {
            int races = FaceGen.GetRaceCount();
            // Ten slots per race: two genders times five age bands. The checked block throws on
            // overflow instead of wrapping.
            bool[] layout = new bool[checked(races * 10)];
            // Each sampled age is the lower bound of one band used by SupportsVariant and Encode.
            int[] ages = { 0, 5, 10, 16, 19 };
            for (int race = 0; race < races; race++)
                for (int gender = 0; gender < 2; gender++)
                    for (int slot = 0; slot < ages.Length; slot++)
                        layout[race * 10 + gender * 5 + slot] = HasLayout(race, gender, ages[slot]);
            return layout;
        }

        private static bool HasLayout(int race, int gender, int age)
        {
            // Indices 0–62 are not inspected. Only the total count and the keys from 63 onward
            // must match.
            if (MBBodyProperties.GetFaceGenInstancesLength(race, gender, age) != 107) return false;
            for (int i = 63; i < 107; i++)
            {
                DeformKeyData key = MBBodyProperties.GetDeformKeyData(i, race, gender, age);
                string id = key.Id;
                if (i >= 96 && i <= 103)
                {
                    // Indices 96–103 must be padding keys named "cs_pad_<index>" with time point
                    // index + 4, group -1 and zero min and max. For example, index 100 needs
                    // "cs_pad_100" at time point 104.
                    if (id != "cs_pad_" + i || key.KeyTimePoint != i + 4 || key.GroupId != -1 ||
                        key.KeyMin != 0f || key.KeyMax != 0f) return false;
                }
                else if (id == null || !id.StartsWith("dradato_cs_", StringComparison.Ordinal) ||
                         key.KeyTimePoint != (i < 96 ? i + 1 : i - 7)) return false;
            }
            return MBBodyProperties.GetDeformKeyData(104, race, gender, age).Id == "dradato_cs_thigh_l_right" &&
                   MBBodyProperties.GetDeformKeyData(105, race, gender, age).Id == "dradato_cs_calf_l_left" &&
                   MBBodyProperties.GetDeformKeyData(106, race, gender, age).Id == "dradato_cs_calf_l_right";
        }

        private static unsafe void Encode(IntPtr faceGenerator, IntPtr parameters, IntPtr body)
        {
            // Blocks until Install has published _original.
            CallbackReady.Wait();
            // The original runs first, so its output is written before the metadata bits are
            // overwritten.
            _original(faceGenerator, parameters, body);
            byte* input = (byte*)parameters.ToPointer();
            int race = *(int*)(input + 16), gender = *(int*)(input + 20);
            float age = *(float*)(input + 1340);
            bool[] layout = _variants;
            // Out-of-range or non-finite input leaves the original output as it is.
            if (race < 0 || race >= layout.Length / 10 || (uint)gender > 1 ||
                float.IsNaN(age) || float.IsInfinity(age)) return;
            int slot = age < 5f ? 0 : age < 10f ? 1 : age < 16f ? 2 : age < 19f ? 3 : 4;
            if (!layout[race * 10 + gender * 5 + slot]) return;

            ulong metadata = (ulong)*(int*)(input + 36);
            // Each step clears one bit field and then ORs in a value: bits 6–11 here from the int
            // at offset 28.
            metadata = (metadata & ~0xFC0UL) | ((ulong)*(int*)(input + 28) << 6);
            // Bits 12–17 come from the int at offset 12.
            metadata = (metadata & ~0x3f000UL) | ((ulong)*(int*)(input + 12) << 12);
            // Bit 18 is set when the byte at offset 1380 is non-zero.
            metadata = (metadata & ~0x40000UL) | (input[1380] == 0 ? 0UL : 0x40000UL);
            float dirtStrength = *(float*)(input + 1372);
            // Clamps to 0–1. NaN fails the first comparison and becomes 0.
            dirtStrength = dirtStrength >= 0f ? dirtStrength >= 1f ? 1f : dirtStrength : 0f;
            // Bits 19–24 hold the strength scaled to 0–63 and truncated; for example, 0.5 gives
            // 31.
            metadata = (metadata & ~0x1F80000UL) | ((ulong)(int)(dirtStrength * 63f) << 19);
            // Bits 25–30 hold the float at offset 1376 times 63, truncated.
            metadata = (metadata & ~0x7E000000UL) |
                       ((ulong)(int)(*(float*)(input + 1376) * 63f) << 25);
            // Only the masked low 31 bits of the output word change.
            ulong* encoded = (ulong*)((byte*)body.ToPointer() + 72);
            *encoded = (*encoded & ~MetadataMask) | (metadata & MetadataMask);
            Interlocked.Increment(ref _repairCount);
        }
    }
}
