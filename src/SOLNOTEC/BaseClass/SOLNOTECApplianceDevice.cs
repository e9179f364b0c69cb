/*
 * Describes an appliance as plain data. A setting carries one numeric or ranged value, and a mode
 * carries one choice from a list. The abstract device holds the appliance's lists, status text,
 * cycle, stage, last alert and capability flags. Subclasses must supply the five set methods that
 * act on the real appliance.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// unknown is the first member, so a new device's status starts as unknown until something sets
    /// it.
    /// </summary>
    public enum SOLNOTECApplianceStatus { unknown, offline, idle, running, finished }

    public class SOLNOTECApplianceSetting
    {
        public string id = string.Empty;
        public string name = string.Empty;
        /// <summary>
        /// When isNumber is set, min, max and step describe the range; nothing in this type checks
        /// value against them.
        /// </summary>
        public bool isNumber;
        public double min;
        public double max;
        public double step;
        public string units = string.Empty;
        public double value;
    }

    public class SOLNOTECApplianceMode
    {
        public string id = string.Empty;
        public string name = string.Empty;
        /// <summary>
        /// value is meant to be one of choices, but this type does not enforce it.
        /// </summary>
        public List<string> choices = new List<string>();
        public string value = string.Empty;
    }

    public abstract class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        public string applianceType { get; set; } = string.Empty;
        public List<string> alerts { get; set; } = new List<string>();
        public List<SOLNOTECApplianceSetting> settings { get; set; } = new List<SOLNOTECApplianceSetting>();
        public List<SOLNOTECApplianceMode> modes { get; set; } = new List<SOLNOTECApplianceMode>();
        public List<string> programs { get; set; } = new List<string>();
        public string program { get; set; } = string.Empty;

        public bool hasCycle { get; set; }
        public bool hasStage { get; set; }
        public bool hasStart { get; set; }
        public bool hasStop { get; set; }

        public SOLNOTECApplianceStatus status { get; set; }
        public string statusText { get; set; } = string.Empty;
        public string cycle { get; set; } = string.Empty;
        public string stage { get; set; } = string.Empty;
        public string lastAlert { get; set; } = string.Empty;
        /// <summary>
        /// This holds default(DateTime) until an alert time is stored.
        /// </summary>
        public DateTime lastAlertTime { get; set; }

        public bool canStart { get; set; }
        public bool canStop { get; set; }
        public bool canControl { get; set; }

        public abstract void setProgram(string name);
        public abstract void setSettingValue(string id, double value);
        public abstract void setMode(string id, string choice);
        public abstract void setStart();
        public abstract void setStop();
    }
}
