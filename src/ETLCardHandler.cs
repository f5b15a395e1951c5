/*
 * Exposes a fixed folder path named TitanETLCards, two directories above the Unity data folder.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Serialization;

public sealed class ETLCardHandler : MonoBehaviour
{
    public static string ETLCardLocation => Path.Combine(Application.dataPath, "..", "..", "TitanETLCards");
}
