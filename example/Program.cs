// The host application's part, and no more: each verb calls MiroRio as the host does and prints
// what came back.
using System;
using System.Globalization;
using MiroRio;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 only for a missing or unknown verb. Each known verb returns 0 whether or not
        /// its MiroRio call succeeded, so the printed line is the only sign of the outcome.
        /// Arguments after the verb are indexed without a length check, so too few of them end in
        /// IndexOutOfRangeException.
        /// </summary>
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "sync":
                    DBSync sync = new DBSync(args[1], Globals.DBXFILES_SUBPATH, Logger.log, Environment.MachineName);
                    Console.WriteLine("ExecSync: " + sync.ExecSync() + " " + sync.LastErrorText);
                    return 0;
                case "cleanup":
                    DBOps ops = new DBOps(args[1], Logger.log);
                    Console.WriteLine("CleanupDB: " + ops.CleanupDB() + " " + ops.LastErrorTech);
                    return 0;
                case "divelogs":
                    BO.Guest guest = new BO.Guest(args[1], "");
                    // FROM and TO are parsed with the invariant culture, so they read the same
                    // whatever the machine's regional settings; text that does not parse throws
                    // FormatException.
                    var dives = guest.GetDivelogs(DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture));
                    // Null, not an empty list, marks failure; an empty list prints no lines.
                    if (dives == null)
                    {
                        Console.WriteLine("GetDivelogs: " + guest.LastErrorText + " " + guest.LastErrorTech);
                        return 0;
                    }
                    foreach (var d in dives)
                        Console.WriteLine($"{d.dt:yyyy-MM-dd} dive {d.nDive} {d.site} guide {d.guide} {d.guestName} ({d.webPassword}) {d.profmax}m {d.bot}min");
                    return 0;
                case "official":
                case "cdws":
                    BO.BoatList list = new BO.BoatList();
                    // Both verbs take TEMPLATE, JSON and OUT in the same order and differ only in
                    // which BoatList method is called.
                    bool ok = args[0] == "official" ? list.CreateOfficial(args[1], args[2], args[3]) : list.CreateCDWS(args[1], args[2], args[3]);
                    Console.WriteLine(args[0] + ": " + ok + " " + list.LastErrorText);
                    return 0;
                default:
                    Console.WriteLine("usage: sync INI | cleanup INI | divelogs INI FROM TO | official TEMPLATE JSON OUT | cdws TEMPLATE JSON OUT");
                    return 1;
            }
        }
    }
}
