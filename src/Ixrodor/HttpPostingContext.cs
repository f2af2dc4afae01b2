/*
 * Holds per-session posting state: the form fields and cookies to send, plus a minimum interval
 * that starts at -1. Reset clears the fields and replaces the cookie jar but leaves the interval
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Ixrodor
{
    public class HttpPostingContext : PostingContext
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();
        private CookieContainer cookies = new CookieContainer();
        private Int32 minimumInterval = -1;

        public Dictionary<string, string> Fields { get { return fields; } }
        public CookieContainer Cookies { get { return cookies; } }
        public Int32 MinimumInterval { get { return minimumInterval; } set { minimumInterval = value; } }

        public void Reset()
        {
            Fields.Clear();
            cookies = new CookieContainer();
        }
    }
}
