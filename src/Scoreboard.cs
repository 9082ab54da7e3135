/*
 * Submits a finished run to an HTTP scoreboard and shows the ranked lists it returns. LetsGo opens
 * the panel in its loading state and starts SubmitScore, which posts the uid, name, time and top
 * speed as JSON. A 200 response fills the time and speed lists, a 400, 403 or 409 sends the player
 * back to the name prompt with a hint, and any other result shows an error. DoReset stops a
 * pending submission and hides the panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

public class Scoreboard : MonoBehaviour
{
    [SerializeField]
    private GameObject ui;
    [SerializeField]
    private PlayerController player;
    [SerializeField]
    private GameObject loading;
    [SerializeField]
    private GameObject results;
    [SerializeField]
    private TextMeshProUGUI error;
    [SerializeField]
    private TextMeshProUGUI timeText;
    [SerializeField]
    private TextMeshProUGUI speedText;
    [SerializeField]
    private SetName setName;
    [SerializeField]
    private string url = "https://ld57.scores.example/scores";

    /// <summary>
    /// Set only while a submission is in progress, which DoReset checks.
    /// </summary>
    private Coroutine coroutine;
    // Kept so that DoReset can release it along with the coroutine.
    private UnityWebRequest req;

    public void LetsGo()
    {
        ui.SetActive(true);
        loading.SetActive(true);
        results.SetActive(false);
        error.gameObject.SetActive(false);
        coroutine = StartCoroutine(SubmitScore());
    }

    private System.Collections.IEnumerator SubmitScore()
    {
        var playerName = PlayerPrefs.GetString("name");
        var json = JsonUtility.ToJson(new Request
        {
            key = "YOUR_SCOREBOARD_API_KEY",
            uid = PlayerPrefs.GetInt("uid"),
            name = playerName,
            time = player.tookMs,
            speed = player.topSpeed * 3.6f, //m/s to km/h
        });
        req = UnityWebRequest.Post(url, json, "application/json");
        
        // Requests taking over 10 seconds are aborted and fall through to the error branch.
        req.timeout = 10;
        yield return req.SendWebRequest();
        loading.SetActive(false);
        if (req.responseCode == 200)
        {
            results.SetActive(true);
            var response = JsonUtility.FromJson<Response>(req.downloadHandler.text);
            var text = "";
            // Ranks are zero-based; a gap between consecutive ranks adds an ellipsis line, so
            // ranks 0, 1, 7 show as 1., 2., ..., 8. Starting at -1 means a list beginning at rank
            // 0 gets no leading ellipsis.
            var rank = -1;
            foreach (var value in response.time)
            {
                if (rank + 1 != value.rank)
                {
                    text += "...\n";
                }
                // Values are milliseconds: 83456 shows as 1:23.456.
                var mins = value.value / 60000;
                var secs = (value.value % 60000) / 1000;
                var ms = value.value % 1000;
                var you = "";
                // Matched by name, so each row with the player's name is marked.
                if (value.name == playerName)
                {
                    you = " <- YOU";
                }
                text += $"{value.rank + 1}. {value.name}: {mins}:{secs:00}.{ms:000}{you}\n";
                rank = value.rank;
            }
            timeText.text = text;
            text = "";
            rank = -1;
            foreach (var value in response.speed)
            {
                if (rank + 1 != value.rank)
                {
                    text += "...\n";
                }
                var you = "";
                if (value.name == playerName)
                {
                    you = " <- YOU";
                }
                text += $"{value.rank + 1}. {value.name}: {value.value:0.00} km/h{you}\n";
                rank = value.rank;
            }
            speedText.text = text;
        }
        else if (req.responseCode == 400)
        { // invalid (=taken) name
            // Entering a new name in the prompt calls LetsGo again.
            setName.LetsGo("Invalid name!");
            ui.SetActive(false);
            // no need to update highscores, it didn't get submitted
        } else if (req.responseCode == 403)
        { // your uuid is banned
            setName.LetsGo("Nope. Try again!");
            ui.SetActive(false);
        } 
        else if (req.responseCode == 409)
        { // a you or name collision happened
            setName.LetsGo("Name is already taken!");
            ui.SetActive(false);
        }
        else
        {
            error.gameObject.SetActive(true);
            if (req.error != null)
            {
                error.text = req.error;
            } else if (req.downloadHandler.error != null)
            {
                error.text = req.downloadHandler.error;
            }
            else
            {
                error.text = "unexpected error";
            }
        }
        // Clearing coroutine after disposal means a later DoReset won't touch this request.
        req.Dispose();
        coroutine = null;
    }

    /// <summary>
    /// A coroutine stopped mid-request never reaches its own Dispose, so the request is disposed
    /// here.
    /// </summary>
    public void DoReset()
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
            req.Dispose();
        }
        ui.SetActive(false);
    }
}

/// <summary>
/// JSON body of a submission; JsonUtility writes the public fields under their names.
/// </summary>
[Serializable]
// ReSharper disable once InconsistentNaming
internal class Request
{
    public string key;
    public int uid;
    public string name;
    public long time;
    public float speed;
}

/// <summary>
/// Shape JsonUtility reads back: a ranked time list in milliseconds and a ranked speed list.
/// </summary>
[Serializable]
// ReSharper disable once InconsistentNaming
internal class Response
{
    public IntValue[] time;
    public FloatValue[] speed;
}

/// <summary>
/// One time row; the rank is zero-based and shown as rank + 1.
/// </summary>
[Serializable]
// ReSharper disable once InconsistentNaming
internal class IntValue
{
    public int rank;
    public string name;
    public int value;
}

/// <summary>
/// One speed row, ranked like the time rows.
/// </summary>
[Serializable]
// ReSharper disable once InconsistentNaming
internal class FloatValue
{
    public int rank;
    public string name;
    public float value;
}
