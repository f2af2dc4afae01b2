/*
 * Declares a service event callback and a resettable posting-context interface.
 */
namespace Ixrodor {
	public delegate void ServiceEventHandler(Service service);

	public interface PostingContext {

		void Reset();

	}

}
