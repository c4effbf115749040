/*
 * Holds the outcome of one rclone run: success flag, exit code, message, output tail and the
 * transfers it planned.
 */
using System.Collections.Generic;

namespace Quavilia.Libs
{
    internal sealed class RcloneResult
    {
        public bool Ok;
        public int ExitCode;
        public string Message;
        public string Tail;
        public List<PlannedTransfer> Planned = new List<PlannedTransfer>();
    }

    internal sealed class PlannedTransfer
    {
        public string Path;
        public long Size;
    }
}
