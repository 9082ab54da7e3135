/*
 * Turns this object every frame to face the camera found at start.
 */
using UnityEngine;

public class CowEye : MonoBehaviour
{
    private Camera player;

    public void Start()
    {
        player = Object.FindAnyObjectByType<Camera>();
    }

    public void Update()
    {
        transform.LookAt(player.transform);
    }
}
