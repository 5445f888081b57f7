// Stand-in for RestSharp.Contrib.HttpUtility, which the served RestSharp 105 does not carry: it
// hands on to System.Web.HttpUtility.
using System.Collections.Specialized;

namespace RestSharp.Contrib
{
    public static class HttpUtility
    {
        public static NameValueCollection ParseQueryString(string query)
        {
            return System.Web.HttpUtility.ParseQueryString(query);
        }
    }
}
