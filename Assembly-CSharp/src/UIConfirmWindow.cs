using System;
using UnityEngine;

/// <summary>
/// A window with a text and OK / Cancel buttons; each button closes it and calls its action.
/// </summary>
public class UIConfirmWindow : MonoBehaviour
{
    public Action onOK;
    public Action onCancel;
    public UITextViewer textViewer;

    public void Open()
    {
        gameObject.SetActive(true);
        Debug.Log(name + " : " + textViewer.Text);
    }

    public void OnClickOK()
    {
        gameObject.SetActive(false);
        if (onOK != null)
        {
            onOK();
        }
    }

    public void OnClickCancel()
    {
        gameObject.SetActive(false);
        if (onCancel != null)
        {
            onCancel();
        }
    }
}
