/*
 * Records who updated an activity, from which computer and when, and raises PropertyChanged after
 * every assignment so bound views can refresh. Each setter stores the value and then calls
 * OnPropertyChanged with the property's name. There is no equality check, so assigning an
 * unchanged value still notifies.
 */
namespace Elneto.WorkflowManager
{
    using System;
    using System.ComponentModel;

    public class ActivityAuditInfo : INotifyPropertyChanged
    {
        private string _userName = string.Empty;
        private string _computerName = string.Empty;
        /// <summary>
        /// UpdateTime reads DateTime.MinValue until a value is assigned.
        /// </summary>
        private DateTime _updateTime = DateTime.MinValue;

        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string ComputerName
        {
            get { return _computerName; }
            set
            {
                _computerName = value;
                OnPropertyChanged("ComputerName");
            }
        }

        public DateTime UpdateTime
        {
            get { return _updateTime; }
            set
            {
                _updateTime = value;
                OnPropertyChanged("UpdateTime");
            }
        }

        #region INotifyPropertyChanged Member

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call cannot cause a null reference.
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
