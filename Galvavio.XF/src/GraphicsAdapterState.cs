/*
 * Holds the current stroke colour, fill colour and stroke width as mutable state. The setters
 * produce fully opaque colours and the resets clear a colour to Color.Empty.
 */
namespace Galvavio.XF
{
	using System.Drawing;
  using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;

	internal class GraphicsAdapterState {
		public Color strokeColor;
		public Color fillColor;
		private float strokeOpacity = 1;
		public float strokeWidth;

		public void SetStrokeColor(byte red, byte green, byte blue) {
			strokeColor = Color.FromArgb(255, red, green, blue);
		}

		public void ResetStrokeColor() {
			strokeColor = Color.Empty;
		}

		public void SetFillColor(byte red, byte green, byte blue) {
			// FromArgb with three components also gives alpha 255, the same as the stroke setter's
			// explicit value.
			fillColor = Color.FromArgb(red, green, blue);
		}

		public void ResetFillColor() {
			fillColor = Color.Empty;
		}
	}
}
