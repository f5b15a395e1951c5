/*
 * Holds one spawn group's configuration and resolves it into the characters that actually spawn.
 * Each list entry either stands in for the caller's boss character or names a character with
 * optional conditions and its own replacements. GetCharacters walks the entries in order. For a
 * non-boss entry, replacements are tried from last to first and the first that passes wins;
 * otherwise the entry's own character is used if its conditions pass. Replacements are converted
 * into entries so that a single requirement check serves both.
 */
using System.Collections.Generic;
using Malee;
using UnityEngine;

[System.Serializable]
public sealed class SpawnGroupData
{
    /// <summary>
    /// Read by HasWaveMessage; GetWaveMessage localizes waveMessageKey regardless of this flag.
    /// </summary>
    [SerializeField]
    private bool hasWaveMessage;

    [SerializeField]
    [LocalizedTextKey]
    private string waveMessageKey;
    
    [SerializeField]
    [Reorderable(null, "Character", null)]
    private CharacterDataContainerList characterDataContainerList = new CharacterDataContainerList();

    /// <summary>
    /// A replacement carries every field of an entry except a replacement list, so replacements
    /// cannot nest.
    /// </summary>
    [System.Serializable]
    public sealed class CharacterDataContainer
    {
        [SerializeField]
        private CharacterData characterData;
        
        [SerializeField]
        [Space(5)]
        private CovenantData requiredCovenant;

        /// <summary>
        /// When a covenant is set, this flag inverts its meaning. False requires the covenant to be
        /// active, and true spawns only while it is inactive. Without a covenant the flag has no
        /// effect on the requirement check.
        /// </summary>
        [SerializeField]
        [Tooltip("If Required Covenant is set, Character wont spawn (nor in successive Covenant levels)")]
        private bool suppressSpawn;
        
        [SerializeField]
        [Space(5)]
        private bool useBossCharacter;

        /// <summary>
        /// Zero means no tier requirement, and the tier is checked only during region runs.
        /// </summary>
        [SerializeField]
        private int requiredDifficultyTier;
        
        /// <summary>
        /// The check is disabled when this is empty or when SubtypeManager resolves it to
        /// SubtypeData.None.
        /// </summary>
        [SerializeField]
        [LansaLix.CharacterSubtype]
        private string requiredRegionBossDefeated = string.Empty;

        [SerializeField]
        private List<CharacterDataContainerReplacement> replacements = new List<CharacterDataContainerReplacement>();
        
        /// <summary>
        /// Satisfied when the save holds this either as a mutator or as a relic.
        /// </summary>
        [SerializeField]
        private MutatorData requiredMutator;

        /// <summary>
        /// The new container keeps its empty initial replacement list, so checking it cannot
        /// recurse into further replacements.
        /// </summary>
        public static CharacterDataContainer FromReplacement(CharacterDataContainerReplacement replacement)
        {
            return new CharacterDataContainer()
            {
                characterData = replacement.Character,
                requiredCovenant = replacement.Covenant,
                suppressSpawn = replacement.SuppressSpawn,
                useBossCharacter = replacement.UseBossCharacter,
                requiredDifficultyTier = replacement.RequiredDifficultyTier,
                requiredRegionBossDefeated = replacement.RequiredRegionBossDefeated,
                requiredMutator = replacement.RequiredMutator,
            };
        }
        
        public bool SuppressSpawn => suppressSpawn;

        public bool UseBossCharacter => useBossCharacter;

        public CharacterData Character => characterData;

        public CovenantData Covenant => requiredCovenant;
        
        public int RequiredDifficultyTier => requiredDifficultyTier;

        public string RequiredRegionBossDefeated => requiredRegionBossDefeated;

        public MutatorData RequiredMutator => requiredMutator;

        public List<CharacterDataContainerReplacement> Replacements => replacements;
    }
    
    [System.Serializable]
    public sealed class CharacterDataContainerReplacement
    {
        [SerializeField]
        private CharacterData characterData;
        
        [SerializeField]
        [Space(5)]
        private CovenantData requiredCovenant;

        [SerializeField]
        [Tooltip("If Required Covenant is set, Character wont spawn (nor in successive Covenant levels)")]
        private bool suppressSpawn;
        
        [SerializeField]
        [Space(5)]
        private bool useBossCharacter;

        [SerializeField]
        private int requiredDifficultyTier;
        
        [SerializeField]
        [LansaLix.CharacterSubtype]
        private string requiredRegionBossDefeated = string.Empty;

        [SerializeField]
        private MutatorData requiredMutator;
        
        public bool SuppressSpawn => suppressSpawn;

        public bool UseBossCharacter => useBossCharacter;

        public CharacterData Character => characterData;

        public CovenantData Covenant => requiredCovenant;
        
        public int RequiredDifficultyTier => requiredDifficultyTier;

        public string RequiredRegionBossDefeated => requiredRegionBossDefeated;

        public MutatorData RequiredMutator => requiredMutator;
    }
    
