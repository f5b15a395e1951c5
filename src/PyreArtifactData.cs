/*
 * RelicData subtype that adds no members of its own.
 */
using Malee;
using UnityEngine;

public sealed class PyreArtifactData : RelicData {
}
