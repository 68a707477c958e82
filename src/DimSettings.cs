/*
 * Holds the layer names, colours and millimetre distances used for door and window annotation, and
 * a small diagnostics log. Every length getter goes through Mm, so a change of model units takes
 * effect on the next call, with nothing cached. The Ensure*Layer methods find or create a named
 * layer and force its colour to LayerColor. VaDiag keeps an on/off flag that is read lazily, and a
 * bounded, lock-guarded buffer of timestamped lines.
 */
using System;
using Rhino;
using Rhino.DocObjects;

namespace TelteVel
{
    /// <summary>门窗标注的图层、颜色与尺寸参数（mm 按模型单位换算）。</summary>
    internal static class DimSettings
    {
        public const string LayerName = "A-ANNO-门窗标注";
        public const string ContinuousLayerName = "VA-模型连续标注";
        public const string SheetContinuousLayerName = "VA-图纸连续标注";

        public const double IdleIntervalMs = 200.0;
        public const double TextFitFactor = 4.6;
        public const double MinTextScale = 0.35;

        public static System.Drawing.Color LayerColor
        {
            get { return System.Drawing.Color.FromArgb(0, 0, 0); }
        }

        public static System.Drawing.Color PreviewColor
        {
            get { return System.Drawing.Color.FromArgb(120, 220, 255); }
        }

        /// <summary>
        /// Multiplies by the factor from millimetres to the document's model unit. For a model in
        /// metres the factor is 0.001, so Mm(doc, 1500) gives 1.5 and Mm(doc, 800) gives 0.8.
        /// </summary>
        private static double Mm(RhinoDoc doc, double millimeters)
        {
            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return millimeters * scale;
        }

        /// <summary>①层判定带宽 1500mm</summary>
        public static double FloorBand(RhinoDoc doc) { return Mm(doc, 1500.0); }

        /// <summary>文字自动定位默认偏移 800mm。</summary>
        public static double DefaultOffset(RhinoDoc doc) { return Mm(doc, 800.0); }

        /// <summary>默认字高 130mm（按模型单位换算）。</summary>
        public static double DefaultTextHeight(RhinoDoc doc) { return Mm(doc, 130.0); }

        /// <summary>
        /// 实际生效字高：value &gt; 0 直接用；否则用模型当前标注样式字高；都无效再回退 130mm 换算。
        /// </summary>
        public static double EffectiveTextHeight(RhinoDoc doc, double textHeight)
        {
            // A caller value wins only when it is strictly positive; zero or a negative value
            // falls through to the current dimension style.
            if (textHeight > 0.0) return textHeight;
            try
            {
                DimensionStyle st = doc.DimStyles.Current;
                if (st != null && st.TextHeight > 0.0)
                    return st.TextHeight;
            }
            catch { }
            // Any exception while reading the current style is swallowed and leads here. For a
            // metre model whose style height is 0, the result is 0.13.
            return DefaultTextHeight(doc);
        }

        /// <summary>③先过滤 &lt; 1mm</summary>
        public static double MinSegment(RhinoDoc doc) { return Mm(doc, 1.0); }

        /// <summary>②同轨孔间隙上限 1500mm</summary>
        public static double SeedGap(RhinoDoc doc) { return Mm(doc, 1500.0); }

        /// <summary>④同墙主干 ≤2000mm 视为连续（含角部微缝）</summary>
        public static double LinkGap(RhinoDoc doc) { return Mm(doc, 2000.0); }

        /// <summary>轴线「水平/竖直」容差 1mm（横平竖直）</summary>
        public static double AxisStraightTol(RhinoDoc doc) { return Mm(doc, 1.0); }

        /// <summary>字符串解析 / 几何匹配容差（mm）。</summary>
        public static double GeometryTolerance(RhinoDoc doc) { return Mm(doc, 0.01); }

