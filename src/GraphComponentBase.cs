/*
 * Defines an empty MonoBehaviour type with no behavior of its own.
 */
using UnityEngine;

public class GraphComponentBase : MonoBehaviour
{
}
