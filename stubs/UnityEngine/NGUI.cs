// Stand-in for NGUI, the engine's UI plug-in (not rebuilt): the widget members the scripts use.
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text = "";
}
