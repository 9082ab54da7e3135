/*
 * Calls Win on a PlayerController whose collider enters this trigger.
 */
using UnityEngine;

public class Goal : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponent<PlayerController>();
        if (player != null)
        {
            player.Win();
        }
    }
}
