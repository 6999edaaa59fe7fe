/*
 * Holds one major task of a workflow package as a bindable model: its name, generated ID, task
 * type, progress, selection and flashing state, and its collection of workflow activities. Each
 * property setter stores the value and then raises PropertyChanged with that property's name, so
 * bound views refresh. Only MajorTaskID and Activities lack XmlIgnore, so XML serialization
 * round-trips just those two. Every other property comes back with its field default.
 */
using System;
using System.ComponentModel;
using Elneto.InsiteStudio;
using Elneto.Utilities;
using System.Xml.Serialization;


namespace Elneto.WorkflowManager
{
    #region Tasks...
    /// <summary>
    /// Represents a MajorTask in a WorkflowPackage
    /// </summary>
    public class MajorTask : INotifyPropertyChanged
    {
        #region Fields
        Elneto.InsiteStudio.ActivityProgressAndError _taskStatus;
        string _majorTaskID = string.Empty;
        /// <summary>
        /// Defaults of -1 and "??" stay until a caller assigns them. Both properties are XmlIgnore,
        /// so a deserialized task also starts with them.
        /// </summary>
        int _majorTaskDisplayOrder = -1;
        string _majorTaskPrefix = "??";
        /// <summary>
        /// Starts as an empty collection so activities can be added without a null check.
        /// </summary>
        ObservableCollectionEx<WorkflowActivity> _activities = new ObservableCollectionEx<WorkflowActivity>();
        string _taskName = string.Empty;
        WorkflowTaskType _workFlowType = WorkflowTaskType.RunBased;
        float _percentComplete = 0.0f;
        bool _isSelected = false;
        bool _isFlashing = false;
        #endregion

        #region Constructors
        public MajorTask(string taskName, WorkflowTaskType workFlowType)
        {
            _taskName = taskName;
            _workFlowType = workFlowType;

            // The ID joins the name and a fresh GUID with a hyphen, so tasks with equal names
            // still get distinct IDs. For example, "Load" gives "Load-" plus a 36-character GUID,
            // and a null name gives an ID that begins with "-".
            _majorTaskID = _taskName + "-" + Guid.NewGuid().ToString();
            
        }
        /// <summary>
        /// XmlSerializer needs a parameterless constructor. This one leaves the ID and name empty
        /// and the type RunBased.
        /// </summary>
        public MajorTask()
        { }
        #endregion

        #region Properties
        public string MajorTaskID
        {
            get { return _majorTaskID; }
            // No equality check is made, so assigning the current value still raises
            // PropertyChanged. The same holds for every setter below.
            set
            {
                _majorTaskID = value;
                OnPropertyChanged("MajorTaskID");
            }
        }

        [XmlIgnore]
        public int MajorTaskDisplayOrder
        {
            get { return _majorTaskDisplayOrder; }
            set
            {
                _majorTaskDisplayOrder = value;
                OnPropertyChanged("MajorTaskDisplayOrder");
            }
        }

        [XmlIgnore]
        public string MajorTaskPrefix
        {
            get { return _majorTaskPrefix; }
            set
            {
                _majorTaskPrefix = value;
                OnPropertyChanged("MajorTaskPrefix");
            }
        }

        public ObservableCollectionEx<WorkflowActivity> Activities
        {
            get { return _activities; }
            set
            {
                // Replacing the collection raises one notification for Activities. Changes inside
                // the collection are left to the collection itself, since this class does not
                // subscribe to it.
                _activities = value;
                OnPropertyChanged("Activities");
            }
        }

        [XmlIgnore]
        public string TaskName
        {
            get { return _taskName; }
            set
            {
                _taskName = value;
                OnPropertyChanged("TaskName");
            }
        }

        [XmlIgnore]
        public Elneto.InsiteStudio.ActivityProgressAndError TaskStatus
        {
            get { return _taskStatus; }
            set
            {
                _taskStatus = value;
                OnPropertyChanged("TaskStatus");
            }
        }

        [XmlIgnore]
        public WorkflowTaskType WorkFlowType
        {
            get { return _workFlowType; }
            set
            {
                _workFlowType = value;
                OnPropertyChanged("WorkFlowType");
            }
        }

        [XmlIgnore]
        public float PercentComplete
        {
            get { return _percentComplete; }
            set
            {
                // The value is not clamped, so any float is stored as given.
                _percentComplete = value;
                OnPropertyChanged("PercentComplete");
            }
        }

        [XmlIgnore]
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        [XmlIgnore]
        public bool IsFlashing
        {
            get { return _isFlashing; }
            set
            {
                _isFlashing = value;
                OnPropertyChanged("IsFlashing");
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string  propertyName)
        {
            // Copying the delegate first means a subscriber that detaches between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        #endregion

    }
    #endregion
}
