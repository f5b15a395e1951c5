/*
 * Unity asset, created from the Create menu, holding the names of a character's attack, spawn and
 * death sounds as plain strings.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "CharacterSoundData", menuName = "Hades/CharacterSound", order = 2112)]
public class CharacterSoundData : ScriptableObject
{
    [SerializeField]
    private string attackSound;

    [SerializeField]
    private string spawnSound;

    [SerializeField]
    private string deathSound;

    public string GetAttackSound()
    {
        return attackSound;
    }
    
    public string GetSpawnSound()
    {
        return spawnSound;
    }

    public string GetDeathSound()
    {
        return deathSound;
    }
}
