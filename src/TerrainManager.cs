using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a combat background: its terrain tiles in a row from this object's position, and its
/// environment effects. While the player has the background set to static, the effects marked to
/// be disabled when static are turned off.
/// </summary>
public sealed class TerrainManager : MonoBehaviour
{
    private readonly List<GameObject> tiles = new List<GameObject>();
    private readonly List<(GameObject fx, BackgroundData.EnvironmentFX data)> environmentFx = new List<(GameObject, BackgroundData.EnvironmentFX)>();
    private PreferencesManager preferencesManager;

    /// <summary>
    /// Replaces the tiles of the last background with copies of the given ones.
    /// </summary>
    public void GenerateBackground(List<TerrainTile> terrainTiles)
    {
        foreach (GameObject tile in tiles)
        {
            GameObjectUtil.Destroy(tile);
        }
        tiles.Clear();

        float x = 0f;
        foreach (TerrainTile terrainTile in terrainTiles)
        {
            if (terrainTile == null)
            {
                continue;
            }
            TerrainTile tile = Instantiate(terrainTile, transform);
            tile.transform.localPosition = new Vector3(x, 0f, 0f);
            x += tile.Width;
            tiles.Add(tile.gameObject);
        }
    }

    public void GenerateEnvironmentFX(BackgroundData.EnvironmentFX environmentFX, Transform root)
    {
        if (environmentFX?.fxObject == null)
        {
            return;
        }
        GameObject fx = Instantiate(environmentFX.fxObject, root);
        environmentFx.Add((fx, environmentFX));
        ApplyStatic(IsBackgroundStatic());
    }

    private void OnEnable()
    {
        preferencesManager = PreferencesManager.Instance;
        preferencesManager?.battleBackgroundStaticChanged.AddListener(ApplyStatic);
    }

    private void OnDisable()
    {
        preferencesManager?.battleBackgroundStaticChanged.RemoveListener(ApplyStatic);
        preferencesManager = null;
    }

    private bool IsBackgroundStatic()
    {
        return preferencesManager != null && preferencesManager.BattleBackgroundStaticEnabled;
    }

    private void ApplyStatic(bool isStatic)
    {
        environmentFx.RemoveAll(entry => entry.fx == null);
        foreach ((GameObject fx, BackgroundData.EnvironmentFX data) in environmentFx)
        {
            fx.SetActive(!(isStatic && data.disableWhenStatic));
        }
    }
}
