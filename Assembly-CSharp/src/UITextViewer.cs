/*
 * Holds a text that UIConfirmWindow logs when it opens.
 */
using UnityEngine;

public class UITextViewer : MonoBehaviour
{
    public string Text { get; set; }
}
