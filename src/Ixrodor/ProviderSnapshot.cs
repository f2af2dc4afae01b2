/*
 * Snapshot of a provider's board list; a null list is stored as an empty array.
 */
namespace Ixrodor
{
	public class ProviderSnapshot : Snapshot
	{
		private readonly BoardInfo[] boards;

		public ProviderSnapshot(BoardInfo[] boards)
		{
			this.boards = boards ?? new BoardInfo[0];
		}
		public BoardInfo[] BoardCollection { get { return boards; } }
	}
}
