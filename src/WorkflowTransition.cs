/*
 * Describes a directed link between two workflow activities, named by integer ids, with a
 * TransitionLogic value and a common-path flag, raising PropertyChanged on every property
 * assignment. The file also declares the enums WorkflowActivity uses for its task type and
 * acknowledgement method.
 */
using System.ComponentModel;

//
// Defines the logic for transitioning between workflow activities.
//
namespace Elneto.WorkflowManager
{
    public enum TransitionLogic { SimpleTransition, Yes, No }

    public class WorkflowTransition : INotifyPropertyChanged
    {
        private bool _commonPath = false;
        /// <summary>
        /// _logic has no initializer, so the parameterless constructor leaves it at
        /// SimpleTransition, the zero member.
        /// </summary>
        private TransitionLogic _logic;
        /// <summary>
        /// Both endpoint ids start at -1 with the parameterless constructor; the four-argument
        /// constructor writes the fields directly, so it raises no PropertyChanged.
        /// </summary>
        private int _fromActivity = -1;
        private int _toActivity = -1;
        public WorkflowTransition() { }
        public WorkflowTransition(int fromActivity, int toActivity, TransitionLogic logic, bool commonPath)
        {
            _fromActivity = fromActivity;
            _toActivity = toActivity;
            _logic = logic; 
            _commonPath = commonPath;
        }

        public int FromActivity { get { return _fromActivity; } set { _fromActivity = value; OnPropertyChanged("FromActivity"); } }

        public bool CommonPath { get { return _commonPath; } set { _commonPath = value; OnPropertyChanged("CommonPath"); } }
        public int ToActivity { get { return _toActivity; } set { _toActivity = value; OnPropertyChanged("ToActivity"); } }
        public TransitionLogic Logic { get { return _logic; } set { _logic = value; OnPropertyChanged("Logic"); } }      

        public event PropertyChangedEventHandler PropertyChanged;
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

    /// <summary>
    /// Internal, with an int base and WellInfo pinned to 1, so no member has the value 0 and
    /// default(NotificationDataset) matches no named member.
    /// </summary>
    enum NotificationDataset : int
    {
        WellInfo = 1,

    }

    

    public enum WorkflowTaskType
    {
        WellBased, RunBased
    }
    public enum AcknowlegementMethod { User, Programmatic, None }
}
