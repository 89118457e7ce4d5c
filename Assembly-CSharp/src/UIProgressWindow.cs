/*
 * Shows or hides its object; Open also logs the window's name and title text.
 */
using UnityEngine;

public class UIProgressWindow : MonoBehaviour
{
    public UILabel titleText;
    public UILabel contentLabel;

    public void Open()
    {
        gameObject.SetActive(true);
        Debug.Log(name + " : " + titleText.text);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }
}
