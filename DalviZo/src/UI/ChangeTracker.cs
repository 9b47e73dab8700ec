using System;
using System.Collections.Generic;

namespace DalviZo.UI
{
    /// <summary>
    /// Tracks changes to scenario intents or assignments before re-running artifact generation.
    /// Provides summary of what will be affected by the next generation run.
    /// </summary>
    public class ChangeTracker
    {
        private HashSet<int> _addedRows;
        private HashSet<int> _deletedRows;
        private HashSet<int> _modifiedRows;

        public ChangeTracker()
        {
            _addedRows = new HashSet<int>();
            _deletedRows = new HashSet<int>();
            _modifiedRows = new HashSet<int>();
        }

        /// <summary>
        /// Returns true if any changes have been tracked.
        /// </summary>
        public bool HasChanges => _addedRows.Count > 0 || _deletedRows.Count > 0 || _modifiedRows.Count > 0;

        /// <summary>
        /// Mark a row as added.
        /// </summary>
        public void TrackRowAdded(int rowIndex)
        {
            // A row index sits in at most one of the three sets. Re-adding an index that was
            // deleted moves it to added, so it is counted once and never reported as modified.
            _addedRows.Add(rowIndex);
            _deletedRows.Remove(rowIndex);
            _modifiedRows.Remove(rowIndex);
        }

        /// <summary>
        /// Mark a row as deleted.
        /// </summary>
        public void TrackRowDeleted(int rowIndex)
        {
            // An index that was added since the last Clear and is now deleted leaves no trace, so
            // the summary never reports a row that was both added and deleted.
            if (_addedRows.Contains(rowIndex))
            {
                _addedRows.Remove(rowIndex); // If added then deleted, net effect is nothing
            }
            else
            {
                _deletedRows.Add(rowIndex);
            }
            _modifiedRows.Remove(rowIndex);
        }

        /// <summary>
        /// Mark a row as modified.
        /// </summary>
        public void TrackRowModified(int rowIndex)
        {
            // Rows already counted as added or deleted stay in that set, because a later edit does
            // not change their net effect. Repeated edits to the same row count once, since the
            // set ignores duplicates.
            if (!_addedRows.Contains(rowIndex) && !_deletedRows.Contains(rowIndex))
            {
                _modifiedRows.Add(rowIndex);
            }
        }

        /// <summary>
        /// Track multiple row modifications (e.g., after DAP move/copy).
        /// </summary>
        public void TrackRowsModified(int[] rowIndices)
        {
            // Each index goes through the same single-row rules, so indices that are added,
            // deleted or repeated within the array are handled as above.
            foreach (int row in rowIndices)
            {
                TrackRowModified(row);
            }
        }

        /// <summary>
        /// Get a summary of the changes.
        /// </summary>
        public string GetSummary()
        {
            List<string> lines = new List<string>();

            if (_addedRows.Count > 0)
            {
                lines.Add($"• {_addedRows.Count} row(s) added");
            }

            if (_modifiedRows.Count > 0)
            {
                lines.Add($"• {_modifiedRows.Count} row(s) modified");
            }

            if (_deletedRows.Count > 0)
            {
                lines.Add($"• {_deletedRows.Count} row(s) deleted");
            }

            // Lines appear in the fixed order added, modified, deleted, and only non-zero counts
            // are shown. For example, 2 added and 1 deleted gives two lines with no "modified"
            // line.
            return lines.Count > 0 ? string.Join("\n", lines) : "No changes";
        }

        /// <summary>
        /// Clear all tracked changes.
        /// </summary>
        public void Clear()
        {
            // All three sets are emptied together so that HasChanges is false afterwards and
            // GetSummary returns "No changes".
            _addedRows.Clear();
            _deletedRows.Clear();
            _modifiedRows.Clear();
        }
    }
}
