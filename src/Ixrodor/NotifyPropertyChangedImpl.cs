/*
 * Base class for INotifyPropertyChanged. Subscribers are kept in a private delegate field, and
 * subclasses call FirePropertyChanged with a property name to notify them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixrodor
{
	/// <summary>
	/// This is a skeletal implementation of  <see cref="T:System.ComponentModel.INotifyPropertyChanged"/>
	/// </summary>
	public abstract class NotifyPropertyChangedImpl : INotifyPropertyChanged
	{
		private PropertyChangedEventHandler _propertyChanged = null;

		//　公開されているものはロックする固定線としてはEventを使わない。
		public event PropertyChangedEventHandler PropertyChanged
		{
			// Synchronized locks the instance, so a concurrent add and remove don't lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _propertyChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _propertyChanged -= value; }
		}

		/// <summary>
		/// プロパティ変更通知
		/// </summary>
		/// <param name="name">プロパティ名</param>
		protected void FirePropertyChanged(string name) {
			// A local copy is taken so a concurrent remove can't null the delegate between the
			// check and the call.
			var handler = _propertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}
	}
}
