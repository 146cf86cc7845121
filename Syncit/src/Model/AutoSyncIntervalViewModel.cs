/*
 * Holds a display name and an hour count for binding. Unlike the change-checked setters in
 * Attachment, both setters raise PropertyChanged on every assignment, even when the new value
 * equals the old one.
 */
namespace Syncit.Model
{
    using Syncit.MVVMCore;

    public class AutoSyncIntervalViewModel : BindableBase
    {
        private string _name;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        private double _hourValue;

        public double HourValue
        {
            get
            {
                return _hourValue;
            }
            set
            {
                _hourValue = value;
                RaisePropertyChanged("HourValue");
            }
        }
    }
}
