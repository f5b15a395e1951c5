/*
 * Holds the settings a run starts from: seed, version, main and sub class picks, ascension level,
 * relic id lists, souls, enabled DLC, pyre character ids, class unlock levels and a difficulty
 * tier. Because it is a serializable struct, plain assignment copies the value fields but shares
 * the lists and ClassInfo objects. Copy duplicates those shared objects to give an independent
 * instance. The list properties create an empty list on first read, and the setters either replace
 * or append to those lists. The nested IReadonly interface exposes only the reading members, and
 * ToString writes the struct as JSON.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[Serializable]
public struct StartingConditions : StartingConditions.IReadonly {
    /// <summary>
    /// In unlockInfo, LevelLocked marks a locked class. GetClassLevel reports LevelUnset both for
    /// locked classes and for ids it cannot find.
    /// </summary>
    public const int LevelLocked = -1;
    public const int LevelUnset = 0;

    [SerializeField] int seed;
    [SerializeField] bool isFtueRun;
    [SerializeField] string version;
    [SerializeField] ClassInfo mainClassInfo;
    [SerializeField] ClassInfo subclassInfo;
    [SerializeField] int ascensionLevel;
    [SerializeField] string spChallengeId;
    [SerializeField] List<string> covenants;
    [SerializeField] List<string> mutators;
    [SerializeField] List<string> souls;
    [SerializeField] List<DLC> enabledDlcs;
    [SerializeField] string pyreCharacterId;
    [SerializeField] string pyreOverrideCharacterId;
    [SerializeField] string pyreRandomId;
    [SerializeField] UnlockInfo unlockInfo;
    [SerializeField] int regionRunDifficultyTier;

    public int Seed => seed;
    public bool IsFtueRun => isFtueRun;
    public string Version => version;
    /// <summary>
    /// Each class field is null until set, so these properties fall back to an empty string, zero
    /// or false.
    /// </summary>
    public string ClassId => mainClassInfo?.Id ?? string.Empty;
    public string SubclassId => subclassInfo?.Id ?? string.Empty;
    /// <summary>
    /// Reads the level stored in ClassInfo, which the constructor always sets to 1. ClassLevel
    /// below looks the level up in unlockInfo instead.
    /// </summary>
    public int Deprecated_ClassLevel => mainClassInfo?.Deprecated_Level ?? 0;
    public int Deprecated_SubclassLevel => subclassInfo?.Deprecated_Level ?? 0;
    public int ClassLevel => GetClassLevel(ClassId);
    public int SubclassLevel => GetClassLevel(SubclassId);
    public int MainChampionIndex => mainClassInfo?.ChampionIndex ?? 0;
    public int SubChampionIndex => subclassInfo?.ChampionIndex ?? 0;
    public bool IsRandomMainClass => mainClassInfo?.IsRandom ?? false;
    public string RandomMainId => mainClassInfo?.RandomId ?? string.Empty;
    public bool IsRandomSubClass => subclassInfo?.IsRandom ?? false;
    public string RandomSubId => subclassInfo?.RandomId ?? string.Empty;
    public int AscensionLevel => ascensionLevel;
    public string SpChallengeId => spChallengeId;

    /// <summary>
    /// A non-empty override id wins. With no override set, the original pyre id is returned, which
    /// is what PyreOriginalCharacterId always gives.
    /// </summary>
    public string PyreCharacterId {
        get {
            if (!string.IsNullOrEmpty(pyreOverrideCharacterId)) {
                return pyreOverrideCharacterId;
            }
            return pyreCharacterId;
        }
    }

    public string PyreOriginalCharacterId => pyreCharacterId;
    public string PyreOverrideCharacterId => pyreOverrideCharacterId;
    public bool IsRandomPyreHeart => !string.IsNullOrEmpty(pyreRandomId);
    /// <summary>
    /// True only when the main class, the subclass and the pyre character were all picked at
    /// random.
    /// </summary>
    public bool IsRandomRandomRandom => IsRandomMainClass && IsRandomSubClass && IsRandomPyreHeart;

    /// <summary>
    /// The first read of a null list stores a new empty list in this struct instance. Later reads,
    /// and SetMutatorIds or SetSoulIds, then edit that same list.
    /// </summary>
    public List<string> Covenants => covenants = covenants ?? new List<string>();
    public List<string> Mutators => mutators = mutators ?? new List<string>();
    public List<string> Souls => souls = souls ?? new List<string>();
    public List<DLC> EnabledDlcs => enabledDlcs = enabledDlcs ?? new List<DLC>();

    public override string ToString() {
        return JsonUtility.ToJson(this);
    }

    /// <summary>
    /// Starts from a value copy, then replaces every reference field that would otherwise be
    /// shared. A null pyreCharacterId becomes an empty string in the copy, while null relic, soul
    /// or DLC lists stay null.
    /// </summary>
    public StartingConditions Copy() {
        StartingConditions copy = this;
        copy.mainClassInfo = mainClassInfo?.Copy();
        copy.subclassInfo = subclassInfo?.Copy();
        copy.pyreCharacterId = pyreCharacterId != null ? string.Copy(pyreCharacterId) : string.Empty;
        copy.pyreRandomId = pyreRandomId;
        copy.covenants = covenants != null ? new List<string>(covenants) : null;
        copy.mutators = mutators != null ? new List<string>(mutators) : null;
        copy.enabledDlcs = enabledDlcs != null ? new List<DLC>(enabledDlcs) : null;
        // UnlockInfo.Copy builds a new class-level list. Its entries are structs, so the copy
        // shares nothing with the source.
        copy.unlockInfo = unlockInfo.Copy();
        copy.souls = souls != null ? new List<string>(souls) : null;
        return copy;
    }

    public void SetSeed(int seed) {
        this.seed = seed;
    }

    public void SetFtue(bool isFtue) {
        isFtueRun = isFtue;
    }

    public void SetVersion(string version) {
        this.version = version;
    }

    public void SetMainClass(string setClass, int championIndex = 0, string randomId = "") {
        mainClassInfo = new ClassInfo(setClass, championIndex, randomId);
    }

    public void SetSubClass(string setSubClass, int championIndex = 0, string randomId = "") {
        subclassInfo = new ClassInfo(setSubClass, championIndex, randomId);
    }

    /// <summary>
    /// Stores a copy, so later edits to the caller's class-level list do not reach this struct.
    /// </summary>
    public void SetClassLevelsAndUnlocks(UnlockInfo setUnlockInfo) {
        unlockInfo = setUnlockInfo.Copy();
    }

    public void SetRegionRunDifficultyTier(int setRegionRunDifficultyTier) {
        regionRunDifficultyTier = setRegionRunDifficultyTier;
    }

    public UnlockInfo GetUnlockInfoCopy() {
        return unlockInfo.Copy();
    }

    public int GetRegionRunDifficultyTier() {
        return regionRunDifficultyTier;
    }

    public bool IsTrueFinalBossUnlocked() {
        return unlockInfo.tfb;
    }

    public void ForceTrueFinalBossUnlocked() {
        unlockInfo.tfb = true;
    }

    /// <summary>
    /// Only the first entry with a matching id counts. An empty id, a missing list or an unknown id
    /// gives false. Any level other than LevelLocked, including 0, counts as unlocked.
    /// </summary>
    public bool IsClassUnlocked(string classId) {
        if (!string.IsNullOrEmpty(classId) && unlockInfo.classLevels != null) {
            for (int i = 0; i < unlockInfo.classLevels.Count; i++) {
                if (unlockInfo.classLevels[i].classId == classId) {
                    return unlockInfo.classLevels[i].level != LevelLocked;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Example: an entry with level 3 gives 3, and an entry with LevelLocked gives LevelUnset. An
    /// unknown or empty id also gives LevelUnset, so a result of 0 cannot tell a locked class from
    /// a missing one.
    /// </summary>
    public int GetClassLevel(string classId) {
        if (!string.IsNullOrEmpty(classId) && unlockInfo.classLevels != null) {
            for (int i = 0; i < unlockInfo.classLevels.Count; i++) {
                if (unlockInfo.classLevels[i].classId == classId) {
                    int level = unlockInfo.classLevels[i].level;
                    if (level != LevelLocked) {
                        return level;
                    }
                    return LevelUnset;
                }
            }
        }
        return LevelUnset;
    }

    public void SetAscensionLevel(int ascensionLevel) {
        this.ascensionLevel = ascensionLevel;
    }

    public void SetSpChallengeId(string id) {
        spChallengeId = id;
    }

    /// <summary>
    /// Appends the relic data ids to the chosen list rather than replacing it. A null list is first
    /// created with capacity for the input. Any other list type leaves both lists unchanged.
    /// </summary>
    public void AddRelicData<T>(RelicListType type, IReadOnlyList<T> relics) where T : RelicState {
        List<string> target;
        switch (type) {
            case RelicListType.Covenants:
                if (covenants == null) {
                    covenants = new List<string>(relics.Count);
                }
                target = covenants;
                break;
            case RelicListType.Mutators:
                if (mutators == null) {
                    mutators = new List<string>(relics.Count);
                }
                target = mutators;
                break;
            default:
                return;
        }
        foreach (T relic in relics) {
            target.Add(relic.GetRelicDataID());
        }
    }

    /// <summary>
    /// Replaces the contents, going through Mutators so that a null list is created first.
    /// </summary>
    public void SetMutatorIds(IReadOnlyList<string> mutatorIds) {
        Mutators.Clear();
        Mutators.AddRange(mutatorIds);
    }

    public void SetPyreCharacterId(string setPyreCharacterId, string randomId = "") {
        pyreCharacterId = setPyreCharacterId;
        pyreRandomId = randomId;
    }

    public void SetPyreOverrideCharacterId(string setPyreOverrideCharacterId) {
        pyreOverrideCharacterId = setPyreOverrideCharacterId;
    }

    public void SetSoulIds(IReadOnlyList<string> soulIds) {
        Souls.Clear();
        Souls.AddRange(soulIds);
    }

    public bool IsHellforgedRun => false;

    /// <summary>
    /// No enabled DLC, whether the list is null or empty, counts as all installed. A single missing
    /// DLC makes the result false.
    /// </summary>
    public bool IsAllRequiredDlcInstalled(SaveManager saveManager) {
        if (!IEnumerableUtility.IsNullOrEmpty(EnabledDlcs)) {
            foreach (DLC dlc in EnabledDlcs) {
                if (!saveManager.IsDlcInstalled(dlc)) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Unlike EnabledDlcs, a null list is not stored back; a new empty list is returned on each
    /// call.
    /// </summary>
    public IReadOnlyList<DLC> GetEnabledDlcs() {
        return enabledDlcs ?? new List<DLC>();
    }

    /// <summary>
    /// Appends without checking for duplicates, so enabling the same DLC twice lists it twice.
    /// </summary>
    public void EnableDlc(DLC dlc) {
        if (enabledDlcs == null) {
            enabledDlcs = new List<DLC>();
        }
        enabledDlcs.Add(dlc);
    }

    /// <summary>
    /// Adds to the existing list rather than replacing it. A null or empty input changes nothing.
    /// </summary>
    public void SetEnabledDlcs(IReadOnlyList<DLC> dlcList) {
        if (IEnumerableUtility.IsNullOrEmpty(dlcList)) {
            return;
        }
        foreach (DLC dlc in dlcList) {
            EnableDlc(dlc);
        }
    }

    /// <summary>
    /// Checks every value of the DLC enum and enables each one the save manager reports as
    /// installed, appending to any already enabled.
    /// </summary>
    public void EnableAllInstalledDlc(SaveManager saveManager) {
        foreach (DLC dlc in Enum.GetValues(typeof(DLC))) {
            if (saveManager.IsDlcInstalled(dlc)) {
                EnableDlc(dlc);
            }
        }
    }

    /// <summary>
    /// One class pick: id, champion index and random id. The stored level is always 1 from the
    /// constructor and is read only through Deprecated_Level.
    /// </summary>
    [Serializable]
    public sealed class ClassInfo {
        [SerializeField] string classId;
        [SerializeField] int classLevel;
        [SerializeField] int championIndex;
        [SerializeField] string randomId;

        public string Id => classId;
        public int Deprecated_Level => classLevel;
        public int ChampionIndex => championIndex;
        /// <summary>
        /// An empty or null random id, such as the constructor's default, makes this false.
        /// </summary>
        public bool IsRandom => randomId != null && randomId.StartsWith("random");
        public string RandomId => randomId;

        public ClassInfo(string name, int championIndex, string randomId) {
            classId = name;
            classLevel = 1;
            this.championIndex = championIndex;
            this.randomId = randomId;
        }

        public ClassInfo Copy() {
            return new ClassInfo(classId, championIndex, randomId);
        }
    }

    /// <summary>
    /// Class unlock levels plus the tfb flag that IsTrueFinalBossUnlocked reads. The constructor
    /// copies the given list, so Copy returns an instance with its own list; a null list stays
    /// null.
    /// </summary>
    [Serializable]
    public struct UnlockInfo {
        public List<ClassLevelInfo> classLevels;
        public bool tfb;

        public UnlockInfo(IReadOnlyList<ClassLevelInfo> setClassLevels, bool isTrueFinalBossUnlocked) {
            classLevels = setClassLevels != null ? new List<ClassLevelInfo>(setClassLevels) : null;
            tfb = isTrueFinalBossUnlocked;
        }

        public UnlockInfo Copy() {
            return new UnlockInfo(classLevels, tfb);
        }
    }

    [Serializable]
    public struct ClassLevelInfo {
        public string classId;
        public int level;

        public ClassLevelInfo(string setClassId, int setLevel) {
            classId = setClassId;
            level = setLevel;
        }

        /// <summary>
        /// Same rule as StartingConditions.IsClassUnlocked: any level except LevelLocked counts as
        /// unlocked.
        /// </summary>
        public bool IsClassUnlocked() {
            return level != LevelLocked;
        }
    }

    /// <summary>
    /// Read-only view of the struct. Because StartingConditions is a struct, handing it out as
    /// IReadonly boxes a copy, so later changes to the original are not seen through that
    /// reference.
    /// </summary>
    public interface IReadonly {
        int Seed { get; }
        bool IsFtueRun { get; }
        string Version { get; }
        string ClassId { get; }
        string SubclassId { get; }
        int ClassLevel { get; }
        int SubclassLevel { get; }
        int MainChampionIndex { get; }
        int SubChampionIndex { get; }
        bool IsRandomMainClass { get; }
        bool IsRandomSubClass { get; }
        int AscensionLevel { get; }
        string SpChallengeId { get; }
        string PyreCharacterId { get; }
        bool IsRandomPyreHeart { get; }
        bool IsRandomRandomRandom { get; }
        UnlockInfo GetUnlockInfoCopy();
        int GetRegionRunDifficultyTier();
        bool IsTrueFinalBossUnlocked();
        bool IsClassUnlocked(string classId);
        int GetClassLevel(string classId);
        bool IsHellforgedRun { get; }
        bool IsAllRequiredDlcInstalled(SaveManager saveManager);
        IReadOnlyList<DLC> GetEnabledDlcs();
    }

    /// <summary>
    /// Selects the target list in AddRelicData; values outside these two are ignored there.
    /// </summary>
    public enum RelicListType {
        Covenants = 0,
        Mutators = 1,
    }
}
