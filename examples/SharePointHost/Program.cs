/*
 * Drives one PellaraSharePoint job from the command line: Main picks the command by its first
 * argument, checks the argument count for it, registers a console Observer under the JobCommand
 * topic, runs the matching browse, backup or restore call, then removes the observer. Text
 * arguments become SharePointObjects (from JSON or a bare URL), object collections and
 * newline-separated options. Each call's int result is printed, and 0 counts as success; the exit
 * code is 0 on success, 1 on failure and 2 on bad usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharePointCom;

namespace SharePointHost
{
    // Does the backup engine's part for SharePointCom.PellaraSharePoint (the site is the file named by SHAREPOINT_SITE_FILE):
    //   browse SITEURL USER PASSWORD [OBJECT]                        root, then the children of OBJECT (default: the root)
    //   backup full|incremental SITEURL USER PASSWORD DESTFOLDER [OBJECT...]
    //   browse-restore SESSIONFOLDER [OBJECT]                         root of the backup, or the children of OBJECT
    //   restore-disk SESSIONFOLDER DESTFOLDER OPTIONS OBJECT...
    //   restore-original SITEURL USER PASSWORD SESSIONFOLDER OPTIONS OBJECT...
    // OBJECT: the JSON of an object as a browse prints it (for a backup its Url alone will do).
    // OPTIONS: comma separated, e.g. ConflictOption:replace,RestoreVersion:all
    class Program
    {
        private const string Topic = "JobCommand";

        class Observer : ISPObserver
        {
            public int OnProgress(string topic, string key, string value)
            {
                Console.WriteLine("progress {0} {1} {2}", topic, key, value);
                return 0;
            }
        }

        static int Main(string[] args)
        {
            string[] a = args.Skip(1).ToArray();
            // argCounts[i] is the least number of arguments for command i once the command word is
            // dropped; e.g. "backup full URL USER PW DEST" leaves a with 5 items, just enough.
            int[] argCounts = { 3, 5, 1, 4, 6 };
            // FirstOrDefault turns an empty command line into null, which IndexOf reports as -1
            // instead of throwing.
            int command = Array.IndexOf(new[] { "browse", "backup", "browse-restore", "restore-disk", "restore-original" }, args.FirstOrDefault());
            if (command < 0 || a.Length < argCounts[command])
            {
                Console.Error.WriteLine("usage: SharePointHost browse|backup|browse-restore|restore-disk|restore-original ARGS... (see Program.cs)");
                return 2;
            }

            PellaraSharePoint sp = new PellaraSharePoint();
            Observer observer = new Observer();
            sp.addObserver(Topic, observer);
            int ret;
            ISharePointObjectCollection children;
            switch (command)
            {
                case 0:
                    SharePointObject root;
                    ret = Print("BeginBrowseForBackup", sp.BeginBrowseForBackup(a[0], a[1], a[2], out root));
                    // The children are browsed only after the root succeeds, and without OBJECT
                    // the root's own Url is used; EndBrowseForBackup's result is printed but
                    // leaves ret alone.
                    if (ret == 0)
                    {
                        Print(root);
                        ret = Print("BrowseChildrenForBackup", sp.BrowseChildrenForBackup(a.Length > 3 ? ToObject(a[3]).Url : root.Url, out children));
                        Print(children);
                        Print("EndBrowseForBackup", sp.EndBrowseForBackup(a[0]));
                    }
                    break;
                case 1:
                    // SetJobInfo gets the process id with 0 for a backup, while both restore
                    // commands pass 1.
                    sp.SetJobInfo(Environment.ProcessId, 0);
                    // a[0] == "full" selects a full backup and any other word an incremental one;
                    // the objects after DESTFOLDER form the collection, which is empty when none
                    // are given.
                    ret = Print("RunBackup", sp.RunBackup(a[1], a[2], a[3], a[0] == "full", a[4], ToCollection(a.Skip(5))));
                    break;
                case 2:
                    ret = Print("BrowseChildrenForRestore", sp.BrowseChildrenForRestore(a[0], a.Length > 1 ? ToObject(a[1]) : new SharePointObject(), out children));
                    Print(children);
                    break;
                case 3:
                    sp.SetJobInfo(Environment.ProcessId, 1);
                    ret = Print("RunRestoreToDisk", sp.RunRestoreToDisk(a[0], a[1], ToOptions(a[2]), ToCollection(a.Skip(3))));
                    break;
                default:
                    sp.SetJobInfo(Environment.ProcessId, 1);
                    ret = Print("RunRestoreToOriginal", sp.RunRestoreToOriginal(a[0], a[1], a[2], a[3], ToOptions(a[4]), ToCollection(a.Skip(5))));
                    break;
            }
            sp.removeObserver(Topic, observer);
            return ret == 0 ? 0 : 1;
        }

        static int Print(string method, int ret)
        {
            Console.WriteLine("{0} -> {1}", method, ret);
            return ret;
        }

        static void Print(SharePointObject obj)
        {
            Console.WriteLine("  {0} {1} {2}", obj.Type, obj.Title, obj.Serialize());
        }

        static void Print(ISharePointObjectCollection objs)
        {
            if (objs == null)
            {
                return;
            }
            // The cursor is rewound first, then GetNext is called GetCount times, so each item is
            // printed once.
            objs.ResetPosition();
            for (int i = objs.GetCount(); i > 0; i--)
            {
                Print(objs.GetNext());
            }
        }

        static SharePointObject ToObject(string arg)
        {
            // An argument starting with '{' is parsed as an object's JSON; anything else becomes
            // an object with only its Url set.
            return arg.StartsWith("{") ? SharePointObject.Deserialize(arg) : new SharePointObject { Url = arg };
        }

        static ISharePointObjectCollection ToCollection(IEnumerable<string> args)
        {
            SharePointObjectCollection objs = new SharePointObjectCollection();
            foreach (string arg in args)
            {
                objs.AddItem(ToObject(arg));
            }
            return objs;
        }

        static string ToOptions(string arg)
        {
            // Each comma becomes a line break, so a single option value can't itself contain a
            // comma.
            return arg.Replace(",", "\n");
        }
    }
}
