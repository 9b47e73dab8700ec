/*
 * Defines undoable grid operations: each one captures row indexes, values and caller-supplied
 * delegates when it is built, then Execute applies the change and Undo reverses it. None of the
 * classes touch the data directly; every change goes through the delegates, so the caller decides
 * how a cell or row is actually modified. The shared base records when and under which category an
 * operation was created, and each subclass adds its own description text with one-based row
 * numbers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace DalviZo.UI {
    public abstract class DataOperation {
        public DateTime Timestamp {
            get;
            set;
        }
        public string Category {
            get;
            set;
        }
        protected DataOperation(string category) {
            // Local time is taken once, at construction, so it marks when the operation was
            // recorded rather than when Execute or Undo last ran.
            Timestamp = DateTime.Now;
            Category = category;
        }

        public abstract void Execute();
        public abstract void Undo();
        public abstract string GetDescription();
    }
    /// <summary>
    /// Specific operation for cell value changes
    /// </summary>
    public class CellEditOperation : DataOperation {
        /// <summary>
        /// One delegate serves both directions; only the value passed to it differs between Execute
        /// and Undo.
        /// </summary>
        private Action<int, string, object> _setValueAction;
        public int RowIndex {
            get;
            set;
        }
        public string ColumnName {
            get;
            set;
        }
        public object OldValue {
            get;
            set;
        }
        public object NewValue {
            get;
            set;
        }
        public CellEditOperation(string category, int rowIndex, string columnName, object oldValue, object newValue, Action<int, string, object> setValueAction) : base(category) {
            RowIndex = rowIndex;
            ColumnName = columnName;
            OldValue = oldValue;
            NewValue = newValue;
            _setValueAction = setValueAction;
        }
        public override void Execute() => _setValueAction(RowIndex, ColumnName, NewValue);

        /// <summary>
        /// Undo writes OldValue back through the same setter, so it is only correct if OldValue was
        /// read before NewValue was applied.
        /// </summary>
        public override void Undo() => _setValueAction(RowIndex, ColumnName, OldValue);

        /// <summary>
        /// RowIndex is zero-based internally, so an edit at index 0 is described as row 1.
        /// </summary>
        public override string GetDescription() => $"Edit {ColumnName} at row {RowIndex + 1}";
    }

    /// <summary>
    /// Operation for adding rows
    /// </summary>
    public class RowAddOperation : DataOperation {
        private Action<int> _addAction;
        private Action<int> _removeAction;
        public int RowIndex {
            get;
            set;
        }
        public object RowData {
            get;
            set;
        }
        public RowAddOperation(string category, int rowIndex, object rowData, Action<int> addAction, Action<int> removeAction) : base(category) {
            RowIndex = rowIndex;
            RowData = rowData;
            _addAction = addAction;
            _removeAction = removeAction;
        }
        public override void Execute() => _addAction(RowIndex);

        /// <summary>
        /// Undo removes whatever row sits at RowIndex when it runs, so rows added or removed in
        /// between can shift which row is taken out.
        /// </summary>
        public override void Undo() => _removeAction(RowIndex);

        public override string GetDescription() => $"Add row {RowIndex + 1}";
    }

    /// <summary>
    /// Operation for deleting rows
    /// </summary>
    public class RowDeleteOperation : DataOperation {
        private Action<int> _removeAction;
        private Action<int, object> _restoreAction;
        public int RowIndex {
            get;
            set;
        }
        public object RowData {
            get;
            set;
        }
        public RowDeleteOperation(string category, int rowIndex, object rowData, Action<int> removeAction, Action<int, object> restoreAction) : base(category) {
            RowIndex = rowIndex;
            RowData = rowData;
            _removeAction = removeAction;
            _restoreAction = restoreAction;
        }
        public override void Execute() => _removeAction(RowIndex);

        /// <summary>
        /// The saved RowData is handed back with the original index so the delegate can reinsert
        /// the same row where it was.
        /// </summary>
        public override void Undo() => _restoreAction(RowIndex, RowData);

        public override string GetDescription() => $"Delete row {RowIndex + 1}";
    }

    /// <summary>
    /// Batch operation for multiple cell edits (e.g., bulk copy)
    /// </summary>
    public class BulkEditOperation : DataOperation {
        private Action<int, string, object> _setValueAction;
        public int[] AffectedRows {
            get;
            set;
        }
        public string ColumnName {
            get;
            set;
        }
        public object[] OldValues {
            get;
            set;
        }
        public object NewValue {
            get;
            set;
        }
        public BulkEditOperation(string category, int[] affectedRows, string columnName, object[] oldValues, object newValue, Action<int, string, object> setValueAction) : base(category) {
            AffectedRows = affectedRows;
            ColumnName = columnName;
            OldValues = oldValues;
            NewValue = newValue;
            _setValueAction = setValueAction;
        }
        public override void Execute() {
            // Every affected row receives the same single NewValue.
            foreach (var row in AffectedRows) {
                _setValueAction(row, ColumnName, NewValue);
            }
        }
        public override void Undo() {
            // OldValues is matched to AffectedRows by position; with rows {2, 5} and old values
            // {"a", "b"}, row 2 gets "a" and row 5 gets "b". A shorter OldValues array throws
            // IndexOutOfRangeException part way through.
            for (int i = 0; i < AffectedRows.Length; i++) {
                _setValueAction(AffectedRows[i], ColumnName, OldValues[i]);
            }
        }
        /// <summary>
        /// The count comes from AffectedRows, so a row listed twice is counted twice.
        /// </summary>
        public override string GetDescription() => $"Bulk edit {ColumnName} ({AffectedRows.Length} rows)";
    }
}
