/*
 * Holds one API method's bindable name and description plus its lists of parameters and tokens.
 * The string setters raise a change notification through BindableBase only when the new value
 * differs, so assigning the same text again sends nothing.
 */
using System.Collections.ObjectModel;
using Syncit.MVVMCore;

namespace Syncit.ApiTest
{
    public class Method : BindableBase
    {
        private string _name;
        private string _description;
        public Method()
        {
            // Both collections are created here, so a new Method never exposes null lists. Their
            // auto-property setters raise no change notification if a collection is replaced
            // later.
            Parameters=new ObservableCollection<Parameter>();
            Tokens=new ObservableCollection<Token>();
        }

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

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    RaisePropertyChanged("Description");
                }
            }
        }

        public ObservableCollection<Token> Tokens
        {
            get;
            set;
        }

        public ObservableCollection<Parameter> Parameters
        {
            get;
            set;
        }
    }
}
