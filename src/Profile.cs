/*
 * Holds one entry of the account feed as filled by GetProfiles; GetData sends its TableId as the
 * ids parameter.
 */
using System;

namespace FlexAnalytics
{
    public class Profile
    {
        int Fid; public int Id { get { return Fid; } set { Fid = value; } }
        DateTime Fupdated; public DateTime Updated { get { return Fupdated; } set { Fupdated = value; } }
        string Ftitle; public string Title { get { return Ftitle; } set { Ftitle = value; } }
        string FtableId; public string TableId { get { return FtableId; } set { FtableId = value; } }
        string Flink; public string Link { get { return Flink; } set { Flink = value; } }
    }
}
