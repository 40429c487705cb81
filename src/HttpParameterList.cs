/*
 * Keeps parameters in the order they were added and joins their encoded forms with '&', as in
 * a=1&b=2; duplicate names are kept.
 */
using System.Collections.Generic;
using System.Linq;

namespace FlexAnalytics
{
    public class HttpParameterList : List<HttpParameter>
    {
        public override string ToString()
        {
            return string.Join("&", this.Select(x => x.ToString()).ToArray());
        }

        public void Add(string Name, string Value)
        {
            Add(new HttpParameter(Name, Value));
        }
    }
}
