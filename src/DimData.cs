using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.PlugIns;

namespace TelteVel
{
    /// <summary>
    /// These literals are stored on document objects. Changing one leaves every object already
    /// written unmatched.
    /// </summary>
    internal static class DimKeys
    {
        // Build marker written on every TelteVel dim/text object; GH component uses it to detect stale dims.
        // Bump whenever the registration / leader format changes so TelteVelUpdate can find previously-written dims.
        public const string BuildVersion = "v195-87";
        public const string Ver = "VADIM_VER";
        /// <summary>
        /// This is the value stored under Ver.
        /// </summary>
        public const string Value = "1";          // value for Ver
        public const string Group = "VADIM_GRP";
        public const string Wall = "VADIM_WALL";
        public const string Refs = "VADIM_REFS";
        public const string A = "VADIM_A";
        public const string B = "VADIM_B";
        public const string Offset = "VADIM_OFF";
        public const string Z = "VADIM_Z";
        public const string PlanLift = "VADIM_PLANLIFT";   // 0/1 pure-2D display lift
        public const string Units = "VADIM_UNITS";   // "MM" (default) | "M" — 注册点：文字里的数字按此单位解读
        public const string Adjust = "VADIM_ADJ";   // "1" once the user manually moved the label/line
        public const string TextHeight = "VADIM_TH";  // realised text height (p.c.m.), GH reads it back
        // 两类对象（"尺寸"与"文字"）用此键区分。改字面量 = 全部已写入对象失配。
        public const string Kind = "VADIM_KIND";
        public const string KindDim = "DIM";       // 标注内容（长度）
        public const string KindText = "TEXT";     // 独立标签（窗号）
        public const string Obj = "VADIM_OBJ";               // 客户端对象 Id（空串 = 自动生成）
        // v2.1.5：显式定位采用的轴线。
        public const string Axes = "VADIM_AXES";             // "ox..|oy.."  (互为主/客，纯信息)
        // v2.3.4.9：完整轴线列表（含远端轴）。
        public const string AxisChain = "VADIM_AXISCHAIN";
        public const string TierWall = "VADIM_TIERWALL";
        public const string Tier = "VADIM_TIER";             // 仅写进元数据/属性，零改动真实模型
        public const string AxisKey = "VADIM_AXKEY";         // 轴线身份键（楼层+立面摆向+X×Y位置）；换层后识别同一根轴要用它，不能只认 GUID
        public const string Skip = "VADIM_SKIP";             // "1" = 本次尺寸内轴线被"不标注"剔除的引用
        public const string Merge = "VADIM_MERGE";           // 收尾合并强制边界的兜底(硬轴吸附件)
        public const string OffDir = "VADIM_OFFDIR";
        public const string TextBase = "VADIM_TBASE";  // 文字自身长度
        public const string LabelSide = "VADIM_LSIDE"; // 用户文字点相对放置线的符号（-1/0/1）
        public const string TextLevel = "VADIM_TLV";
        public const string TextLevelU = "VADIM_TLU";
        /// <summary>
        /// This key has no VADIM_ prefix and must be used exactly as written.
        /// </summary>
        public const string LaneGroup = "va_dim_group";  // User string keys written by the component
        public const string DeovOffset = "VADIM_DEOV";  // 当前避让向外外移量（0 重叠，>0 已错开），幂等理据
    }

    enum DimViewKind { Detail, Model }

    /// <summary>
    /// 楼层显示名 ⇄ 楼层标签码。Key 用于排序，Code 是用于显示和写进对象键值的短码。
    /// </summary>
    struct FloorInfo
    {
        /// <summary>
        /// Callers must check Ok before using Code, Key or Num.
        /// </summary>
        public bool Ok;       // Code 可能为"-1"（屋顶）等合法值，不能靠 null 判失败
        public double Key;
        public string Code;
        public FloorKind Kind;
        public int Num;
    }

    /// <summary>
    /// Unknown is the zero value, so a default FloorInfo reads Kind Unknown with Ok false and Code
    /// null.
    /// </summary>
    enum FloorKind { Unknown, Roof, Mezzanine, Basement, Ground, Upper }

    enum RefKind { WallStart, WallEnd, ObjectMin, ObjectMax, Axis }

    struct Stop { public DimRef Ref; public double T; }
}
