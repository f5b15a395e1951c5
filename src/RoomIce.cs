/*
 * Adds or removes an ice refraction material on every child MeshRenderer according to the graphics
 * quality setting. Setup stores the preferences manager, moves all child renderers to the FXOnTop
 * sorting layer at order -1, and applies the current quality. When the platform fixes quality, the
 * value is applied once; otherwise a listener keeps it in sync while the component is enabled.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RoomIce : MonoBehaviour
{
    [SerializeField]
    private Material iceRefractionMaterial;

    private PreferencesManager preferencesManager;

    public void Setup(PreferencesManager preferencesManager)
    {
        this.preferencesManager = preferencesManager;

        AddGraphicsQualityListener();
        foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            meshRenderer.sortingLayerID = SortingLayers.FXOnTop.LayerID();
            meshRenderer.sortingOrder = -1;
        }
    }

    /// <summary>
    /// Before Setup the manager is null and this does nothing; re-enabling after Setup re-applies
    /// quality and subscribes again.
    /// </summary>
    private void OnEnable() => AddGraphicsQualityListener();

    private void OnDisable()
    {
        preferencesManager?.graphicsQualityPreferenceChanged.RemoveListener(HandlePreferencesChanged);
    }

    private void OnDestroy()
    {
        preferencesManager?.graphicsQualityPreferenceChanged.RemoveListener(HandlePreferencesChanged);
    }

    private void AddGraphicsQualityListener()
    {
        // Checks activeSelf, not activeInHierarchy, so an object hidden only by a parent still
        // subscribes.
        if (preferencesManager != null && gameObject.activeSelf)
        {
            if (AppManager.PlatformServices.HasFixedGraphicsQuality())
            {
                HandlePreferencesChanged(AppManager.PlatformServices.GetGraphicsQuality());
            }
            else
            {
                preferencesManager.graphicsQualityPreferenceChanged.AddListener(HandlePreferencesChanged);
                HandlePreferencesChanged(preferencesManager.GraphicsQuality);
            }
        }
    }

    private void HandlePreferencesChanged(GraphicsSettingsManager.GraphicsQuality graphicsQuality)
    {
        SetHighGraphicsQuality(graphicsQuality.IceRefraction);
    }

    private void SetHighGraphicsQuality(bool set)
    {
        foreach (var meshRenderer in gameObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            SetHighGraphicsQuality(meshRenderer, set);
        }
    }

    private void SetHighGraphicsQuality(MeshRenderer meshRenderer, bool set)
    {
        if (iceRefractionMaterial == null)
        {
            return;
        }

        var arr = meshRenderer.sharedMaterials;
        // Materials are matched by name rather than by reference.
        var index = System.Array.FindIndex(arr, (m) => m.name == iceRefractionMaterial.name);
        // Returns early when presence already equals the wanted state: present with set true, or
        // absent with set false.
        if (0 <= index == set)
        {
            return;
        }

        if (set)
        {
            var newMaterials = new Material[arr.Length + 1];
            // The refraction material goes into slot 0, shifting the existing materials up by one.
            newMaterials[0] = iceRefractionMaterial;
            System.Array.ConstrainedCopy(arr, 0, newMaterials, 1, arr.Length);
            meshRenderer.sharedMaterials = newMaterials;
        }
        else
        {
            var lst = new List<Material>(arr);
            lst.RemoveAt(index);
            meshRenderer.sharedMaterials = lst.ToArray();
        }
    }
}
