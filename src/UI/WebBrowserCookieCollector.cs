/*
 * Collects the cookies CEF hands over one at a time and completes a task with the full list once
 * the last one arrives. Callers can await the raw list or a CookieContainer built from it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Internals;

namespace VALSANO.UI {
    /// <summary>
    /// Implementation of CEF cookie visitor
    /// </summary>
    internal class WebBrowserCookieCollector : ICookieVisitor {

        public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie)
        {
            _cookies.Add(cookie);
            // count is zero-based, so count == total - 1 marks the last cookie, e.g. with total 3
            // the result is set at count 2. Returning true continues the visit.
            if (count == total - 1) {
                _source.SetResult(_cookies);
            }
            return true;
        }
        public Task<List<CefSharp.Cookie>> Task {
            get { return _source.Task; }
        }
        // Convert the collected cookies into a CookieContainer
        public async Task<CookieContainer> GetCookiesAsync() {
            var cefCookies = await _source.Task;
            CookieContainer res = new CookieContainer();
            foreach (CefSharp.Cookie ck in cefCookies) {
                // Only name, value, path and domain are carried over; expiry and flags are not.
                System.Net.Cookie c = new System.Net.Cookie(ck.Name, ck.Value, ck.Path, ck.Domain);
                res.Add(c);
            }
            return res;
        }
        public void Dispose() {
            // Completes the task with whatever was collected if no last cookie arrived, e.g. when
            // there were none; TrySetResult has no effect if Visit already set the result.
            _source.TrySetResult(_cookies);
        }
        private readonly TaskCompletionSource<List<CefSharp.Cookie>> _source = new TaskCompletionSource<List<CefSharp.Cookie>>();
        private readonly List<CefSharp.Cookie> _cookies = new List<CefSharp.Cookie>();
    }
}
