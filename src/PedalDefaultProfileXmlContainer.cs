/*
 * A serialized pairing of a pedal identifier, a GUID string and a default pedal profile. The
 * ProfileXML getter copies the identifier's class and manufacturer and the parsed GUID onto the
 * stored profile before returning it.
 */
using System;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using UnityEngine;

[Serializable]
public class PedalDefaultProfileXmlContainer
{
    [SerializeField]
    private SimSportsPedalIdentifier identifier;

    [SerializeField]
    public string guidStr;

    [SerializeField]
    private SimSportsPedalProfileXML profileXML;

    public SimSportsPedalProfileXML ProfileXML
    {
        get
        {
            // Every read writes these fields into the same stored profile object and returns that
            // object.
            profileXML.DeviceClass = identifier.DeviceClass;
            profileXML.DeviceManufacturer = identifier.DeviceManufacturer;
            profileXML.guid = Guid;
            return profileXML;
        }
    }

    public SimSportsPedalIdentifier Identifier => identifier;

    /// <summary>
    /// Parsed on every access. Guid.Parse throws when guidStr is null or not a valid GUID.
    /// </summary>
    public Guid Guid => Guid.Parse(guidStr);

    public string GetDefaultFileName(SimSportsPedal pedal)
    {
        // The name comes from the pedal passed in, not from this container's identifier.
        return "Base " + pedal.GetDeviceName() +" Profile.xml";
    }
}
