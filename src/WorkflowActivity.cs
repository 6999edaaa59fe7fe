/*
 * Holds the state of one workflow activity as a bindable object. Each property setter stores into
 * its backing field and then raises PropertyChanged through OnPropertyChanged, except the
 * Dependencies and PendingReminders setters. Most properties carry XmlIgnore, so XmlSerializer
 * writes and reads only ThisActivityStatus, ActivityId, Comments and the three reminder settings.
 * Every other value keeps its field initializer after deserialization until something assigns it.
 * Collections are created in the field initializers, so a new instance never exposes a null
 * collection unless a caller assigns one.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using Elneto.InsiteStudio;

//
// A workflow activity which represents a step in the drilling process.
//
namespace Elneto.WorkflowManager
{
    public class WorkflowActivity : INotifyPropertyChanged
    {
        /// <summary>
        /// _ackMethod has no initializer, so it starts at the enum's zero value,
        /// AcknowlegementMethod.User, the first member declared.
        /// </summary>
        private AcknowlegementMethod _ackMethod;
        private bool _isFocused;
        private Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.DependentActivity> _dependencies = new Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.DependentActivity>();
        /// <summary>
        /// Starts true, so a fresh activity reads as having its dependencies met until something
        /// assigns this.
        /// </summary>
        private bool _dependentActivitiesAreMet = true;
        private ActivityStatus _thisActivityStatus = new ActivityStatus();
        private Elneto.Utilities.ObservableCollectionEx<ActivityProgressAndError> _ackExclusions = new Elneto.Utilities.ObservableCollectionEx<ActivityProgressAndError>();
        private string _activityName = String.Empty;
        /// <summary>
        /// ActivityId starts at -1 until assigned, the same initial value WorkflowTransition uses
        /// for its activity ids.
        /// </summary>
        private int _activityId = -1;
        /// <summary>
        /// Comments starts from TaskApplication.DefaultCommentMessage rather than empty; since
        /// Comments is serialized, a loaded value replaces it.
        /// </summary>
        private string _comments = TaskApplication.DefaultCommentMessage;
        private int _defaultActivityOrder = -1;
        private string _description = String.Empty;
        private Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.TaskApplication> _activityApplications = new Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.TaskApplication>();
        private Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.ActivityAlert> _alerts = new Elneto.Utilities.ObservableCollectionEx<Elneto.InsiteStudio.ActivityAlert>();
        /// <summary>
        /// "??" is the Prefix value until one is assigned.
        /// </summary>
        private string _prefix = "??";
        private WorkflowTaskType _workFlowType = WorkflowTaskType.RunBased;
        private Elneto.Utilities.ObservableCollectionEx<Elneto.AppCompleteStatus.AppCompleteness> _activityCompleteness = new Elneto.Utilities.ObservableCollectionEx<Elneto.AppCompleteStatus.AppCompleteness>();
        private bool _activityCompletenessOrGate = true; // true = OR,  false = AND

        /// <summary>
        /// Both reminder integers start at -1, and the setters store any int as given, -1 included.
        /// </summary>
        private int _reminderFrequencyHours = -1;
        private int _reminderStartTimeMilitary = -1;
        private bool _reminderEnabled = true;
        /// <summary>
        /// Starts empty; ReminderNextRunTime is XmlIgnore, so a loaded activity always starts with
        /// this empty string.
        /// </summary>
        private string _reminderNextRunTime = "";
        private Elneto.Utilities.ObservableCollectionEx<ReminderNotification> _pendingReminders = new Elneto.Utilities.ObservableCollectionEx<ReminderNotification>();

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances; all initial
        /// state comes from the field initializers above.
        /// </summary>
        public WorkflowActivity()
        {
        }
        /// <summary>
        /// The setter replaces the collection without raising PropertyChanged, so listeners relying
        /// on that event are not told about the new instance.
        /// </summary>
        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<DependentActivity> Dependencies { get { return _dependencies; } set { _dependencies = value; } }

        [XmlIgnore]
        public bool DependentActivitiesAreMet { get { return _dependentActivitiesAreMet; } set { _dependentActivitiesAreMet = value; OnPropertyChanged("DependentActivitiesAreMet"); } }
        /// <summary>
        /// Serialized, and initialized to a new ActivityStatus, so it is not null unless a caller
        /// assigns null.
        /// </summary>
        public ActivityStatus ThisActivityStatus { get { return _thisActivityStatus; } set { _thisActivityStatus = value; OnPropertyChanged("ThisActivityStatus"); } }

        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<ActivityProgressAndError> AckExclusions { get { return _ackExclusions; } set { _ackExclusions = value; OnPropertyChanged("AckExclusions"); } }

        [XmlIgnore]
        public string ActivityName { get { return _activityName; } set { _activityName = value; OnPropertyChanged("ActivityName"); } }
        public int ActivityId { get { return _activityId; } set { _activityId = value; OnPropertyChanged("ActivityId"); } }
        public string Comments { get { return _comments; } set { _comments = value; OnPropertyChanged("Comments"); } }

        [XmlIgnore]
        public int DefaultActivityOrder { get { return _defaultActivityOrder; } set { _defaultActivityOrder = value; OnPropertyChanged("DefaultActivityOrder"); } }

        [XmlIgnore]
        public string Description { get { return _description; } set { _description = value; OnPropertyChanged("Description"); } }

        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<TaskApplication> ActivityApplications { get { return _activityApplications; } set { _activityApplications = value; OnPropertyChanged("ActivityApplications"); } }

        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<ActivityAlert> Alerts { get { return _alerts; } set { _alerts = value; OnPropertyChanged("Alerts"); } }

        [XmlIgnore]
        public string Prefix { get { return _prefix; } set { _prefix = value; OnPropertyChanged("Prefix"); } }

        [XmlIgnore]
        public AcknowlegementMethod AckMethod { get { return _ackMethod; } set { _ackMethod = value; OnPropertyChanged("AckMethod"); } }

        [XmlIgnore]
        public WorkflowTaskType WorkFlowType { get { return _workFlowType; } set { _workFlowType = value; OnPropertyChanged("WorkFlowType"); } }
        [XmlIgnore]
        public bool IsFocused { get { return _isFocused; } set { _isFocused = value; OnPropertyChanged("IsFocused"); } }

        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<Elneto.AppCompleteStatus.AppCompleteness> ActivityCompleteness { get { return _activityCompleteness; } set { _activityCompleteness = value; OnPropertyChanged("ActivityCompleteness"); } }
        [XmlIgnore]
        public bool ActivityCompletenessOrGate { get { return _activityCompletenessOrGate; } set { _activityCompletenessOrGate = value; OnPropertyChanged("ActivityCompletenessOrGate"); } }

        /// <summary>
        /// These three reminder settings are serialized while ReminderNextRunTime is not, so a
        /// loaded activity keeps its schedule settings but not its next run time.
        /// </summary>
        public int ReminderFrequencyHours { get { return _reminderFrequencyHours; } set { _reminderFrequencyHours = value; OnPropertyChanged("ReminderFrequencyHours"); } }
        public int ReminderStartTimeMilitary { get { return _reminderStartTimeMilitary; } set { _reminderStartTimeMilitary = value; OnPropertyChanged("ReminderStartTimeMilitary"); } }
        public bool ReminderEnabled { get { return _reminderEnabled; } set { _reminderEnabled = value; OnPropertyChanged("ReminderEnabled"); } }
        [XmlIgnore]
        public string ReminderNextRunTime { get { return _reminderNextRunTime; } set { _reminderNextRunTime = value; OnPropertyChanged("ReminderNextRunTime"); } }
        /// <summary>
        /// Like Dependencies, replacing this collection raises no PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public Elneto.Utilities.ObservableCollectionEx<ReminderNotification> PendingReminders { get { return _pendingReminders; } set { _pendingReminders = value; } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the event to a local first so that a handler removed between the null test and
        /// the call cannot leave a null delegate to invoke. The event is raised on every
        /// assignment, even when the new value equals the old one.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
