/*
 * Shows one enemy character preview in a battle intro. Set activates the view only when character
 * data is given, destroys any model spawned by an earlier call, spawns the new one, and sizes the
 * container's RectTransform to the model's idle mesh bounds. It then moves offsetRoot by the given
 * offset and rebuilds the tooltips from the character's relic-adjusted stats. Clear hides the view
 * and destroys the spawned model. instantiatedGameObject is the state the two methods share, and
 * it holds the one live model.
 */
using LansaLix;
using UnityEngine;

public sealed class BattleIntroEnemy : MonoBehaviour
{
    [SerializeField]
    [AssertNotNull]
    private RectTransform offsetRoot;

    [SerializeField]
    [AssertNotNull]
    private GameObject spineGameObjectContainer;

    [SerializeField]
    [AssertNotNull]
    private TooltipProviderComponent tooltipProvider;

    /// <summary>
    /// Holds the model spawned by the last successful Set. Set and Clear both destroy it before
    /// replacing or hiding it, so at most one exists.
    /// </summary>
    private GameObject instantiatedGameObject;

    public void Set(CharacterData characterData, Vector2 offset, AllGameManagers allGameManagers)
    {
        SaveManager saveManager = allGameManagers.GetSaveManager();
        
        // A null characterData hides both the view and its tooltips. The method then only destroys
        // the old model, and the layout and tooltip work below is skipped.
        gameObject.SetActive(characterData != null);
        tooltipProvider.gameObject.SetActive(characterData != null);

        RelicManager relicManager = allGameManagers.GetRelicManager();
        StatusEffectManager statusEffectManager = allGameManagers.GetStatusEffectManager();

        // The old model is destroyed before the new one is instantiated, so repeated Set calls do
        // not stack models under the container.
        if (instantiatedGameObject != null)
        {
            Destroy(instantiatedGameObject);
            instantiatedGameObject = null;
        }

        // If instantiation fails, the offset and tooltips keep the values from the previous call,
        // because everything below is skipped.
        if (characterData != null && UIScreen.TryInstantiateCharacter(allGameManagers, characterData, spineGameObjectContainer.transform, false, out instantiatedGameObject, out var characterState))
        {
            GameObjectUtil.SetLayerRecursively(instantiatedGameObject, spineGameObjectContainer);

            // recalculate child size
            MeshFilter characterMeshFilter = instantiatedGameObject.GetComponentInChildren<MeshFilter>();
            // OrNull turns a missing MeshFilter into a null Bounds? instead of a failed member
            // access.
            Bounds? opt_characterMeshBounds = characterMeshFilter.OrNull()?.sharedMesh.bounds;

            CharacterUI characterUI = instantiatedGameObject.GetComponentInChildren<CharacterUI>();
            RectTransform characterHitTargetRectTransform = spineGameObjectContainer.GetComponent<RectTransform>();
            MeshRenderer characterIdleMeshRenderer = characterUI.GetMeshRenderer(CharacterUI.Anim.Idle);

            // The hit target is resized only when all four parts exist; otherwise the container
            // keeps its previous sizeDelta.
            if (opt_characterMeshBounds.HasValue
                && characterUI != null
                && characterHitTargetRectTransform != null
                && characterIdleMeshRenderer != null)
            {
                // use unity layout system to set hit target size to match meshrenderer size

                // set character mesh to hug edges of its container
                characterUI.transform.localPosition = Vector3.zero;
                // Zeroing both local positions puts the mesh at the container's origin, so the
                // measured bounds line up with the rect.
                characterIdleMeshRenderer.transform.localPosition = Vector3.zero;

                // get mesh size
                Matrix4x4 localToWorld = characterMeshFilter.gameObject.transform.localToWorldMatrix;

                Bounds characterMeshBounds = opt_characterMeshBounds.Value;
                // meshMax holds the transformed min corner and meshMin the transformed max corner,
                // so meshMin minus meshMax is max minus min. For example, with an identity matrix,
                // bounds min (-1,0) and max (1,3) give a size of (2,3).
                Vector3 meshMax = localToWorld.MultiplyPoint(characterMeshBounds.min);
                Vector3 meshMin = localToWorld.MultiplyPoint(characterMeshBounds.max);
                Vector2 meshSize = new Vector2(meshMin.x - meshMax.x, meshMin.y - meshMax.y);

                characterHitTargetRectTransform.sizeDelta = meshSize;
            }

            // The offset moves offsetRoot, not the character container, and it is applied only
            // when a character was spawned.
            offsetRoot.anchoredPosition = offset;

            // Tooltips are cleared before they are rebuilt, so repeated Set calls do not pile up
            // entries.
            tooltipProvider.ClearTooltips();

            // Relic stat and status-effect adjustments are computed for this particular enemy, so
            // the preview tooltips show values after relics.
            var allRelicAdjustments = relicManager.GetEnemyStatAdjustmentsFromAllRelics(characterData);
            var allRelicStatusEffectAdjustments = relicManager.GetEnemyStatusEffectAdjustmentsFromAllRelics(characterData, statusEffectManager);

            var tooltips = TooltipGenerator.GetCharacterPreviewTooltips(characterData, statusEffectManager, allRelicAdjustments, allRelicStatusEffectAdjustments);
            foreach (var tooltip in tooltips)
            {
                tooltipProvider.AddTooltip(tooltip, false);
            }
            // This call gets the provider's Tooltips collection directly instead of going through
            // AddTooltip.
            TooltipGenerator.GetAdditionalCovenantTooltipsForHeroes(characterData, saveManager, statusEffectManager, tooltipProvider.Tooltips);
        }
    }

    public void Clear()
    {
        // Leaves the same state as Set with null data: both objects are hidden and the model is
        // destroyed.
        gameObject.SetActive(false);
        tooltipProvider.gameObject.SetActive(false);

        if (instantiatedGameObject != null)
        {
            Destroy(instantiatedGameObject);
            instantiatedGameObject = null;
        }
    }
}
