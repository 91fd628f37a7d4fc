using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>A creature of a wild encounter: with no player near for
    /// twenty seconds, its owner removes it.</summary>
    public class WildEncounter : MonoBehaviour
    {
        private const float Range = 220f;
        private const float After = 20f;

        private ZNetView nview;
        private float alone;

        private void Awake() => nview = GetComponent<ZNetView>();

        private void Update()
        {
            if (nview == null || nview.GetZDO() == null || !nview.IsOwner()) return;
            // Any player in range resets the count to zero; only unbroken time alone adds up.
            alone = Player.IsPlayerInRange(transform.position, Range) ? 0f : alone + Time.deltaTime;
            // Only the owner counts and destroys, so the removal happens once for all peers.
            if (alone > After) ZNetScene.instance.Destroy(gameObject);
        }
    }
}
