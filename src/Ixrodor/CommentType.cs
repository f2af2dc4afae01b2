/*
 * Flags describing a comment: the low byte gives its kind, the next four bits its source and the
 * four above that its attributes. Each mask selects one group. The delegates define callbacks for
 * comment archives and for single comments.
 */
using System;

namespace Ixrodor {

	public delegate void CommentArchiveHandler<T>(CommentArchive archive, Exception error, T state);

	public delegate void CommentHandler<T>(T source, Comment comment);

	[Flags]
	public enum CommentType {

		Invalid = 0,

		// 必須！
		ESSENTIAL_MASK = 0xFF,

		Written = (1 << 0),
		Deleted = (1 << 1),
		Generated = (1 << 2),

		// お好みで
		EndOfArticle = (1 << 3),

		// サーバどこから取得したか
		SOURCETYPE_MASK = 0xF00,

		WebServer = (1 << 8),
		PeerNetwork = (1 << 9),
		LocalStream = (1 << 10),

		// お好みで
		ATTRIBUTE_MASK = 0xF000,

		FirstRetrieve = (1 << 12),

	}

}
