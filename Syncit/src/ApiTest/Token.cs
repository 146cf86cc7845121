/*
 * A bindable key and value pair that notifies through BindableBase whenever Key or Value is set to
 * a different string.
 */
using Syncit.MVVMCore;

namespace Syncit.ApiTest
{
    public class Token : BindableBase
    {
        private string _key;
        private string _value;

        public string Key
        {
            get
            {
                return _key;
            }
            set
            {
                // The comparison is ordinal and case-sensitive, so changing only the letter case
                // still raises the event.
                if (_key != value)
                {
                    _key = value;
                    RaisePropertyChanged("Key");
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
                if (_value != value)
                {
                    _value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }
    }   
}
