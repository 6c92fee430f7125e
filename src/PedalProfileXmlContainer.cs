/*
 * Pairs a loaded pedal profile with its file path. Both values are set only in the constructor and
 * exposed read-only.
 */
using System;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using UnityEngine;
using YamlDotNet.Serialization;

[Serializable]
public class PedalProfileXmlContainer
{
    /// <summary>
    /// These fields are private and not marked SerializeField, so Unity's serializer does not store
    /// them.
    /// </summary>
    private SimSportsPedalProfileXML _profileXML;
    private string _profilePath;

    public SimSportsPedalProfileXML ProfileXML => _profileXML;

    public string ProfilePath => _profilePath;
    
    public PedalProfileXmlContainer(SimSportsPedalProfileXML profileXML, string profilePath)
    {
        _profileXML = profileXML;
        _profilePath = profilePath;
    }
}
