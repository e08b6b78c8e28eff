/*
 * Holds one lazily created shared list of observers; Attach and Detach edit it, and Notify calls
 * ObUpdate on each in attach order.
 */
namespace MelsaTro
{
	public class ObserverData
	{
		protected static ObserverData _instance;
		public static ObserverData GetInstance()
		{
			_instance ??= new ObserverData();
			return _instance;
		}
		protected List<IObserver> _observers = new();

		public ObserverData() { }

		public void Attach(IObserver observer) => _observers.Add(observer);
		public void Detach(IObserver observer) => _observers.Remove(observer);
		public void Notify()
		{
			foreach (var observer in _observers)
				observer.ObUpdate();
		}
	}
}
