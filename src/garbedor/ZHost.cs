/*
 * Holds the data kept alongside each executed command. ZHostOptions decides whether a command line
 * goes into history by matching it case-insensitively against an ignore list, and any command is
 * added when the list is null. ZHostCommandContext carries a command's user text, target
 * directory, time and duration, with a history index of -1 and a successful status by default.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Internal;
using System.IO.Pipes;
using conlib;

namespace garbedor
{
    class ZHostOptions
    {
        string[] _HistoryIgnoreList;

        // list of cmdlets/commandlines to ignore when adding to history, i.e. q
        public string[] HistoryIgnoreList
        {
            get { return _HistoryIgnoreList; }
            set { _HistoryIgnoreList = value; }
        }

        public bool AddHistory(string cmd)
        {
            if (_HistoryIgnoreList == null)
            {
                return true;
            }

            try
            {
                // First throws on no match, and takes the first of entries listed twice.
                var match = _HistoryIgnoreList.First(s => string.Compare(s, cmd, true) == 0);
            }
            catch (Exception)
            {
                return true;
            }

            Trace.Write(string.Format("AddHistory. ignore command {0}\n", cmd));
            return false;
        }

        public void SetCommandWeight(string cmd, double weight)
        {
            return;
        }
    }

    public class ZHostCommandContext
    {
        public string UserText;
        public string TargetDir;
        public DateTime Time;
        public TimeSpan Duration;
        public int HistoryIndex = -1;
        public bool ExecutionStatus = true;
    }
}
