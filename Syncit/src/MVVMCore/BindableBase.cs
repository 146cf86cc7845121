/*
 * Gives view models property-change notification: all three protected entry points pass a name to
 * one private raiser, which fires PropertyChanged with it.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Syncit.MVVMCore
{
  public abstract class BindableBase: INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName]string propertyName = "")
    {
      RaisePropertyChangedInternal(propertyName);
    }

    protected void RaisePropertyChanged<TProperty>(Expression<Func<TProperty>> projection)
    {
      var body = (MemberExpression)projection.Body;
      // The cast throws unless the lambda body is a member access, so () => Count raises "Count".
      RaisePropertyChangedInternal(body.Member.Name);
    }

    protected void UpdateAllField()
    {
      // An empty name tells listeners that all properties changed.
      RaisePropertyChangedInternal(string.Empty);
    }

    private void RaisePropertyChangedInternal(string propertyName)
    {
      // Reading the delegate once into a local means an unsubscribe on another thread after the
      // null check cannot leave a null handler to call.
      var handler = Volatile.Read(ref PropertyChanged);
      if (handler != null)
      {
        PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
        handler(this, args);
      }
    }
  }
}