    [System.Serializable]
    public sealed class CharacterDataContainerList : ReorderableArray<CharacterDataContainer>
    {
    }

    /// <summary>
    /// True if any entry stands in for the boss, whether or not its other conditions would pass.
    /// </summary>
    public bool HasBossCharacter()
    {
        foreach (var characterData in characterDataContainerList)
        {
            if (characterData.UseBossCharacter)
            {
                return true;
            }
        }

        return false;
    }

    public bool HasWaveMessage()
    {
        return hasWaveMessage;
    }
    public string GetWaveMessage()
    {
        return waveMessageKey.Localize();
    }

    /// <summary>
    /// Checks run in this order and any failure rejects the entry: a missing character, then tier
    /// and region-boss checks during region runs only, then the mutator, then the covenant.
    /// </summary>
    private bool CharacterMeetsSpawnRequirements(CharacterDataContainer characterDataContainer, IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager)
    {
        if (characterDataContainer.Character == null)
        {
            return false;
        }

        if (saveManager.IsRegionRun)
        {
            // Example: a required tier of 2 fails in a run at tier 1 and passes at tier 2 or
            // above.
            if (characterDataContainer.RequiredDifficultyTier != 0
                && saveManager.RegionRunDifficultyTier() < characterDataContainer.RequiredDifficultyTier)
            {
                return false;
            }
            
            if (!string.IsNullOrEmpty(characterDataContainer.RequiredRegionBossDefeated)
                && SubtypeManager.GetSubtypeData(characterDataContainer.RequiredRegionBossDefeated) != SubtypeData.None
                && !saveManager.HasRegionBossBeenDefeated(characterDataContainer.RequiredRegionBossDefeated))
            {
                return false;
            }
        }
        
        if (characterDataContainer.RequiredMutator != null
            && !saveManager.GetHasMutator(characterDataContainer.RequiredMutator)
            && !saveManager.GetHasRelic(characterDataContainer.RequiredMutator))
        {
            return false;
        }
        
        if (characterDataContainer.Covenant != null)
        {
            // Starts at the suppress flag and flips to its opposite on a match. Example:
            // suppressSpawn false with the covenant active gives true, and suppressSpawn true with
            // it active gives false. With no match, the suppress flag decides on its own.
            bool foundCovenantRequired = characterDataContainer.SuppressSpawn;
            foreach (CovenantState covenantState in covenantStates)
            {
                // A covenant is matched by comparing each state's relic data ID with the
                // covenant's ID.
                if (covenantState.GetRelicDataID() == characterDataContainer.Covenant.GetID())
                {
                    foundCovenantRequired = !characterDataContainer.SuppressSpawn;
                    break;
                }
            }
            if (!foundCovenantRequired)
            {
                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Boss entries add bossCharacter without any requirement check, and other entries that resolve
    /// to nothing are skipped. The result may therefore be shorter than the entry count it is sized
    /// for. A null covenantStates counts as no active covenants.
    /// </summary>
    public List<CharacterData> GetCharacters(IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager, CharacterData bossCharacter)
    {
        covenantStates = covenantStates ?? new List<CovenantState>();
        List<CharacterData> characterDatas = new List<CharacterData>(characterDataContainerList.Count);
        foreach (CharacterDataContainer characterDataContainer in characterDataContainerList)
        {
            if (characterDataContainer.UseBossCharacter)
            {
                characterDatas.Add(bossCharacter);
            }
            else
            {
                CharacterData characterData = GetCharacterToSpawnConsideringReplacements(characterDataContainer, covenantStates, saveManager);
                if (characterData != null)
                {
                    characterDatas.Add(characterData);
                }
            }
        }
        return characterDatas;
    }
    
    /// <summary>
    /// Iterating backwards gives later replacements priority: the last listed replacement that
    /// passes is returned before earlier ones are checked.
    /// </summary>
    private CharacterData GetCharacterToSpawnConsideringReplacements(CharacterDataContainer characterDataContainer, IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager)
    {
        for (int i = characterDataContainer.Replacements.Count - 1; i >= 0; i--)
        {
            CharacterDataContainer replacementContainer =
                CharacterDataContainer.FromReplacement(characterDataContainer.Replacements[i]);

            if (CharacterMeetsSpawnRequirements(replacementContainer, covenantStates, saveManager))
            {
                return replacementContainer.Character;
            }
        }

        if (CharacterMeetsSpawnRequirements(characterDataContainer, covenantStates, saveManager))
        {
            return characterDataContainer.Character;
        }

        return null;
    }

    /// <summary>
    /// Adds the base and replacement characters of every entry and skips nulls; the boss character
    /// is not included. Nothing is deduplicated here, so whether repeats are kept depends on the
    /// collection passed in.
    /// </summary>
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (var charData in characterDataContainerList)
        {
            if (charData.Character != null)
            {
                collected.Add(charData.Character);
            }

            foreach (var replacement in charData.Replacements)
            {
                if (replacement.Character != null)
                {
                    collected.Add(replacement.Character);
                }
            }
        }
    }
}
