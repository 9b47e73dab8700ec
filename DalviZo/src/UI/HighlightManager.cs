using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DalviZo.UI
{
    /// <summary>
    /// 선택 항목 하이라이트 정보 (다중 카테고리 지원)
    /// </summary>
    public class HighlightInfo
    {
        /// <summary>
        /// Category is the dictionary key this entry is filed under, and Index is unique within
        /// that category because AddHighlight replaces any entry with the same Index.
        /// </summary>
        public string Category { get; set; }
        public int Index { get; set; }
        public Color Color { get; set; }

        public HighlightInfo(string category, int index, Color color)
        {
            Category = category;
            Index = index;
            Color = color;
        }
    }

    /// <summary>
    /// 하이라이트 관리자 (Singleton)
    /// 다이얼로그에서 선택한 항목을 관리하고 RenderManager에 전달
    /// </summary>
    public class HighlightManager
    {
        private static HighlightManager _instance;
        /// <summary>
        /// Each category maps to its own list, so a category can have several highlighted indices
        /// at once, each with its own colour.
        /// </summary>
        private Dictionary<string, List<HighlightInfo>> _highlights; // Category → 여러 항목 지원
        private static readonly object _instanceLock = new object(); // Static lock for Singleton
        /// <summary>
        /// The data lock is separate from the static instance lock, so reads and writes of the
        /// dictionary never wait on singleton creation.
        /// </summary>
        private object _dataLock = new object(); // Instance lock for data consistency

        /// <summary>
        /// Singleton 인스턴스
        /// </summary>
        public static HighlightManager Instance
        {
            get
            {
                // The first null check skips the lock after creation, and the second one inside
                // the lock stops two threads that both saw null from each building an instance.
                if (_instance == null)
                {
                    lock (_instanceLock) // Static lock for Singleton creation
                    {
                        if (_instance == null)
                        {
                            _instance = new HighlightManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private HighlightManager()
        {
            _highlights = new Dictionary<string, List<HighlightInfo>>();
        }

        /// <summary>
        /// 하이라이트 추가 (다중 카테고리 지원)
        /// </summary>
        public void AddHighlight(string category, int index, Color color)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                // An unknown category gets an empty list on first use, so the lines after this can
                // index the dictionary without a missing-key error.
                if (!_highlights.ContainsKey(category))
                {
                    _highlights[category] = new List<HighlightInfo>();
                }

                // 같은 항목이 이미 있으면 제거 후 추가 (색상 업데이트)
                _highlights[category].RemoveAll(h => h.Index == index);
                // Because the old entry with this index was removed first, a repeat call changes
                // the colour and never adds a duplicate.
                _highlights[category].Add(new HighlightInfo(category, index, color));
            }
        }

        /// <summary>
        /// 하이라이트 제거
        /// </summary>
        public void RemoveHighlight(string category, int index)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                // An unknown category or index is ignored here, with no exception.
                if (_highlights.ContainsKey(category))
                {
                    _highlights[category].RemoveAll(h => h.Index == index);
                }
            }
        }

        /// <summary>
        /// 모든 하이라이트 정보 가져오기
        /// </summary>
        public List<HighlightInfo> GetHighlights(string category)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                if (_highlights.ContainsKey(category))
                {
                    // The caller gets a copy of the list, so it can iterate after the lock is
                    // released while other threads add or remove entries.
                    return new List<HighlightInfo>(_highlights[category]);
                }
                return new List<HighlightInfo>();
            }
        }

        /// <summary>
        /// 특정 카테고리의 모든 하이라이트 제거
        /// </summary>
        public void ClearHighlights(string category)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                if (_highlights.ContainsKey(category))
                {
                    // The emptied list stays under its key, so GetHighlights still returns an
                    // empty list and the legacy getters skip this category.
                    _highlights[category].Clear();
                }
            }
        }

        /// <summary>
        /// 모든 하이라이트 제거
        /// </summary>
        public void ClearAllHighlights()
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                _highlights.Clear();
            }
        }

        /// <summary>
        /// 특정 항목이 하이라이트되어 있는지 확인
        /// </summary>
        public bool IsHighlighted(string category, int index)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                if (_highlights.ContainsKey(category))
                {
                    return _highlights[category].Any(h => h.Index == index);
                }
                return false;
            }
        }

        /// <summary>
        /// 특정 항목의 하이라이트 색상 가져오기
        /// </summary>
        public Color? GetHighlightColor(string category, int index)
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                if (_highlights.ContainsKey(category))
                {
                    var highlight = _highlights[category].FirstOrDefault(h => h.Index == index);
                    // Returns null both for an unknown category and for an index not highlighted
                    // in a known one.
                    return highlight?.Color;
                }
                return null;
            }
        }

        // ========== Legacy methods (하위 호환성) ==========

        /// <summary>
        /// 하이라이트할 항목 설정 (Legacy 호환, 단일 카테고리)
        /// </summary>
        [System.Obsolete("Use AddHighlight() instead")]
        public void SetHighlightedIndex(int index, string category = "")
        {
            // A negative index or an empty category is ignored; the default empty category means a
            // call with only an index does nothing.
            if (index >= 0 && !string.IsNullOrEmpty(category))
            {
                AddHighlight(category, index, Color.Red);
            }
        }

        /// <summary>
        /// 하이라이트된 항목의 인덱스 반환 (Legacy 호환)
        /// </summary>
        [System.Obsolete("Use GetHighlights() instead")]
        public int GetHighlightedIndex()
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                // 모든 카테고리에서 첫 번째 하이라이트 반환
                foreach (var highlightList in _highlights.Values)
                {
                    if (highlightList.Count > 0)
                        return highlightList[0].Index;
                }
                // -1 means no category holds any highlight.
                return -1;
            }
        }

        /// <summary>
        /// 하이라이트할 카테고리 가져오기 (Legacy 호환)
        /// </summary>
        [System.Obsolete("Use GetHighlights() instead")]
        public string GetHighlightedCategory()
        {
            lock (_dataLock) // Instance lock for data consistency
            {
                // 모든 카테고리 중 첫 번째 반환
                foreach (var kvp in _highlights)
                {
                    // Empty lists left by ClearHighlights are skipped, so only a category that
                    // still has entries is returned.
                    if (kvp.Value.Count > 0)
                        return kvp.Key;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 하이라이트 초기화 (Legacy 호환)
        /// </summary>
        public void ClearHighlight()
        {
            ClearAllHighlights();
        }
    }
}
