/*
 * Serializable triple of type, class and manufacturer that identifies a device kind; Unity
 * serializes the private fields, and code reads them through read-only properties.
 */
using System;
using QuavaVex.SimSportsDevices;
using UnityEngine;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    [Serializable]
    public class SimSportsDeviceIdentifier
    {
        [SerializeField]
        private SimDeviceType deviceType;
        [SerializeField]
        private SimDeviceClass deviceClass;
        [SerializeField]
        private SimDeviceManufacturer deviceManufacturer;

        /// <summary>
        /// Parameterless constructor for serializers; the fields keep enum defaults until they are
        /// filled.
        /// </summary>
        public SimSportsDeviceIdentifier()
        {
        }

        public SimSportsDeviceIdentifier(SimDeviceType deviceType, SimDeviceClass deviceClass, SimDeviceManufacturer deviceManufacturer)
        {
            this.deviceType = deviceType;
            this.deviceClass = deviceClass;
            this.deviceManufacturer = deviceManufacturer;
        }

        public SimDeviceType DeviceType => deviceType;
        public SimDeviceClass DeviceClass => deviceClass;
        public SimDeviceManufacturer DeviceManufacturer => deviceManufacturer;

        public override string ToString()
        {
            // Joins the three enum names with single spaces.
            return $"{DeviceType} {DeviceClass} {DeviceManufacturer}";
        }
    }
}
