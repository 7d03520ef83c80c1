/*
 * Defines the classes XmlSerializer maps a powercfg battery report onto, from the root element
 * down to each battery. Each property names its XML element, so a property can be renamed without
 * changing the mapping, while the element name must match the report. A missing element leaves its
 * property at the default. The battery provider reads Batteries and the fields of each Battery;
 * numbers and dates are parsed as the serializer reads them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XMLClass
{
    /// <summary>XML Battery report format
    /// </summary>
    [XmlRootAttribute(ElementName = "BatteryReport", Namespace = "http://schemas.microsoft.com/battery/2012")]
    public class BatteryReport
    {
        [XmlElementAttribute(ElementName = "ReportInformation")]
        public ReportInformation ReportInformation { get; set; }

        [XmlElementAttribute(ElementName = "SystemInformation")]
        public SystemInformation SystemInformation { get; set; }

        [XmlElementAttribute(ElementName = "Batteries")]
        public Batteries Batteries { get; set; }
    }

    public class ReportInformation
    {
        /// <summary>
        /// Typed fields are parsed during deserialization, so a value that is not a valid Guid,
        /// date or integer makes Deserialize throw.
        /// </summary>
        [XmlElementAttribute(ElementName = "ReportGuid")]
        public Guid ReportGuid { get; set; }

        [XmlElementAttribute(ElementName = "ReportVersion")]
        public string ReportVersion { get; set; }

        [XmlElementAttribute(ElementName = "ScanTime")]
        public DateTime ScanTime { get; set; }

        [XmlElementAttribute(ElementName = "LocalScanTime")]
        public DateTime LocalScanTime { get; set; }

        [XmlElementAttribute(ElementName = "ReportStartTime")]
        public DateTime ReportStartTime { get; set; }

        [XmlElementAttribute(ElementName = "LocalReportStartTime")]
        public DateTime LocalReportStartTime { get; set; }

        [XmlElementAttribute(ElementName = "ReportDuration")]
        public int ReportDuration { get; set; }

        [XmlElementAttribute(ElementName = "UtcOffset")]
        public string UtcOffset { get; set; }
    }

    public class SystemInformation
    {
        [XmlElementAttribute(ElementName = "ComputerName")]
        public string ComputerName { get; set; }

        [XmlElementAttribute(ElementName = "SystemManufacturer")]
        public string SystemManufacturer { get; set; }

        [XmlElementAttribute(ElementName = "SystemProductName")]
        public string SystemProductName { get; set; }

        [XmlElementAttribute(ElementName = "BIOSDate")]
        public string BIOSDate { get; set; }

        [XmlElementAttribute(ElementName = "BIOSVersion")]
        public string BIOSVersion { get; set; }

        [XmlElementAttribute(ElementName = "OSBuild")]
        public string OSBuild { get; set; }

        [XmlElementAttribute(ElementName = "PlatformRole")]
        public string PlatformRole { get; set; }

        [XmlElementAttribute(ElementName = "ConnectedStandby")]
        public int ConnectedStandby { get; set; }

    }

    /// <summary>
    /// The report's Batteries element.
    /// </summary>
    public class Batteries
    {
        /// <summary>
        /// XmlElement on a list means Battery elements sit directly under Batteries with no
        /// wrapper; each adds one entry, and each entry becomes one WMI instance.
        /// </summary>
        [XmlElementAttribute(ElementName = "Battery")]
        public List<Battery> Battery { get; set; }
    }

    public class Battery
    {
        [XmlElementAttribute(ElementName = "Id")]
        public string Id { get; set; }

        [XmlElementAttribute(ElementName = "Manufacturer")]

        public string Manufacturer { get; set; }

        [XmlElementAttribute(ElementName = "SerialNumber")]
        public string SerialNumber { get; set; }


        [XmlElementAttribute(ElementName = "ManufactureDate")]
        public string ManufactureDate { get; set; }

        [XmlElementAttribute(ElementName = "Chemistry")]
        public string Chemistry { get; set; }

        [XmlElementAttribute(ElementName = "LongTerm")]
        public int LongTerm { get; set; }

        [XmlElementAttribute(ElementName = "RelativeCapacity")]
        public int RelativeCapacity { get; set; }

        /// <summary>
        /// Design and full charge capacity feed the Health ratio; a missing element leaves 0, and a
        /// design of 0 is the case the Health comment covers.
        /// </summary>
        [XmlElementAttribute(ElementName = "DesignCapacity")]
        public int DesignCapacity { get; set; }

        [XmlElementAttribute(ElementName = "FullChargeCapacity")]
        public int FullChargeCapacity { get; set; }

        [XmlElementAttribute(ElementName = "CycleCount")]
        public int CycleCount { get; set; }

    }
}
