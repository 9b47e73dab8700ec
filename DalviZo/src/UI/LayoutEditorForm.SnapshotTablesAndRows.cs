/*
 * Captures the editor's canvas layout lists as one JSON snapshot for undo and redo, and puts them
 * back from such a snapshot. It also holds the category catalogs, theme colors and span-grid row
 * adapters that the rest of the editor draws on. SerializeLayouts and RestoreLayouts are a pair:
 * every key that one writes is a key the other reads, so a new layout list must be added to both.
 * The two row adapter classes tie a grid row to a span model by index and write each edit straight
 * into that model. A negative index stands for the trailing slab row.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// Visual Layout Editor (Canvas mode).
    /// </summary>
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        // ---- Canvas undo snapshot helpers ----

        private string SerializeLayouts()
        {
            // Snapshots are written without indentation to keep them compact, and the same options
            // object is used for both the inner lists and the outer dictionary.
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = false };
            // Each list is serialized to its own JSON string, and then the dictionary of strings
            // is serialized again, so the inner lists appear as escaped strings inside the outer
            // object. A null list is written as "[]", which means a later restore replaces a null
            // list with an empty one.
            var snap = new Dictionary<string, string>
            {
                ["Column"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Column ?? new List<LayoutColumn>(), options),
                ["MainBeam"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_MainBeam ?? new List<LayoutMainBeam>(), options),
                ["SecondaryBeam"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>(), options),
                ["TertiaryBeam"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_TertiaryBeam ?? new List<LayoutTertiaryBeam>(), options),
                ["Wall"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Wall ?? new List<LayoutWall>(), options),
                ["Slab"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Slab ?? new List<LayoutSlab>(), options),
                ["Brace"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Brace ?? new List<LayoutBrace>(), options),
                ["Post"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Post ?? new List<LayoutPost>(), options),
                ["CantileverBeam"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_CantileverBeam ?? new List<LayoutCantileverBeam>(), options),
                ["CantileverSlab"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_CantileverSlab ?? new List<LayoutCantileverSlab>(), options),
                ["IsolatedFoundation"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_IsolatedFoundation ?? new List<LayoutIsolatedFoundation>(), options),
                ["StripFoundation"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_StripFoundation ?? new List<LayoutStripFoundation>(), options),
                ["MatFoundation"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_MatFoundation ?? new List<LayoutMatFoundation>(), options),
                ["Pile"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_Pile ?? new List<LayoutPile>(), options),
                // Wall openings + beam CFS loads.
                ["WallOpening"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_WallOpening ?? new List<LayoutWallOpening>(), options),
                ["BeamPointLoad"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_BeamPointLoad ?? new List<LayoutBeamPointLoad>(), options),
                ["BeamLineLoad"] = System.Text.Json.JsonSerializer.Serialize(_data.Layout_BeamLineLoad ?? new List<LayoutBeamLineLoad>(), options)
            };
            // The result has the shape {"Column":"[...]","MainBeam":"[]",...}, one string value
            // per layout key.
            return System.Text.Json.JsonSerializer.Serialize(snap, options);
        }

        /// <summary>
        /// Replaces each data list whose key appears in the snapshot. A key missing from the
        /// snapshot leaves the current list as it is, so a snapshot that holds fewer keys still
        /// restores the lists it does hold.
        /// </summary>
        private void RestoreLayouts(string json)
        {
            // Malformed JSON is caught here and reported in the status bar. Lists assigned before
            // the failing key keep their restored values, and the selection and redraw steps below
            // are skipped.
            try
            {
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = false };
                var snap = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json, options);
                // A snapshot that is the JSON literal null deserializes to a null dictionary, so
                // nothing changes and the canvas is not refreshed.
                if (snap == null) return;

                // An inner value of "null" deserializes to null, and ?? turns it into an empty
                // list, so no restored list is ever null.
                if (snap.TryGetValue("Column", out var col))
                    _data.Layout_Column = System.Text.Json.JsonSerializer.Deserialize<List<LayoutColumn>>(col, options) ?? new List<LayoutColumn>();
                if (snap.TryGetValue("MainBeam", out var mb))
                    _data.Layout_MainBeam = System.Text.Json.JsonSerializer.Deserialize<List<LayoutMainBeam>>(mb, options) ?? new List<LayoutMainBeam>();
                if (snap.TryGetValue("SecondaryBeam", out var sb))
                    _data.Layout_SecondaryBeam = System.Text.Json.JsonSerializer.Deserialize<List<LayoutSecondaryBeam>>(sb, options) ?? new List<LayoutSecondaryBeam>();
                if (snap.TryGetValue("TertiaryBeam", out var tb))
                    _data.Layout_TertiaryBeam = System.Text.Json.JsonSerializer.Deserialize<List<LayoutTertiaryBeam>>(tb, options) ?? new List<LayoutTertiaryBeam>();
                if (snap.TryGetValue("Wall", out var wall))
                    _data.Layout_Wall = System.Text.Json.JsonSerializer.Deserialize<List<LayoutWall>>(wall, options) ?? new List<LayoutWall>();
                if (snap.TryGetValue("Slab", out var slab))
                    _data.Layout_Slab = System.Text.Json.JsonSerializer.Deserialize<List<LayoutSlab>>(slab, options) ?? new List<LayoutSlab>();
                if (snap.TryGetValue("Brace", out var brace))
                    _data.Layout_Brace = System.Text.Json.JsonSerializer.Deserialize<List<LayoutBrace>>(brace, options) ?? new List<LayoutBrace>();
                if (snap.TryGetValue("Post", out var post))
                    _data.Layout_Post = System.Text.Json.JsonSerializer.Deserialize<List<LayoutPost>>(post, options) ?? new List<LayoutPost>();
                if (snap.TryGetValue("CantileverBeam", out var cantBeam))
                    _data.Layout_CantileverBeam = System.Text.Json.JsonSerializer.Deserialize<List<LayoutCantileverBeam>>(cantBeam, options) ?? new List<LayoutCantileverBeam>();
                if (snap.TryGetValue("CantileverSlab", out var cantSlab))
                    _data.Layout_CantileverSlab = System.Text.Json.JsonSerializer.Deserialize<List<LayoutCantileverSlab>>(cantSlab, options) ?? new List<LayoutCantileverSlab>();
                if (snap.TryGetValue("IsolatedFoundation", out var isoFound))
                    _data.Layout_IsolatedFoundation = System.Text.Json.JsonSerializer.Deserialize<List<LayoutIsolatedFoundation>>(isoFound, options) ?? new List<LayoutIsolatedFoundation>();
                if (snap.TryGetValue("StripFoundation", out var stripFound))
                    _data.Layout_StripFoundation = System.Text.Json.JsonSerializer.Deserialize<List<LayoutStripFoundation>>(stripFound, options) ?? new List<LayoutStripFoundation>();
                if (snap.TryGetValue("MatFoundation", out var matFound))
                    _data.Layout_MatFoundation = System.Text.Json.JsonSerializer.Deserialize<List<LayoutMatFoundation>>(matFound, options) ?? new List<LayoutMatFoundation>();
                if (snap.TryGetValue("Pile", out var pile))
                    _data.Layout_Pile = System.Text.Json.JsonSerializer.Deserialize<List<LayoutPile>>(pile, options) ?? new List<LayoutPile>();

                // Wall openings + beam CFS loads.
                if (snap.TryGetValue("WallOpening", out var wallOpen))
                    _data.Layout_WallOpening = System.Text.Json.JsonSerializer.Deserialize<List<LayoutWallOpening>>(wallOpen, options) ?? new List<LayoutWallOpening>();
                if (snap.TryGetValue("BeamPointLoad", out var beamPt))
                    _data.Layout_BeamPointLoad = System.Text.Json.JsonSerializer.Deserialize<List<LayoutBeamPointLoad>>(beamPt, options) ?? new List<LayoutBeamPointLoad>();
                if (snap.TryGetValue("BeamLineLoad", out var beamLn))
                    _data.Layout_BeamLineLoad = System.Text.Json.JsonSerializer.Deserialize<List<LayoutBeamLineLoad>>(beamLn, options) ?? new List<LayoutBeamLineLoad>();

                // Deserializing creates new object instances, so a previously selected item no
                // longer belongs to the data. The selection is cleared before the button states
                // are recomputed from it.
                _selectedLayoutItem = null;
                _canvas.ClearSelection();
                UpdateButtonStates();
                // Forces a redraw so the canvas shows the restored lists.
                _canvas.Invalidate();
            }
            catch (Exception ex)
            {
                // No exception reaches the caller, so the status text is the only sign that a
                // restore failed.
                SetStatus($"Undo/Redo error: {ex.Message}");
            }
        }

        #region ─── Shared type catalogs ───

        private static readonly string[] Categories = new[]
        {
            "Column", "Post", "MainBeam", "SecondaryBeam", "TertiaryBeam", "CantileverBeam",
            "Brace", "Slab", "CantileverSlab", "SlabOpening", "Wall", "WallOpening",
            "IsolatedFoundation", "StripFoundation", "MatFoundation", "Pile", "BeamPointLoad", "BeamLineLoad"
        };

        /// <summary>
        /// Lines up with Categories by position and has the same 18 entries. For example, index 2
        /// is "MainBeam" there and "Main Beam" here, so reordering one array without the other
        /// would mislabel categories.
        /// </summary>
        private static readonly string[] CategoryDisplayNames = new[]
        {
            "Column", "Post", "Main Beam", "Secondary Beam", "Tertiary Beam", "Cantilever Beam",
            "Brace", "Slab", "Cantilever Slab", "Slab Opening", "Wall", "Wall Opening",
            "Isolated Foundation", "Strip Foundation", "Mat Foundation", "Pile", "Beam Point Load", "Beam Line Load"
        };

        /// <summary>
        /// A set, so checks are membership tests on a category key. Its only member is
        /// "SlabOpening".
        /// </summary>
        private static readonly HashSet<string> CanvasPlacementPendingCategories = new HashSet<string>
        {
            "SlabOpening"
        };

        // View-aware palette buckets: the categories offered in plan and in elevation view.
        private static readonly (string Title, string[] Members)[] PlanCategoryGroups = new[]
        {
            ("— Vertical —",     new[] { "Column", "Post" }),
            ("— Beams —",          new[] { "MainBeam", "SecondaryBeam", "TertiaryBeam", "CantileverBeam" }),
            ("— Bracing —",        new[] { "Brace" }),
            ("— Slabs —",          new[] { "Slab", "CantileverSlab", "SlabOpening" }),
            ("— Walls —",          new[] { "Wall", "WallOpening" }),
            ("— Foundations —", new[] { "IsolatedFoundation", "StripFoundation", "MatFoundation" }),
            ("— Piles —",  new[] { "Pile" }),
            ("— Beam Loads —", new[] { "BeamPointLoad", "BeamLineLoad" })
        };

        /// <summary>
        /// Offers less than the plan groups: Post, SecondaryBeam, TertiaryBeam and the whole slab
        /// group are left out, and Beams holds only MainBeam and CantileverBeam. Group titles match
        /// the plan titles.
        /// </summary>
        private static readonly (string Title, string[] Members)[] ElevationCategoryGroups = new[]
        {
            ("— Vertical —",     new[] { "Column" }),
            ("— Beams —",          new[] { "MainBeam", "CantileverBeam" }),
            ("— Bracing —",        new[] { "Brace" }),
            ("— Walls —",          new[] { "Wall", "WallOpening" }),
            ("— Foundations —", new[] { "IsolatedFoundation", "StripFoundation", "MatFoundation" }),
            ("— Piles —",  new[] { "Pile" }),
            ("— Beam Loads —", new[] { "BeamPointLoad", "BeamLineLoad" })
        };
        #endregion

        #region ─── Shared theme tokens ───

        // Semantic stripe tokens
        private static readonly Color ModeCreateColor   = Color.FromRgb(0x2E7D32);
        /// <summary>
        /// Color.FromRgb takes a packed 0xRRGGBB integer. Each strong bar color for create, edit
        /// and view-only has a paler tint next to it.
        /// </summary>
        private static readonly Color ModeEditColor     = Color.FromRgb(0x1565C0);
        private static readonly Color ModeCreateTint    = Color.FromRgb(0xE8F5E9);
        private static readonly Color ModeEditTint      = Color.FromRgb(0xE3F2FD);
        private static readonly Color ViewOnlyBarColor  = Color.FromRgb(0x757575);
        private static readonly Color ViewOnlyTint      = Color.FromRgb(0xECECEC);
        private static readonly Color UnappliedAmber    = Color.FromRgb(0xB26A00);

        // Secondary Beam Span Editor grid zebra + trailing rows
        private static readonly Color SbBeamEven        = Color.FromRgb(0xFFFFFF);
        /// <summary>
        /// Even and odd span rows alternate between these two fills. The gray is used for the
        /// trailing slab row.
        /// </summary>
        private static readonly Color SbBeamOdd         = Color.FromRgb(0xF4F4F4);
        private static readonly Color SbTrailingGray    = Color.FromRgb(0xC9C9C9);
        #endregion

        // ---- Span editor grid rows (index < 0 is the trailing slab row) ----

        private sealed class SbSpanRowItem
        {
            /// <summary>
            /// The model is held by reference, so every setter below changes the model the grid was
            /// built from.
            /// </summary>
            private readonly SecondaryBeamSpanModel _model;
            /// <summary>
            /// A non-negative value is a position in _model.Rows. A negative value marks the
            /// trailing slab row.
            /// </summary>
            private readonly int _index;
            /// <summary>
            /// May be null; SetNum invokes it with ?. so a bad entry is then dropped silently.
            /// </summary>
            private readonly Action<string> _reportError;

            public SbSpanRowItem(SecondaryBeamSpanModel model, int index, Action<string> reportError)
            {
                _model = model;
                _index = index;
                _reportError = reportError;
            }

            public bool IsTrailing => _index < 0;

            /// <summary>
            /// Guards against an index left stale when the model's rows shrink after the grid was
            /// built. Without this check, Row would throw ArgumentOutOfRangeException.
            /// </summary>
            private bool HasRow => _index >= 0 && _index < _model.Rows.Count;

            /// <summary>
            /// Has no bounds check of its own; every caller tests HasRow first.
            /// </summary>
            private SecondaryBeamSpanModel.SpanRow Row => _model.Rows[_index];

            /// <summary>
            /// The trailing row is numbered after the divisions: Division 3 gives "Slab 4". Data
            /// rows are shown from 1, so index 0 shows "1".
            /// </summary>
            public string Label => IsTrailing ? $"Slab {_model.Division + 1}" : (_index + 1).ToString();

            public string BeamType
            {
                // A null TypeId is shown as an empty cell. The trailing row has no beam, so it
                // reads empty and ignores edits.
                get => !IsTrailing && HasRow ? (Row.TypeId ?? "") : "";
                set
                {
                    if (!IsTrailing && HasRow) Row.TypeId = value ?? "";
                }
            }

            public string Justification
            {
                // A null justification is shown as "Top". The setter ignores empty input, so a
                // blank cell cannot clear the stored value.
                get => !IsTrailing && HasRow ? (Row.Justification ?? "Top") : "";
                set
                {
                    if (IsTrailing || !HasRow || string.IsNullOrEmpty(value)) return;
                    Row.Justification = value;
                }
            }

            public string OffsetStartZText
            {
                get
                {
                    // The trailing row has no beam offsets, so it shows a dash and the setter
                    // ignores edits to it.
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.OffsetStartZ) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.OffsetStartZ = v, "ΔZ Start");
                }
            }

            public string OffsetEndZText
            {
                get
                {
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.OffsetEndZ) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.OffsetEndZ = v, "ΔZ End");
                }
            }

            public string RotationText
            {
                get
                {
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.Rotation) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.Rotation = v, "Rot");
                }
            }

            public string SlabType
            {
                get
                {
                    // The trailing row reads and writes the model's own trailing slab type rather
                    // than a row entry.
                    if (IsTrailing) return _model.TrailingSlabTypeId ?? "";
                    return HasRow ? (Row.SlabTypeId ?? "") : "";
                }
                set
                {
                    if (IsTrailing)
                    {
                        _model.TrailingSlabTypeId = value ?? "";
                        return;
                    }
                    if (HasRow) Row.SlabTypeId = value ?? "";
                }
            }

            public string SlabOffsetZText
            {
                get
                {
                    if (IsTrailing) return Num(_model.TrailingOffsetSlabZ);
                    return HasRow ? Num(Row.OffsetSlabZ) : "";
                }
                set
                {
                    // Rejects only a stale data row. The trailing row passes through and writes
                    // the model's trailing offset, which makes this the only numeric column the
                    // trailing row can edit.
                    if (!IsTrailing && !HasRow) return;
                    SetNum(value, v =>
                    {
                        if (IsTrailing) _model.TrailingOffsetSlabZ = v;
                        else Row.OffsetSlabZ = v;
                    }, "Slab ΔZ");
                }
            }

            /// <summary>
            /// Formats with the current culture, the same culture double.TryParse uses below, so a
            /// value round-trips. For example, 1.5 shows as "1,5" under a comma-decimal culture and
            /// parses back to 1.5.
            /// </summary>
            private static string Num(double v) => v.ToString();

            private void SetNum(string text, Action<double> assign, string columnName)
            {
                // Null input becomes "" and surrounding spaces are trimmed, so " 2.5 " assigns
                // 2.5.
                if (double.TryParse((text ?? "").Trim(), out var parsed))
                {
                    assign(parsed);
                    return;
                }
                // On a failed parse the model is left unchanged and only the message is sent. For
                // "abc" in the rotation column it reads: Invalid number for Rot: "abc" — value
                // reverted.
                _reportError?.Invoke($"Invalid number for {columnName}: \"{text}\" — value reverted.");
            }
        }

        /// <summary>
        /// Has the same members and the same trailing-row and parsing rules as SbSpanRowItem, bound
        /// to TertiaryBeamSpanModel instead.
        /// </summary>
        private sealed class TbSpanRowItem
        {
            private readonly TertiaryBeamSpanModel _model;
            private readonly int _index;
            private readonly Action<string> _reportError;

            public TbSpanRowItem(TertiaryBeamSpanModel model, int index, Action<string> reportError)
            {
                _model = model;
                _index = index;
                _reportError = reportError;
            }

            public bool IsTrailing => _index < 0;

            private bool HasRow => _index >= 0 && _index < _model.Rows.Count;

            private TertiaryBeamSpanModel.SpanRow Row => _model.Rows[_index];

            /// <summary>
            /// As in the secondary-beam rows, Division 0 labels the trailing row "Slab 1".
            /// </summary>
            public string Label => IsTrailing ? $"Slab {_model.Division + 1}" : (_index + 1).ToString();

            public string BeamType
            {
                get => !IsTrailing && HasRow ? (Row.TypeId ?? "") : "";
                set
                {
                    if (!IsTrailing && HasRow) Row.TypeId = value ?? "";
                }
            }

            public string Justification
            {
                // A null justification reads as "Top", and empty input is ignored on set.
                get => !IsTrailing && HasRow ? (Row.Justification ?? "Top") : "";
                set
                {
                    if (IsTrailing || !HasRow || string.IsNullOrEmpty(value)) return;
                    Row.Justification = value;
                }
            }

            public string OffsetStartZText
            {
                get
                {
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.OffsetStartZ) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.OffsetStartZ = v, "ΔZ Start");
                }
            }

            public string OffsetEndZText
            {
                get
                {
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.OffsetEndZ) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.OffsetEndZ = v, "ΔZ End");
                }
            }

            public string RotationText
            {
                get
                {
                    if (IsTrailing) return "—";
                    return HasRow ? Num(Row.Rotation) : "";
                }
                set
                {
                    if (!IsTrailing && HasRow) SetNum(value, v => Row.Rotation = v, "Rot");
                }
            }

            public string SlabType
            {
                get
                {
                    if (IsTrailing) return _model.TrailingSlabTypeId ?? "";
                    return HasRow ? (Row.SlabTypeId ?? "") : "";
                }
                set
                {
                    if (IsTrailing)
                    {
                        _model.TrailingSlabTypeId = value ?? "";
                        return;
                    }
                    if (HasRow) Row.SlabTypeId = value ?? "";
                }
            }

            public string SlabOffsetZText
            {
                get
                {
                    if (IsTrailing) return Num(_model.TrailingOffsetSlabZ);
                    return HasRow ? Num(Row.OffsetSlabZ) : "";
                }
                set
                {
                    // As above, only a stale data row is rejected; the trailing row writes
                    // TrailingOffsetSlabZ.
                    if (!IsTrailing && !HasRow) return;
                    SetNum(value, v =>
                    {
                        if (IsTrailing) _model.TrailingOffsetSlabZ = v;
                        else Row.OffsetSlabZ = v;
                    }, "Slab ΔZ");
                }
            }

            private static string Num(double v) => v.ToString();

            private void SetNum(string text, Action<double> assign, string columnName)
            {
                if (double.TryParse((text ?? "").Trim(), out var parsed))
                {
                    assign(parsed);
                    return;
                }
                // A null callback drops the message, and the model keeps its earlier value.
                _reportError?.Invoke($"Invalid number for {columnName}: \"{text}\" — value reverted.");
            }
        }

        private enum HintTone { Create, Edit, Info }
    }
}
