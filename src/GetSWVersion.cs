/*
 * Component holding a software version type chosen in the inspector.
 */
using UnityEngine;

public class GetSWVersion : MonoBehaviour
{
    public SWVersionType versionType;
}
