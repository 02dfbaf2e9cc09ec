/*
 * Carries the reporting flow and the level sent with EnumTreeLevelCompleted, which is the
 * previously completed level.
 */
using System;

namespace EvroZa
{
    public class EventTreeLevelCompletedArgs : EventArgs
    {
        public BackupWorkFlow Flow { get; set; }
        public int Level { get; set; }
    }
}
