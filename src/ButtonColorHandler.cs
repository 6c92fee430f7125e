/*
 * An empty Unity component with no behaviour of its own.
 */
using UnityEngine;

public class ButtonColorHandler : MonoBehaviour
{
}
