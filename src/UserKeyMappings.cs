/*
 * Stores a player's input bindings as named mappings, each listing key definition names, in a form
 * Unity serializes. After deserialization, mappings saved under retired control names are copied
 * to their replacement names and the old entry is removed. A replacement is skipped if it already
 * exists. CurrentUserKeyMapping extends a mapping with a per-key list of core input mappings and
 * keeps that list in step with its keys on add and remove.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[Serializable]
public class UserKeyMappings : ISerializationCallbackReceiver
{
    //Dictionary of old key mappings to the new key mappings
    //When deserializing if we have any old mappings we should migrate them to the new ones
    private static readonly Dictionary<string, List<string>> MIGRATE_MAPPINGS = new Dictionary<string, List<string>>()
    {
        { InputManager.Controls.Escape.ToString(), new List<string>()
        { InputManager.Controls.Settings.ToString(), InputManager.Controls.Cancel.ToString() } },
        
        { "EndTurn", new List<string>() { InputManager.Controls.ContextAction.ToString() }} //make sure this is always last due to Remove call in OnAfterDeserialize
    };
    
    /// <summary>
    /// This list is the saved state; entries keep insertion order.
    /// </summary>
    public List<UserKeyMapping> keyMappings = new List<UserKeyMapping>();

    /// <summary>
    /// Copies each mapping as well, so editing a key list in the copy leaves this instance
    /// unchanged.
    /// </summary>
    public UserKeyMappings Copy()
    {
        UserKeyMappings copy = new UserKeyMappings();
        keyMappings.ForEach(m => copy.keyMappings.Add(m.Copy()));
        return copy;
    }

    public UserKeyMapping FindMappingDef(string mappingDefName)
    {
        // Returns the first mapping whose name matches exactly (case-sensitive), or null.
        return keyMappings.Find(m => m.mappingDefName == mappingDefName);
    }

    public UserKeyMapping FindFirstMappingOfKey(string keyDefName)
    {
        // Scans in list order, so when several mappings share a key, the earliest one wins.
        foreach(UserKeyMapping m in keyMappings)
        {
            if (m.HasKey(keyDefName))
            {
                return m;
            }
        }
        return null;
    }

    public bool Add(UserKeyMapping mapping)
    {
        // UserKeyMapping does not override Equals, so this is a reference check, and two distinct
        // mappings with the same name can both be added.
        if (!keyMappings.Contains(mapping)) 
        {
            keyMappings.Add(mapping);
            return true;
        }
        return false;
    }

    #region ISerializationCallbackReceiver

    public void OnBeforeSerialize()
    {
    }

    public void OnAfterDeserialize()
    {
        foreach (KeyValuePair<string, List<string>> migrateMapping in MIGRATE_MAPPINGS)
        {
            UserKeyMapping foundMapping = FindMappingDef(migrateMapping.Key);
            if (foundMapping != null)
            {
                Log.Debug(LogGroups.Engine, String.Format("Migrating key mapping {0} to {1}.", foundMapping, migrateMapping.Value.Print(", ")));
                foreach (string newKeyDefName in migrateMapping.Value)
                {
                    // Skips a replacement name that is already present, so a binding the player
                    // already has is not overwritten.
                    if (FindMappingDef(newKeyDefName) == null)
                    {
                        var replacedMapping = foundMapping.Copy();
                        replacedMapping.mappingDefName = newKeyDefName;
                        Add(replacedMapping);
                    }
                }
                // The old mapping is removed even when every replacement was skipped.
                keyMappings.Remove(foundMapping); //make sure this is the last operation, do not do a Find after deleting because order is not guaranteed
            }
        }
    }

    #endregion
}

[Serializable]
public class UserKeyMapping
{
    public string mappingDefName;
    public List<string> keyDefNames = new List<string>();

    public UserKeyMapping(string mappingDefName)
    {
        this.mappingDefName = mappingDefName;
    }

    public List<string> GetKeys()
    {
        return keyDefNames;
    }

    public bool HasAnyKeys()
    {
        return keyDefNames.Count > 0;
    }

    public bool HasKey(string keyDefName)
    {
        return keyDefNames.Contains(keyDefName);
    }

    /// <summary>
    /// Returns false for a null key def or for a name already listed, so the list holds no
    /// duplicates.
    /// </summary>
    public bool AddKey(UserKeyMappingHelper.KeyDef keyDef)
    {
        if(keyDef != null && !keyDefNames.Contains(keyDef.name))
        {
            keyDefNames.Add(keyDef.name);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Virtual so a subclass can keep its own per-key data in step with removals.
    /// </summary>
    public virtual bool RemoveKey(string keyToRemove)
    {
        return keyDefNames.Remove(keyToRemove);
    }

    /// <summary>
    /// The copy gets its own list holding the same name strings.
    /// </summary>
    public UserKeyMapping Copy()
    {
        UserKeyMapping copy = new UserKeyMapping(mappingDefName);
        copy.keyDefNames.AddRange(keyDefNames);
        return copy;
    }

    public override string ToString()
    {
        return mappingDefName + ":" + keyDefNames.Print(", ");
    }
}

public sealed class CurrentUserKeyMapping : UserKeyMapping
{
    //mapping def -> core mappings keeps track of the upgrade stats to apply for every key that is applied to the mapping def
    private Dictionary<string, List<LansaLix.CoreInputControlMapping>> _keyToCoreMappings = new Dictionary<string, List<LansaLix.CoreInputControlMapping>>();
    
    public CurrentUserKeyMapping(string mappingDefName): base(mappingDefName)
    {
    }
    public List<LansaLix.CoreInputControlMapping> GetCoreMappings(string keyDefName)
    {
        // An unknown key returns a fresh empty list, so adding to that list registers nothing.
        return _keyToCoreMappings.ContainsKey(keyDefName) ? _keyToCoreMappings[keyDefName] : new List<LansaLix.CoreInputControlMapping>(0);
    }

    public void AddKey(UserKeyMappingHelper.KeyDef keyDef, List<LansaLix.CoreInputControlMapping> coreMappings)
    {
        // Core mappings are recorded only when the key is newly added; a duplicate or null key def
        // leaves the existing entry unchanged.
        if (AddKey(keyDef))
        {
            _keyToCoreMappings.Add(keyDef.name, coreMappings);
        }
    }

    public override bool RemoveKey(string keyToRemove)
    {
        if(base.RemoveKey(keyToRemove))
        {
            // The dictionary entry is dropped only when the key was actually in the list.
            _keyToCoreMappings.Remove(keyToRemove);
            return true;
        }
        return false;
    }
}
