/*
 * Holds one name/value pair and renders it URL-encoded for use in a query string or a form body.
 */
using System.Web;

namespace FlexAnalytics
{
    public class HttpParameter
    {
        public HttpParameter(string aName, string aValue)
        {
            Name = aName;
            Value = aValue;
        }


        private string FName;
        public string Name { get { return FName; } set { FName = value; } }

        private string FValue;
        public string Value { get { return FValue; } set { FValue = value; } }

        public override string ToString()
        {
            // Name and value are encoded on their own, so "a b" becomes "a+b" and an '&' or '='
            // inside a value cannot break the pair.
            return HttpUtility.UrlEncode(Name) + "=" + HttpUtility.UrlEncode(Value);
        }




    }
}
