/*
 * Name prompt shown before a first submission or after a rejected one. LetsGo opens it with a
 * hint, unlocks the cursor and focuses the field; Return with exactly three characters saves the
 * name in upper case and resubmits.
 */
using TMPro;
using UnityEngine;

public class SetName : MonoBehaviour
{
    [SerializeField]
    private GameObject ui;
    [SerializeField]
    private TextMeshProUGUI hintText;
    [SerializeField]
    private TMP_InputField inputField;
    [SerializeField]
    private Scoreboard scoreboard;
    
    public void LetsGo(string hint)
    {
        ui.SetActive(true);
        hintText.text = hint;
        inputField.text = "";
        Cursor.lockState = CursorLockMode.None;
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(inputField.gameObject);
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) && ui.activeSelf && inputField.text.Length == 3)
        {
            PlayerPrefs.SetString("name", inputField.text.ToUpper());
            PlayerPrefs.Save();
            scoreboard.LetsGo();
            ui.SetActive(false);
        }
    }

    public bool PreventReset()
    {
        // OnReset uses this to block resets while the prompt is open.
        return ui.activeSelf;
    }
}
