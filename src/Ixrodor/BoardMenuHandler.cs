/*
 * Callback type that receives a board listing or the exception that prevented it.
 */
using System;

namespace Ixrodor {
	public delegate void BoardMenuHandler(BoardInfo[] menu, Exception exception);

}
