using System;
using System.Collections.Generic;

namespace Ixrodor.Providers
{
    public class ThreadManager : DisposableImpl
    {
        public event ArticleEventHandler OnJoinArticle;
        public event ArticleEventHandler OnExitArticle;
        public event CommentHandler<Article> OnReceiveComment;
        public static ThreadManager CreateForArticle(Board board) { throw new NotImplementedException(); }
        public static ThreadManager CreateForBoard(Board board) { throw new NotImplementedException(); }
        public static ThreadManager CreateForArticleSeries(Board board, string articleTitle) { throw new NotImplementedException(); }
        public static ThreadManager CreateForFilteredArticles(Board board, string filterExpression) { throw new NotImplementedException(); }
        public TimeSpan Duration { get; set; }
        public void Start(Article article) { }
        public bool Retrieve(ArticleKey[] keys) { return false; }
        public bool IsMonitoring(ArticleKey key) { return false; }
        public Article[] GetMonitoringArticles() { return null; }
        public void ReportStatus(Dictionary<string, string> dict) { }
        protected override void DisposeImpl() { }
    }
}
