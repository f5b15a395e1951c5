using System.Collections.Generic;

/// <summary>
/// Lists the ids of the status effects that an effect's tooltip shows, from the effect's data.
/// </summary>
public delegate void TooltipsGetter(CardEffectData cardEffectData, ref List<string> outStatusIdList);
