/*
 * A bindable name and value pair. Each setter compares with != (an ordinal string comparison) and
 * raises PropertyChanged only on a real change.
 */
using Syncit.MVVMCore;

namespace Syncit.ApiTest
{
    public class Parameter : BindableBase
    {
        private string _name;
        private string _value;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Setting null over null, or equal text over equal text, does nothing, so bindings
                // see no event.
                if (_value != value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }
    }
}
