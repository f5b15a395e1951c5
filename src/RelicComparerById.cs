/*
 * Lets hash sets and dictionaries treat relic states as equal whenever their relic data IDs match,
 * through one shared instance.
 */
using System.Collections.Generic;

public class RelicComparerById : IEqualityComparer<RelicState> {

	public static readonly RelicComparerById Inst = new RelicComparerById();

	public bool Equals(RelicState x, RelicState y) {
		return x.GetRelicDataID() == y.GetRelicDataID();
	}

	public int GetHashCode(RelicState obj) {
		return obj.GetRelicDataID().GetHashCode();
	}

}
