using System;

namespace Elneto.WorkflowManager
{
    /// <summary>
    /// The next run time of one reminder activity of a workflow. Two are equal when all three
    /// values are, which is how duplicates are dropped before the times are stored.
    /// </summary>
    public class NextRunTimeProperties
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public NextRunTimeProperties()
        { }

        public NextRunTimeProperties(string workflowName, string activityName, DateTime nextRunTime)
        {
            WorkflowName = workflowName;
            ActivityName = activityName;
            NextRunTime = nextRunTime;
        }

        public string WorkflowName { get; set; }
        public string ActivityName { get; set; }
        public DateTime NextRunTime { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as NextRunTimeProperties;
            return other != null && WorkflowName == other.WorkflowName && ActivityName == other.ActivityName && NextRunTime == other.NextRunTime;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(WorkflowName, ActivityName, NextRunTime);
        }
    }
}
