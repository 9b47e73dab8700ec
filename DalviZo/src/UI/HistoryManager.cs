using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;

namespace DalviZo.UI
{
    /// <summary>
    /// 전역 Undo/Redo 히스토리 매니저
    /// v3.7.7: Command Pattern 기반 히스토리 관리
    /// </summary>
    public class HistoryManager
    {
        private Stack<DataOperation> _undoStack;
        private Stack<DataOperation> _redoStack;
        private int _maxHistorySize;

        public bool CanUndo => _undoStack.Count > 0;
        public bool CanRedo => _redoStack.Count > 0;
        /// <summary>
        /// This counts undo entries, not saved state, so undoing every operation makes it false and
        /// the cap of the history limits it.
        /// </summary>
        public bool HasChanges => _undoStack.Count > 0;

        public HistoryManager(int maxHistorySize = 20)
        {
            _undoStack = new Stack<DataOperation>();
            _redoStack = new Stack<DataOperation>();
            _maxHistorySize = maxHistorySize;
        }

        /// <summary>
        /// 작업 기록 (operation을 히스토리에 추가)
        /// </summary>
        public void RecordOperation(DataOperation operation)
        {
            _undoStack.Push(operation);
            // A new operation makes the redo branch invalid, so redo is dropped on every record.
            _redoStack.Clear(); // 새로운 작업을 하면 Redo 스택 초기화

            // 최대 크기 제한
            if (_undoStack.Count > _maxHistorySize)
            {
                // Stack에서 가장 오래된 항목 제거
                var items = _undoStack.ToList();
                items.RemoveAt(items.Count - 1); // 가장 오래된 항목 (Stack의 바닥)
                // The Stack constructor pushes in order, so the remaining items are reversed to
                // put the newest back on top.
                _undoStack = new Stack<DataOperation>(items.AsEnumerable().Reverse());
            }
        }

        /// <summary>
        /// 실행 취소
        /// </summary>
        public void Undo()
        {
            if (!CanUndo) return;

            var operation = _undoStack.Pop();
            // The operation moves to redo only after its Undo returns, so an exception leaves it
            // out of both stacks.
            operation.Undo();
            _redoStack.Push(operation);
        }

        /// <summary>
        /// 다시 실행
        /// </summary>
        public void Redo()
        {
            if (!CanRedo) return;

            var operation = _redoStack.Pop();
            // Redo calls Execute again, so an operation must be safe to re-run after its own Undo.
            operation.Execute();
            _undoStack.Push(operation);
        }

        /// <summary>
        /// 히스토리 초기화
        /// </summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }

        /// <summary>
        /// Undo 스택 상단 항목 설명 가져오기
        /// </summary>
        public string PeekUndoDescription()
        {
            if (!CanUndo) return string.Empty;
            return _undoStack.Peek().GetDescription();
        }

        /// <summary>
        /// Redo 스택 상단 항목 설명 가져오기
        /// </summary>
        public string PeekRedoDescription()
        {
            if (!CanRedo) return string.Empty;
            return _redoStack.Peek().GetDescription();
        }

        /// <summary>
        /// UI 표시용 간단한 변경 요약
        /// </summary>
        public string GetChangeSummary()
        {
            if (_undoStack.Count == 0) return "No changes";
            int changes = _undoStack.Count;
            return $"{changes} operation(s) in history";
        }
    }
}
