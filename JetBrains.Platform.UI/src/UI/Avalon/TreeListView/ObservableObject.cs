/*
 * Base class that raises PropertyChanged by name, copying the handler list to a local before the
 * null check and the call.
 */
using System.ComponentModel;

namespace JetBrains.UI.Avalon.TreeListView
{
	public class ObservableObject: INotifyPropertyChanged
	{
    public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string name)
		{
			var handlers = PropertyChanged;
			var e = new PropertyChangedEventArgs(name);
			if (handlers != null)
			{
				handlers(this, e);
			}
		}
	}
}
