/*
 * Declares an empty sealed MonoBehaviour with no fields or behaviour.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;


public sealed class GameOverAnimatedUI : MonoBehaviour
{
}
