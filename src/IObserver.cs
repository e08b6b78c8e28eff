/*
 * Observer contract with one callback, ObUpdate, that takes no arguments.
 */
namespace MelsaTro
{
	public interface IObserver
	{
		void ObUpdate();
	}
}
