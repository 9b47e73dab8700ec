/*
 * Event data passed out of the layout canvas: the element hit, the click point and the Ctrl state
 * for selection clicks, and for right clicks also the snapped grid address.
 */
using System;
using Eto.Drawing;

namespace DalviZo.UI
{
    // =====================================================================
    // LayoutCanvasのラインヒット判定結果
    // =====================================================================
    public class LayoutHitEventArgs : EventArgs
    {
        /// <summary>
        /// HitItem is typed as object, so receivers must check its runtime type.
        /// </summary>
        public object HitItem     { get; }   // 当たった要素のデータ.
        public PointF ScreenPoint { get; }   // クリックの画面座標.
        public bool IsCtrlHeld    { get; }   // Ctrl が押下されているか（複数選択モード）.

        /// <summary>
        /// Without modifier information, Ctrl counts as not held, which gives single-selection
        /// behaviour.
        /// </summary>
        public LayoutHitEventArgs(object item, PointF pt) : this(item, pt, false) { }

        public LayoutHitEventArgs(object item, PointF pt, bool isCtrlHeld)
        {
            HitItem       = item;
            ScreenPoint   = pt;
            IsCtrlHeld    = isCtrlHeld;
        }
    }

    // =====================================================================
    // 右クリックメニューイベント
    // =====================================================================
    public class LayoutContextMenuEventArgs : EventArgs
    {
        public PointF ScreenPoint { get; }   // クリック画面座標.
        public object HitItem     { get; }   // 当たった要素.
        public string SnapAddress { get; }   // スナップ結果アドレス.

        /// <summary>
        /// All three values are stored exactly as passed.
        /// </summary>
        public LayoutContextMenuEventArgs(PointF pt, object hit, string snap)
        {
            ScreenPoint = pt;
            HitItem     = hit;
            SnapAddress = snap;
        }
    }
}
