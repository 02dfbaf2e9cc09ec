/*
 * Collapses the SharePoint changes recorded for one object into a single change paired with a
 * ChangeReason. Add, delete and restore entries fill a first and a last slot. Rename and update
 * entries only describe metadata. When both kinds are present, the add/delete outcome always wins
 * over the update or rename.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Log;
using EvroZa.DbModel;
using Pellara.Office365.Util;
using EvroZa.Network;
using EvroZa.Util.Tree;


namespace EvroZa
{
    public static class ChangeUtils
    {
        /// <summary>
        /// The first add-type entry and the last later one decide the result, so the order of the
        /// input matters. An empty sequence leaves every slot null and throws
        /// NotSupportedException.
        /// </summary>
        public static ChangeWithReason MergeChange(IEnumerable<Change> changes) {

            Change addChange = null,deleteChange = null;
            Change updateInfoChange = null;
            foreach (var change in changes) {
                switch (change.ChangeType) {
                    case ChangeType.Add:
                    case ChangeType.DeleteObject:
                    case ChangeType.Restore:
                        // The first Add, DeleteObject or Restore is kept, and every later one
                        // overwrites deleteChange. With three or more, only the first and the last
                        // count.
                        if (addChange == null) {
                            addChange = change;
                        }
                        else {
                            deleteChange = change;
                        }
                        break;
                    // A rename always replaces an earlier update or rename, while an update only
                    // fills an empty slot. A rename therefore wins over updates in either order.
                    case ChangeType.Rename:
                        updateInfoChange = change;
                        break;
                    case ChangeType.Update:
                        if (updateInfoChange == null) {
                            updateInfoChange = change;
                        }
                        break;
                    // Any other change type is logged and aborts the whole merge.
                    default:
                        var msg = string.Format("Not support the change type [{0}] for the change [{1}][{2}][{3}].",
                        change.ChangeType, change.GetType().FullName, change.Time, change.SiteId);
                        LogFactory.LogInstance.WriteWarning(msg);
                        throw new Exception(msg);
                    }
            }

            if (addChange != null && deleteChange != null) {
                // Example: Add then DeleteObject gives Delete, Add then Restore stays a plain Add,
                // and DeleteObject then Restore becomes RestoreUpdate.
                if (addChange.ChangeType == ChangeType.Add && deleteChange.ChangeType == ChangeType.DeleteObject) {
                    return new ChangeWithReason(deleteChange, ChangeReason.Delete);
                }
                if (addChange.ChangeType == ChangeType.Add && deleteChange.ChangeType == ChangeType.Restore) {
                    return new ChangeWithReason(addChange, ChangeReason.Add);
                }
                if (addChange.ChangeType == ChangeType.DeleteObject && deleteChange.ChangeType == ChangeType.Restore) {
                    return new ChangeWithReason(deleteChange, ChangeReason.RestoreUpdate);
                }
                if (addChange.ChangeType == ChangeType.Restore && deleteChange.ChangeType == ChangeType.DeleteObject) {
                    return new ChangeWithReason(deleteChange, ChangeReason.Delete);
                }
                if (addChange.ChangeType == ChangeType.DeleteObject && deleteChange.ChangeType == ChangeType.DeleteObject) {
                    return new ChangeWithReason(deleteChange, ChangeReason.Delete);
                }
                if (addChange.ChangeType == ChangeType.Restore && deleteChange.ChangeType == ChangeType.Restore) { 
                    return new ChangeWithReason(deleteChange, ChangeReason.RestoreAdd);
                }
                throw new NotSupportedException(string.Format("Not support this change merge [{0}] to [{1}]", addChange.ChangeType, deleteChange.ChangeType));
            }
            if (addChange != null) {
                if (addChange.ChangeType == ChangeType.Add) {
                    return new ChangeWithReason(addChange, ChangeReason.Add);
                }
                if (addChange.ChangeType == ChangeType.DeleteObject) {
                    return new ChangeWithReason(addChange, ChangeReason.Delete);
                }
                if (addChange.ChangeType == ChangeType.Restore) {
                    return new ChangeWithReason(addChange, ChangeReason.RestoreAdd);
                }
                throw new NotSupportedException(string.Format("Not support this change merge [{0}]", addChange.ChangeType));
            }
            if (updateInfoChange != null) {
                // Only metadata entries remain here: an Update reports Update, and a Rename
                // reports Rename.
                return new ChangeWithReason(updateInfoChange, updateInfoChange.ChangeType == ChangeType.Update ? ChangeReason.Update : ChangeReason.Rename);
            }
            throw new NotSupportedException(string.Format("Not support this change merge [{0}]", changes.Count()));

        }
    }


}