        public static int EnsureLayer(RhinoDoc doc)
        {
            // A layer found by name keeps its index and only has its colour forced back to
            // LayerColor. Modify is skipped when the colours already match.
            Layer layer = doc.Layers.FindName(LayerName);
            if (layer != null && layer.Index >= 0)
            {
                if (layer.Color.ToArgb() != LayerColor.ToArgb())
                {
                    layer.Color = LayerColor;
                    doc.Layers.Modify(layer, layer.Index, false);
                }
                return layer.Index;
            }

            int idx = doc.Layers.Add(LayerName, LayerColor);
            // When Add reports failure with a negative index, the method falls back to index 0, so
            // callers never receive a negative index.
            if (idx < 0) idx = 0;
            return idx;
        }

        public static int EnsureContinuousLayer(RhinoDoc doc)
        {
            return EnsureColoredLayer(doc, ContinuousLayerName);
        }

        public static int EnsureSheetContinuousLayer(RhinoDoc doc)
        {
            return EnsureColoredLayer(doc, SheetContinuousLayerName);
        }

        /// <summary>
        /// Same find-or-create logic as EnsureLayer, but for any name: recolour an existing layer,
        /// otherwise add it, and return 0 if Add fails.
        /// </summary>
        private static int EnsureColoredLayer(RhinoDoc doc, string name)
        {
            Layer layer = doc.Layers.FindName(name);
            if (layer != null && layer.Index >= 0)
            {
                if (layer.Color.ToArgb() != LayerColor.ToArgb())
                {
                    layer.Color = LayerColor;
                    doc.Layers.Modify(layer, layer.Index, false);
                }
                return layer.Index;
            }

            int idx = doc.Layers.Add(name, LayerColor);
            if (idx >= 0) return idx;

            return 0;
        }
    }

    /// <summary>
    /// 运行时诊断（默认关闭）。环境变量 TELTEVEL_DIAG=1 / true / on 时开启，也可由代码开关。
    /// 诊断文本存进环形缓冲，可经 Recent 查看。
    /// </summary>
    public static class VaDiag
    {
        /// <summary>
        /// Stays null until the first read. The environment variable is then consulted once and
        /// cached, and the setter overrides that cached value from then on.
        /// </summary>
        private static bool? _cached;
        public static bool Enabled
        {
            get
            {
                if (_cached.HasValue) return _cached.Value;
                string env = Environment.GetEnvironmentVariable("TELTEVEL_DIAG");
                // Only 1, true or on enable it, with the last two matched case-insensitively;
                // unset, empty or any other value such as yes disables it.
                _cached = !string.IsNullOrEmpty(env) &&
                    (env == "1" || env.Equals("true", StringComparison.OrdinalIgnoreCase)
                     || env.Equals("on", StringComparison.OrdinalIgnoreCase));
                return _cached.Value;
            }
            set { _cached = value; }
        }
        public static void Enable() { Enabled = true; }
        public static void Disable() { Enabled = false; }

        private static readonly System.Collections.Generic.List<string> _recent =
            new System.Collections.Generic.List<string>();
        /// <summary>
        /// Once the 121st line arrives the oldest is removed, so at most 120 entries are kept.
        /// </summary>
        private static readonly int _capacity = 120;
        public static System.Collections.Generic.IReadOnlyList<string> Recent
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // keep capturing.
            get { lock (_recent) { return _recent.ToArray(); } }
        }
        /// <summary>诊断总是落地（不管 Enabled），存进环形缓冲。</summary>
        public static void Capture(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            try
            {
                // The timestamp uses local time. Any failure while formatting or adding is
                // swallowed, so capturing never throws into the caller.
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + s;
                lock (_recent)
                {
                    _recent.Add(line);
                    while (_recent.Count > _capacity) _recent.RemoveAt(0);
                }
            }
            catch { }
        }
        public static void Capture(Exception ex)
        {
            if (ex == null) { Capture("(null 异常)"); return; }
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Builds one entry as "type: message", adds the inner exception's type and message
                // when present, then a newline and the stack trace. Capture(string) then
                // timestamps and buffers it.
                sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
                if (ex.InnerException != null)
                    sb.Append(" | 内部: ").Append(ex.InnerException.GetType().FullName)
                      .Append(": ").Append(ex.InnerException.Message);
                sb.Append("\n").Append(ex.StackTrace);
                Capture(sb.ToString());
            }
            catch { }
        }
    }
}
