using System.Collections.Generic;
using LansaLix;

[SearchWindowPath("Damage")]
public class CardEffectPyreDamageIfNoPlayerUnits : CardEffectDamage
{
    public override bool CanApplyInPreviewMode => true;
    
    /// <summary>
    /// With a self target, damage is allowed only when its room has no hero units, and never when
    /// it has no room; without one, the normal damage rules apply.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (cardEffectParams.selfTarget != null)
        {
            var room = cardEffectParams.selfTarget.GetCurrentRoom();
            if (room == null)
            {
                return false;
            }

            // now check if the room has any player units
            using (GenericPools.GetList(out List<CharacterState> characters))
            {
                room.AddCharactersToList(characters, Team.Type.Heroes);
                if (characters.Count == 0)
                {
                    // no player units, so we can do damage
                    return true;
                }
                else
                {
                    // player units exist, so we can't do damage
                    return false;
                }
            }
        }
        
        return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
    }
}
