/*
 * Holds a set of term keys; duplicates given to the list constructor or AddTerm collapse to one
 * entry, and HasTerm checks membership.
 */
using System.Collections.Generic;

namespace I2.Loc
{
	public sealed class ForceUnchanged
	{
		public HashSet<string> terms = new HashSet<string> ();

		public ForceUnchanged() {}
		public ForceUnchanged( List<string> terms )
		{
			this.terms = new HashSet<string> (terms);
		}

		public void    Clear()
		{
			terms.Clear();
		}

		public bool    HasTerm( string termKey )
		{
			return terms.Contains (termKey);
		}

		public void AddTerm( string termKey )
		{
			terms.Add (termKey);
		}
	}
}
