/*
 * Lifts the text of this plugin's linear dimensions off their dimension lines in rows so labels
 * stop covering one another, changing only text positions and the VADIM_DEOV offset. Apply makes
 * four passes over one shared list of Tx records. It collects the dimensions and sizes their text,
 * then groups collinear ones into chains with SameLine. It then gives each text a row in sorted
 * order, using a same-chain width test and BoxHit against other chains, and writes back through
 * Write. A text's row is tested only against texts placed before it, so the sort order decides
 * which text moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace TelteVel
{
    /// <summary>
    /// 标注文字「重叠重排」：就地把本插件尺寸里互相压字的文字逐层抬离尺寸线，不重标。规则取 DocPrefs 重排四参数：
    ///  · 道：尺寸线共线（同空间、X 轴平行、文字基点落在同一条尺寸线上）的一串尺寸；
    ///  · 间距阈值：同道两文字沿线净距 &lt; 阈值 × 字宽（字宽 = CharW × 字高）即算压字；
    ///  · 层序：大值在外 = 数值小的先落位、大的往外层抬（小值在外反之）；同道压字的两者，后落位者至少高一层；
    ///  · 跨道避让：落位时再查其他道（同空间、同平面）已落位文字的外框，压到就再抬一层，最多再抬 MaxRow 层，超出记残留冲突；
    ///  · 第 k 层外移 = k × 行距系数 × 字高，方向取字头朝上（DimTextFix.UpSign，与引擎 VADIM_TLV 同向）。
    /// 外移量记在 VADIM_DEOV（文字基点的局部偏移 "0,dv"，引擎重写尺寸时据此恢复）；回到线上记 "0,0"。
    /// 没压字、也没被重排动过的文字不碰。落位只由几何与参数决定，再跑一遍不会再改（幂等）。
    /// </summary>
    internal static class DimDeoverlap
    {
        const double CharW = 0.8;   // 字宽 ≈ 0.8 × 字高（数字）
        const int MaxRow = 8;       // 跨道避让最多再抬的层数

        // 一个参与重排的尺寸文字
        sealed class Tx
        {
            public RhinoObject Obj;
            public LinearDimension Dim;
            public Plane Pl;
            public Point3d Home;                  // 文字基点（尺寸线中点，世界坐标）
            public double U, V;                   // 基点在本尺寸平面下的 (u,v)
            public double H, W, Val, Up, CU;      // 字高、字宽总长、数值、字头符号、在本道首条尺寸平面下的 u
            public int Chain, Row;
        }

        /// <summary>重排文字；preview=true 只统计不写入。返回改动（预览时为将改动）的标注数。
        /// layers=null：本插件三个标注图层上的尺寸 + 带插件键的尺寸；否则只取这些图层上的尺寸。</summary>
        public static int Apply(RhinoDoc doc, Action<string> log, bool preview, string[] layers = null)
        {
            Action<string> L = s => { if (log != null) log(s); };
            DeoCfg cfg = DocPrefs.Deo(doc);

            // —— 收集 ——
            var layerSet = new HashSet<int>();
            // A layer name that FindByFullPath cannot find gives a negative index and is dropped,
            // so a missing layer contributes nothing.
            foreach (string name in layers ?? new[] { DimSettings.LayerName, DimSettings.ContinuousLayerName, DimSettings.SheetContinuousLayerName })
            {
                int idx = doc.Layers.FindByFullPath(name, -1);
                if (idx >= 0) layerSet.Add(idx);
            }
            var all = new List<Tx>();
            foreach (RhinoObject o in doc.Objects.GetObjectList(ObjectType.Annotation))
            {
                if (o == null || o.IsDeleted) continue;
                var d = o.Geometry as LinearDimension;
                if (d == null) continue;
                // With the default layer set, a dimension also qualifies on any layer when
                // DimEngine.IsPluginDim accepts it; an explicit layer list admits only those
                // layers.
                if (!layerSet.Contains(o.Attributes.LayerIndex) && (layers != null || !DimEngine.IsPluginDim(o.Attributes))) continue;
                Point3d e1, e2, a1, a2, dl, tp;
                if (!d.Get3dPoints(out e1, out e2, out a1, out a2, out dl, out tp)) continue;
                var t = new Tx { Obj = o, Dim = d, Pl = d.Plane };
                t.Home = DimTextFix.LineMid(e1, e2, dl);
                t.Pl.ClosestParameter(t.Home, out t.U, out t.V);
                t.H = DimSettings.EffectiveTextHeight(doc, d.TextHeight);
                // At least one character is counted so empty text still has a box; "2300.00" at
                // height 130 gives 7 × 0.8 × 130 = 728.
                t.W = Math.Max(1, TextOf(doc, d).Length) * CharW * t.H;
                t.Val = d.NumericValue;
                t.Up = DimTextFix.UpSign(t.Pl);
                all.Add(t);
            }

            // —— 分道：与已有某道首条尺寸共线即归入该道 ——
            var heads = new List<Tx>();
            foreach (var t in all)
            {
                // A text is compared only with each chain's first member, so grouping follows
                // object list order; CU is measured in that head's plane so all texts of one chain
                // share one u axis.
                t.Chain = heads.FindIndex(r => SameLine(r, t));
                if (t.Chain < 0) { t.Chain = heads.Count; heads.Add(t); }
                double cv;
                heads[t.Chain].Pl.ClosestParameter(t.Home, out t.CU, out cv);
            }
            L("[重排] 参与标注=" + all.Count + " 道数=" + heads.Count + " 间距阈值=" + cfg.GapChars.ToString("F2") + "个字宽"
              + " 层序=" + (cfg.BigFirst ? "大值在外" : "小值在外") + " 跨道避让=" + (cfg.CrossGroup ? "是" : "否")
              + " 行距系数=" + cfg.RowScale.ToString("F2") + " 图层=" + (layers == null ? "全部" : string.Join(",", layers))
              + (preview ? "（仅预览）" : ""));

            // —— 落位：按层序逐个定层 ——
            double gapF = cfg.GapChars * CharW;
            var order = new List<Tx>(all);
            // When BigFirst is set, ascending values put small values on row 0 first and lift the
            // later, larger ones; ties fall to chain and then to position, so the order is fixed
            // for the same input.
            order.Sort((p, q) =>
            {
                int c = cfg.BigFirst ? p.Val.CompareTo(q.Val) : q.Val.CompareTo(p.Val);
                if (c == 0) c = p.Chain.CompareTo(q.Chain);
                return c != 0 ? c : p.CU.CompareTo(q.CU);
            });
            var placed = new List<Tx>();
            int residual = 0;
            foreach (var t in order)
            {
                // 同道沿线压字 → 比已落位的对方高一层
                int start = 0;
                // Same-chain collision means the centres along the line are closer than half the
                // widths summed plus the gap. Widths 624 and 624 with gap 52 (GapChars 0.5, height
                // 130) need 676, so centres 650 apart put the later text at least one row above
                // the placed one.
                foreach (var p in placed)
                    if (p.Chain == t.Chain && Math.Abs(p.CU - t.CU) < 0.5 * (p.W + t.W) + gapF * t.H)
                        start = Math.Max(start, p.Row + 1);
                int row = start;
                while (cfg.CrossGroup && row < start + MaxRow
                       && placed.Exists(p => p.Chain != t.Chain && BoxHit(t, row, p, gapF, cfg.RowScale)))
                    row++;
                // When all MaxRow rows above start still hit, the text falls back to start and is
                // counted as a residual conflict.
                if (row == start + MaxRow) { row = start; residual++; }
                t.Row = row;
                placed.Add(t);
            }

            // —— 写回：只动要离线的，或上次被重排动过的 ——
            int moved = 0;
            foreach (var t in all)
            {
                double dv = Dv(t, t.Row, cfg.RowScale);
                double ox, oy;
                ReadDeov(t.Obj.Attributes.GetUserString(DimKeys.DeovOffset), out ox, out oy);
                // A text on row 0 with no earlier offset is left untouched; a text moved before
                // that returns to row 0 is still written, with dv 0.
                if (t.Row == 0 && ox == 0 && oy == 0) continue;
                var want = new Point2d(t.U, t.V + dv);
                Point2d cur = t.Dim.UseDefaultTextPoint ? new Point2d(t.U, t.V) : t.Dim.TextPosition;
                double tol = 1e-3 * t.H;
                // A text is skipped only when both its position and its stored offset match within
                // 0.1% of its text height, so a stale offset is rewritten even if the text is
                // already in place.
                if (cur.DistanceTo(want) < tol && Math.Abs(ox) < tol && Math.Abs(oy - dv) < tol) continue;   // 已在位
                if (!preview && !Write(doc, t, want, dv)) continue;
                moved++;
                L("[重排·链" + t.Chain + "] " + t.Obj.Id.ToString("N").Substring(0, 8) + " 值=" + t.Val.ToString("F0")
                  + " 层=" + t.Row + " 外移=" + dv.ToString("F2") + (preview ? "（预览）" : ""));
            }
            L("[重排] 改动=" + moved + " 残留冲突=" + residual + (residual > 0 ? " 未收敛(跨道避让超过 " + MaxRow + " 层)" : ""));
            return moved;
        }

        // 文字外移（沿本尺寸平面 Y 轴）
        static double Dv(Tx t, int row, double rowScale)
        {
            // Row 2, row scale 1.5, height 130 and Up 1 give 2 × 1.5 × 130 = 390.
            return t.Up * row * rowScale * t.H;
        }

        // 与引擎相同的写法：改文字点 → Replace；再在新对象上记 VADIM_DEOV 并提交
        static bool Write(RhinoDoc doc, Tx t, Point2d want, double dv)
        {
            try
            {
                // The default text point must be turned off for TextPosition to take effect; after
                // Replace the object is looked up again by Id and the offset is stored on that
                // object.
                t.Dim.UseDefaultTextPoint = false;
                t.Dim.TextPosition = want;
                if (!doc.Objects.Replace(t.Obj.Id, t.Dim, true)) return false;
                var fresh = doc.Objects.FindId(t.Obj.Id);
                if (fresh != null)
                {
                    fresh.Attributes.SetUserString(DimKeys.DeovOffset, DimGroup.Num(0.0) + "," + DimGroup.Num(dv));
                    fresh.CommitChanges();
                }
                return true;
            }
            catch { return false; }
        }

        static bool SameSpace(Tx a, Tx b)
        {
            return a.Obj.Attributes.Space == b.Obj.Attributes.Space && a.Obj.Attributes.ViewportId == b.Obj.Attributes.ViewportId;
        }

        // t 的文字基点落在 r 的尺寸线上（同空间、X 轴平行）→ 同一道
        static bool SameLine(Tx r, Tx t)
        {
            // The absolute dot product lets opposite X axes count as parallel; the tolerance is 1%
            // of the head's text height, both across the line and out of the plane.
            if (!SameSpace(r, t) || Math.Abs(r.Pl.XAxis * t.Pl.XAxis) < 1 - 1e-6) return false;
            double u, v, tol = 0.01 * r.H;
            r.Pl.ClosestParameter(t.Home, out u, out v);
            return Math.Abs(v - r.V) < tol && Math.Abs(r.Pl.DistanceTo(t.Home)) < tol;
        }

        // a 放在 rowA 层时，其文字框（沿读向左右各加间距阈值）是否压到已落位的 b（b 的框投到 a 的平面取外包）
        static bool BoxHit(Tx a, int rowA, Tx b, double gapF, double rowScale)
        {
            if (!SameSpace(a, b)) return false;
            double ua = a.U, va = a.V + Dv(a, rowA, rowScale);
            Point3d cb = b.Pl.PointAt(b.U, b.V + Dv(b, b.Row, rowScale));
            if (a.Pl.PointAt(ua, va).DistanceTo(cb) > a.W + b.W + a.H + b.H + gapF * a.H) return false;   // 远的直接跳过
            if (Math.Abs(a.Pl.DistanceTo(cb)) > a.H) return false;   // 不在同一平面（如不同楼层）
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks b's left or right edge and bit 1 its bottom or top; projecting
                // the four corners gives b's axis-aligned box in a's plane.
                Point3d c = cb + b.Pl.XAxis * (((i & 1) == 0 ? -0.5 : 0.5) * b.W) + b.Pl.YAxis * (((i & 2) == 0 ? -0.5 : 0.5) * b.H);
                double u, v;
                a.Pl.ClosestParameter(c, out u, out v);
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
            }
            double hw = 0.5 * a.W + gapF * a.H, hh = 0.5 * a.H;
            // Strict comparisons let boxes that only touch pass, so with one text height per row,
            // texts on adjacent rows do not hit.
            return u0 < ua + hw && u1 > ua - hw && v0 < va + hh && v1 > va - hh;
        }

        // 显示文字：有改写文字用改写的，否则用测量值的显示文字
        static string TextOf(RhinoDoc doc, LinearDimension d)
        {
            string s = null;
            try { s = d.PlainText; } catch { }
            // Text containing <> still holds the measurement placeholder, so the measured display
            // text replaces it; if both calls fail, the numeric value rounded to an integer is
            // used.
            if (string.IsNullOrEmpty(s) || s.Contains("<>"))
            {
                try { s = d.GetDistanceDisplayText(doc.ModelUnitSystem, d.DimensionStyle); } catch { s = null; }
            }
            return string.IsNullOrEmpty(s) ? d.NumericValue.ToString("0", CultureInfo.InvariantCulture) : s;
        }

        // VADIM_DEOV = "dx,dy"（不变区域性）；没有或读不出记 0,0
        static void ReadDeov(string s, out double dx, out double dy)
        {
            dx = 0; dy = 0;
            if (string.IsNullOrEmpty(s)) return;
            var pp = s.Split(',');
            if (pp.Length < 2) return;
            dx = DimGroup.ReadNum(pp[0], 0);
            dy = DimGroup.ReadNum(pp[1], 0);
        }
    }
}
