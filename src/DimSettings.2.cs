using System;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace TelteVel
{
    /// <summary>
    /// 标注层与默认尺寸（均按模型单位换算）。
    /// 该层存放「门窗轴线间尺寸标注」，与轴网、建筑构件分层，方便后续单独挑选。
    /// </summary>
    internal static class DimSettings
    {
        public const string LayerName = "A-ANNO-门窗标注";

        public static Color LayerColor => Color.FromArgb(0, 0, 0);

        public static Color PreviewColor => Color.FromArgb(120, 220, 255);

        /// <summary>空闲时的轮询间隔（毫秒）</summary>
        public const double IdleIntervalMs = 200;

        /// <summary>
        /// Scale from millimetres to model units. For example, 1500 mm is 1.5 in a document
        /// measured in metres.
        /// </summary>
        private static double Mm(RhinoDoc doc, double millimeters)
        {
            // RhinoMath.UnitScale(from, to)：把 from 单位的长度换算到 to 单位下
            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return millimeters * scale;
        }

        /// <summary>楼层 Z 带宽：1500mm 折算到模型单位</summary>
        public static double FloorBand(RhinoDoc doc)
        {
            return Mm(doc, 1500);
        }

        /// <summary>跟随文字高度的比例系数</summary>
        public const double TextFitFactor = 4.6;

        /// <summary>文字比例下限</summary>
        public const double MinTextScale = 0.35;

        /// <summary>种子间距：1500mm 折算到模型单位</summary>
        public static double SeedGap(RhinoDoc doc)
        {
            return Mm(doc, 1500);
        }

        /// <summary>
        /// 标注文字的默认高度：130mm 折算到模型单位。
        /// </summary>
        public static double DefaultTextHeight(RhinoDoc doc)
        {
            return Mm(doc, 130);
        }

        /// <summary>
        /// 真实生效的文字高度：传入值为正则直接使用；否则取当前标注样式的文字高度；
        /// 都取不到时用默认高度。
        /// </summary>
        public static double EffectiveTextHeight(RhinoDoc doc, double textHeight)
        {
            // Zero or a negative value means "not set". The current dimension style's text height
            // is used next, then 130 mm.
            if (textHeight > 0)
            {
                return textHeight;
            }

            try
            {
                var ds = doc.DimStyles.Current;
                if (ds != null && ds.TextHeight > 0)
                {
                    return ds.TextHeight;
                }
            }
            catch
            {
            }

            return DefaultTextHeight(doc);
        }

        /// <summary>图层若已存在则复用（颜色不符时改回标注色）；否则按标注色新建</summary>
        public static int EnsureLayer(RhinoDoc doc)
        {
            var layer = doc.Layers.FindName(LayerName);
            if (layer != null && layer.Index >= 0)
            {
                // Colours are compared by ARGB, so a layer with the same RGB but a different alpha
                // is also reset.
                if (layer.Color.ToArgb() != LayerColor.ToArgb())
                {
                    layer.Color = LayerColor;
                    doc.Layers.Modify(layer, layer.Index, false);
                }

                return layer.Index;
            }

            int idx = doc.Layers.Add(LayerName, LayerColor);
            if (idx < 0)
            {
                // If adding the layer fails, layer 0 is returned, so annotations land on the first
                // layer instead of failing.
                idx = 0;
            }

            return idx;
        }

        public static double DefaultOffset(RhinoDoc doc)
        {
            return Mm(doc, 800);
        }

        public static double MinSegment(RhinoDoc doc)
        {
            return Mm(doc, 1);
        }

        /// <summary>
        /// 同一排（共线）连续轴线的最大衔接间隙：2000mm 换算到当前文档的模型单位。
        /// </summary>
        public static double LinkGap(RhinoDoc doc)
        {
            return Mm(doc, 2000);
        }

        /// <summary>判定轴线是否为直线的容差：1mm 折算到模型单位</summary>
        public static double AxisStraightTol(RhinoDoc doc)
        {
            return Mm(doc, 1);
        }

        /// <summary>几何容差：0.01mm 折算到模型单位</summary>
        public static double GeometryTolerance(RhinoDoc doc)
        {
            return Mm(doc, 0.01);
        }
    }
}
