/*
 * Resets the player when a collider with a PlayerController enters this trigger.
 */
using UnityEngine;

public class DeathPlane : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponent<PlayerController>();
        if (player != null)
        {
            player.DoReset();
        }
    }
}
