/*
 * Holds the message and title text elements for other components to fill.
 */
using TMPro;
using UnityEngine;

public class CalibrationMessageHandler : MonoBehaviour
{
    public TMP_Text messageText;
    public TMP_Text titleText;
}
