/*
 * Adds extra unstable growth and damage to characters that pass a team filter and, optionally, a
 * check that they are the only unstable character on their team. Each of the three getters returns
 * its configured value when ShouldProc accepts the character, and 0 otherwise. The getters read
 * the parameters from the source effect data on every call. CanApplyInPreviewMode marks the effect
 * as usable in preview mode.
 */
using System;
using System.Collections.Generic;
using LansaLix;

public class RelicEffectRebalanceUnstable : RelicEffectBase, IRebalanceUnstableRelicEffect, IRelicEffect
{
	public override bool CanApplyInPreviewMode
	{
		get
		{
			return true;
		}
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Additional Proc Damage Per Stack", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2),
				new PropDescription("Additional Explosion Damage Per Stack", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt),
				new PropDescription("Growth Rate", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Team", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Require Only One Unit to Have Unstable on Team", "")
			}
		};
	}

	public int GetAdditionalGrowthRate(CharacterState characterState)
	{
		if (this.ShouldProc(characterState))
		{
			return this._srcRelicEffectData.GetParamMinInt();
		}
		return 0;
	}

	public int GetAdditionalDamageForProc(CharacterState characterState)
	{
		if (this.ShouldProc(characterState))
		{
			return this._srcRelicEffectData.GetParamInt();
		}
		return 0;
	}

	public int GetAdditionalDamageForExplosion(CharacterState characterState)
	{
		if (this.ShouldProc(characterState))
		{
			return this._srcRelicEffectData.GetParamInt2();
		}
		return 0;
	}

	private bool ShouldProc(CharacterState characterState)
	{
		// Team.Type is tested as a set of flags. None accepts every team; otherwise the
		// character's team must be one of the set flags.
		if (this._srcRelicEffectData.GetParamSourceTeam() != Team.Type.None && !this._srcRelicEffectData.GetParamSourceTeam().HasFlag(characterState.GetTeamType()))
		{
			return false;
		}
		// When the bool parameter is on, the bonus applies only if no other character of the same
		// team in the room carries unstable. If no room is found, the check passes.
		if (this._srcRelicEffectData.GetParamBool())
		{
			RoomState currentRoom = characterState.GetCurrentRoom(false);
			if (currentRoom != null)
			{
				using (GenericPools.GetList<CharacterState>(out List<CharacterState> temporaryList))
				{
					currentRoom.AddCharactersToList(temporaryList, characterState.GetTeamType(), false, true);
					using (List<CharacterState>.Enumerator enumerator = temporaryList.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							CharacterState otherCharacter = enumerator.Current;
							// A dead character still counts if it has undying stacks, so only dead
							// characters without undying are ignored. The character being checked
							// is skipped by reference comparison.
							bool isDead = otherCharacter.IsDead || otherCharacter.GetHP() <= 0;
							if (otherCharacter != characterState && !(isDead && otherCharacter.GetStatusEffectStacks("undying") <= 0) && otherCharacter.GetStatusEffectStacks("unstable") > 0)
							{
								return false;
							}
						}
					}
				}
			}
		}
		return true;
	}
}
