using UnityEngine;

namespace PaintCan;

/// <summary>
/// Builds the can in the local lobby and removes it once a network match is running.
/// </summary>
internal class CanSpawner : MonoBehaviour
{
    private Can can;

    private void Update()
    {
        // Palette ticks every frame, before the network check, so it keeps running during a
        // network match as well.
        Palette.Tick();

        if (MatchmakingHandler.IsNetworkMatch)
        {
            // The can only exists in the local lobby; once a network match starts it is destroyed
            // and not rebuilt until the match is over.
            if (can != null) Destroy(can.gameObject);
            return;
        }

        Pattern.WarmUp();
        if (can != null || !GameManager.stillInMenu || GameManager.Instance == null) return;

        // With nothing to offer there is no can to build; this is checked again every frame until
        // the palette fills.
        if (Palette.Count == 0) return;

        var map = GameManager.Instance.transform.Find("Map");
        if (map == null) return;
        can = Can.Build(map);
    }
}
