using System;
using System.Threading;
using System.Xml.Serialization;

namespace Elneto.WorkflowManager
{
    /// <summary>
    /// One reminder notice of a workflow activity, as posted to and read back from the notification
    /// record. The broadcasting engine also keeps the reminder's timer and callback here; they are
    /// not serialised with the unacknowledged list.
    /// </summary>
    public class ReminderNotification
    {
        public const string NotificationRecord = "WfNotify";

        public DateTime Time { get; set; }
        public double Depth { get; set; }
        public ushort Activity { get; set; }
        public int ActivityId { get; set; }
        public string ReminderName { get; set; }
        public ushort UserAck { get; set; }
        public string UserName { get; set; }
        public DateTime AckTime { get; set; }
        public string ComputerName { get; set; }
        public string ComponentGuid { get; set; }
        public string WorkflowName { get; set; }
        public DateTime NextRunTime { get; set; }
        public int ReminderStartTimeMilitary { get; set; }
        public int ReminderFrequencyHours { get; set; }
        public string DescriptiveTextForPresentation { get; set; }

        [XmlIgnore]
        public TimerCallback ReminderCallback { get; set; }

        [XmlIgnore]
        public Timer ReminderTimer { get; set; }
    }
}
