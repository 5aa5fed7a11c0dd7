/*
 * Carries a dispatch group's ID, creation time and the serial numbers of the devices in it.
 */
using System;
using System.Collections.Generic;

namespace DeviceManager.WPF.Entities.ManufacturerDispatchGroup
{
    public class ManufacturerDispatchGroupDeviceManagerDTO
    {
        public int ManufacturerDispatchGroupID { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public List<string> DeviceSerialNumbers { get; set; }
    }
}
