// Stand-in for TM.Controller's CtrlPage over the ASP.NET host, as SignFlow reads it: the current request,
// the web application's physical root and root URL, and Server.Execute running the pages that the
// web application registered.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;

namespace TM.Controller
{
    public class CtrlPage
    {
        // set by the web application
        public static string PhysicalApplicationPath;

        // set by the web application: its root URL, ending in '/'
        public static string HttpRootPath;

        // set by the web application: the request being served
        public static HttpRequest Request;

        public static readonly HttpContext Current = new HttpContext();

        public static string GetHttpRootPath()
        {
            return HttpRootPath;
        }
    }

    public class HttpRequest
    {
        private readonly string _physicalPath;
        private readonly NameValueCollection _query;

        public HttpRequest(string physicalPath, string queryString)
        {
            _physicalPath = physicalPath;
            _query = HttpUtility.ParseQueryString(queryString);
        }

        public string PhysicalPath
        {
            get { return _physicalPath; }
        }

        // null when absent
        public string this[string name]
        {
            get { return _query[name]; }
        }
    }

    public class HttpContext
    {
        public readonly HttpServerUtility Server = new HttpServerUtility();
    }

    public class HttpServerUtility
    {
        private readonly Dictionary<string, Action<HttpRequest>> _pages = new Dictionary<string, Action<HttpRequest>>();

        // the web application registers its page for a path such as "~/Folder/Default.aspx"
        public void RegisterPage(string virtualPath, Action<HttpRequest> page)
        {
            _pages[MapPath(virtualPath)] = page;
        }

        public string MapPath(string virtualPath)
        {
            return Path.GetFullPath(Path.Combine(CtrlPage.PhysicalApplicationPath, virtualPath.TrimStart('~', '/')));
        }

        // runs the page at a path relative to the current request, with the path's query string
        public void Execute(string path)
        {
            string[] parts = path.Split(new char[] { '?' }, 2);
            string physicalPath = new Uri(new Uri(CtrlPage.Request.PhysicalPath), parts[0]).LocalPath;
            Action<HttpRequest> page;
            if (!_pages.TryGetValue(physicalPath, out page))
            {
                throw new InvalidOperationException("Error executing child request for " + parts[0] + ".");
            }
            page(new HttpRequest(physicalPath, parts.Length > 1 ? parts[1] : string.Empty));
        }
    }
}
