using System;
using Rhino.Geometry;

namespace TelteVel
{
    /// <summary>
    /// 尺寸文字落点的小工具：文字基点（尺寸线中点）、基点的平面局部编码（VADIM_TBASE）、
    /// 文字离线外移时「字头朝上」的方向符号。
    /// </summary>
    internal static class DimTextFix
    {
        /// <summary>
        /// 把世界点换算成 pl 的局部坐标 (x,y,z)，按不变区域性写成 "x,y,z"（存 VADIM_TBASE）。
        /// 换算失败返回 null，调用方据此不写键。
        /// </summary>
        public static string EncodeLocal(Plane pl, Point3d p)
        {
            Point3d q;
            if (!pl.RemapToPlaneSpace(p, out q)) return null;
            return DimGroup.Num(q.X) + "," + DimGroup.Num(q.Y) + "," + DimGroup.Num(q.Z);
        }

        /// <summary>
        /// 文字基点：两条尺寸界线（a、b 为界线起点）之间、尺寸线（过 line 且平行 a→b）上的中点。
        /// 即 a、b 中点沿垂直 a→b 的方向平移到尺寸线上。
        /// </summary>
        public static Point3d LineMid(Point3d a, Point3d b, Point3d line)
        {
            Point3d mid = new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z));
            Vector3d along = b - a;
            along.Unitize();   // a、b 重合时 along 为零向量，结果退化为 line 本身
            Vector3d off = line - mid;
            off -= along * (off * along);   // 去掉沿 a→b 的分量，只留垂直偏移
            return mid + off;
        }

        /// <summary>
        /// 文字离开尺寸线时，沿平面 Y 轴的「字头朝上」符号（+1 / -1）。
        /// 读向取平面 X 轴，朝左（或竖直朝下）时反过来；读向在俯视下左转 90° 即字头方向，
        /// 与平面 Y 轴同向为 +1，反向为 -1。例：X 朝 +Y（竖向标注）→ 字头朝 -X 世界方向。
        /// </summary>
        public static double UpSign(Plane pl)
        {
            Vector3d read = pl.XAxis;
            if (read.X < -1e-9 || (Math.Abs(read.X) <= 1e-9 && read.Y < 0)) read = -read;
            Vector3d up = Vector3d.CrossProduct(Vector3d.ZAxis, read);
            return up * pl.YAxis >= 0 ? 1.0 : -1.0;
        }
    }
}
