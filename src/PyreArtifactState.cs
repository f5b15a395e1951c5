/*
 * Serializable relic state, set up from pyre artifact data and rules through the base Setup.
 */
using System;

[Serializable]
public sealed class PyreArtifactState : RelicState {
	public PyreArtifactState(PyreArtifactData pyreArtifactData, MutableRules mutableRules) {
		Setup(pyreArtifactData, mutableRules);
	}
}
