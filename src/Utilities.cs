using System;
using System.Web;

namespace CaveExplorer.domain.util {
    public class Utilities {
        //The value of query parameter name in url, or null when it isn't there
        public static String findValueInURL(String url, String name) {
            return HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1))[name];
        }
    }
}
