/*
 * Holds one activity's state (progress, a comment, a user choice and audit details) and raises
 * PropertyChanged on every assignment. Copy pulls all of these values from another instance into
 * this one. It writes into the existing AuditInfo object rather than replacing it, so listeners
 * attached to that object keep receiving its notifications.
 */
namespace Elneto.WorkflowManager
{
    using System;
    using System.ComponentModel;

    public class ActivityStatus : INotifyPropertyChanged
    {

        private InsiteStudio.ActivityProgressAndError _progress;
        private string _comment;
        private InsiteStudio.UserLogicalChoice _userChoice;
        /// <summary>
        /// Starting with a fresh instance lets Copy write into AuditInfo straight away; if null is
        /// later assigned through the setter, Copy throws on its first line.
        /// </summary>
        private ActivityAuditInfo _auditInfo = new ActivityAuditInfo();

        public InsiteStudio.ActivityProgressAndError Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                OnPropertyChanged("Comment");
            }
        }

        public InsiteStudio.UserLogicalChoice UserChoice
        {
            get { return _userChoice; }
            set
            {
                _userChoice = value;
                OnPropertyChanged("UserChoice");
            }
        }

        public ActivityAuditInfo AuditInfo
        {
            get { return _auditInfo; }
            set
            {
                _auditInfo = value;
                OnPropertyChanged("AuditInfo");
            }
        }

        #region INotifyPropertyChanged Member

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        //Copy Routine
        internal void Copy(ActivityStatus activityStatus)
        {
            // Copy raises one notification per assignment, whether or not the value changed: three
            // on AuditInfo, then Progress, Comment and UserChoice on this object. A null argument
            // throws here.
            AuditInfo.ComputerName = activityStatus.AuditInfo.ComputerName;
            AuditInfo.UpdateTime = activityStatus.AuditInfo.UpdateTime;
            AuditInfo.UserName = activityStatus.AuditInfo.UserName;
            Progress = activityStatus.Progress;
            Comment = activityStatus.Comment;
            UserChoice = activityStatus.UserChoice;
        }

    }
}
