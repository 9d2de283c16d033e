// Stand-in: the few iTextSharp 5 names that src/VelveFener.cs uses and that the package
// iTextSharp.LGPLv2.Core (a port of iTextSharp 4.1.6) spells otherwise. Each hands on to the package.
using iTextSharp.awt.geom;

namespace iTextSharp.text
{
    public static class iTextSharp5Names
    {
        extension(BaseColor)
        {
            public static BaseColor BLUE => BaseColor.Blue;
            public static BaseColor BLACK => BaseColor.Black;
            public static BaseColor RED => BaseColor.Red;
        }

        extension(PageSize)
        {
            public static Rectangle LETTER => PageSize.Letter;
        }
    }
}

namespace iTextSharp.text.pdf
{
    public static class PdfContentByteTransform
    {
        public static void AddTemplate(this PdfContentByte content, PdfTemplate template, AffineTransform transform)
        {
            content.AddTemplate(template, transform.m00, transform.m10, transform.m01, transform.m11, transform.m02, transform.m12);
        }
    }
}

namespace iTextSharp.awt.geom
{
    /// <summary>
    /// A 2D affine transform: x' = m00 x + m01 y + m02, y' = m10 x + m11 y + m12.
    /// </summary>
    public class AffineTransform
    {
        internal float m00, m10, m01, m11, m02, m12;

        public AffineTransform(float m00, float m10, float m01, float m11, float m02, float m12)
        {
            this.m00 = m00; this.m10 = m10;
            this.m01 = m01; this.m11 = m11;
            this.m02 = m02; this.m12 = m12;
        }

        /// <summary>This = this * t, so t acts first.</summary>
        public void Concatenate(AffineTransform t)
        {
            float n00 = m00 * t.m00 + m01 * t.m10;
            float n01 = m00 * t.m01 + m01 * t.m11;
            float n02 = m00 * t.m02 + m01 * t.m12 + m02;
            float n10 = m10 * t.m00 + m11 * t.m10;
            float n11 = m10 * t.m01 + m11 * t.m11;
            float n12 = m10 * t.m02 + m11 * t.m12 + m12;
            m00 = n00; m01 = n01; m02 = n02;
            m10 = n10; m11 = n11; m12 = n12;
        }
    }
}
