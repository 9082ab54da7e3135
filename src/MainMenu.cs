/*
 * Menu buttons that start a run, swap the settings and controls panels, and quit, plus a slider
 * that keeps the player's look sensitivity in step with a PlayerPrefs value.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenu : MonoBehaviour
{
    private PlayerController player;
    [SerializeField] private GameObject settings;
    [SerializeField] private GameObject controls;
    [SerializeField] private Slider sensitivitySlider;
    
    private void Start()
    {
        player = FindAnyObjectByType<PlayerController>();
        // Falls back to 0.5 until a value has been saved.
        sensitivitySlider.value = PlayerPrefs.GetFloat("sensitivity", 0.5f);
        player.sensitivity = sensitivitySlider.value;
    }

    public void ClickStart()
    {
        gameObject.SetActive(false);
        player.DoReset();
    }

    public void ClickSettings()
    {
        // Toggling both at once swaps the panels when exactly one of them starts active.
        settings.SetActive(!settings.activeSelf);
        controls.SetActive(!controls.activeSelf);
    }

    public void ClickExit()
    {
        Application.Quit();
    }

    public void UpdateSensitivity()
    {
        PlayerPrefs.SetFloat("sensitivity", sensitivitySlider.value);
        player.sensitivity = sensitivitySlider.value;
    }
}
