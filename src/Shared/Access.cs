/*
 * Finds an enabled endpoint key by exact, case-sensitive key match. The lookup uses a static list
 * that is reloaded from the database when it is more than 300 seconds old or when refreshCache is
 * true; otherwise it returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared
{
    public static class Access
    {

        private static List<EndPointKey> _endPointKeys = new List<EndPointKey>();
        private static DateTime _endPointKeysLastUpdate = DateTime.MinValue;
        private const int EndPointKeyUpdateEachSeconds = 300;
        public static EndPointKey GetEnpointKey(string key, bool refreshCache)
        {
            if (_endPointKeysLastUpdate.AddSeconds(EndPointKeyUpdateEachSeconds) < DateTime.UtcNow || refreshCache)
            {

                using (var dbContext = new ScContext())
                {
                    _endPointKeys = dbContext.EndPointKeys.Where(v => v.IsEnabled).ToList();
                    _endPointKeysLastUpdate = DateTime.UtcNow;
                }
            }
            return _endPointKeys.FirstOrDefault(v => v.Key == key);
        }

    }
}
