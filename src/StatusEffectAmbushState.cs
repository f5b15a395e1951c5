/*
 * Status effect state type that adds only the status id "ambush".
 */
using UnityEngine;

using LansaLix;


[SearchWindowPath("Core")]
public sealed class StatusEffectAmbushState : StatusEffectState
{
    public const string StatusId = "ambush";
}
