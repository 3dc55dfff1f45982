/*
 * Replays drawing commands onto a System.Drawing Graphics surface through callbacks bound to this
 * adapter's private methods. RenderParams bundles a page index, a COM stream over the adapter's
 * image buffer and one delegate per drawing method, in a layout fixed for marshalling. Colour,
 * stroke width and opacity set by callbacks live in a shared state object, which is read when each
 * pen or brush is built. Transforms are composed on top of the Graphics transform captured at
 * construction. Polygons and paths are built over several calls (new, add points or segments, then
 * draw) and kept in fields between those calls.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Galvavio.XF
{
    class GraphicsAdapter
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so the order here must match
        /// what the native side reads. Delegates passed as function pointers only stay callable
        /// while this object keeps them reachable, so it must outlive the render that uses it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class RenderParams
        {
            [MarshalAsAttribute(UnmanagedType.I4)]
            public int pageIdx;
            [MarshalAsAttribute(UnmanagedType.Interface)]
            public System.Runtime.InteropServices.ComTypes.IStream imgIStream;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public SetTransformCallbackType setTransform;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public AddTranslateTransformCallbackType addTranslateTransform;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public SetStrokeColorCallbackType setStrokeColor;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public ResetStrokeColorCallbackType resetStrokeColor;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public SetFillColorCallbackType setFillColor;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public ResetFillColorCallbackType resetFillColor;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public SetStrokeWidthCallbackType setStrokeWidth;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public SetOpacityCallbackType setOpacity;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public DrawLineCallbackType drawLine;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public DrawRectangleCallbackType drawRectangle;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public DrawTextCallbackType drawText;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public DrawImageCallbackType drawImage;
            /// <summary>
            /// These four fields have no MarshalAs attribute, but delegate fields in a struct
            /// marshal as function pointers by default, like the marked ones.
            /// </summary>
            public PolyNewCallbackType polyNew;
            public PolyAddPointCallbackType polyAddPoint;
            public PolygonDrawCallbackType polygonDraw;
            public PolylineDrawCallbackType polylineDraw;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathNewCallbackType pathNew;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathAddClosePathCallbackType pathAddClosePath;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathAddMoveToCallbackType pathAddMoveTo;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathAddLineToCallbackType pathAddLineTo;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathAddCurveToCallbackType pathAddCurveTo;
            [MarshalAsAttribute(UnmanagedType.FunctionPtr)]
            public PathDrawCallbackType pathDraw;

            /// <summary>
            /// Each delegate binds to the given adapter, so every callback made during a render
            /// acts on that adapter's Graphics, state and buffers.
            /// </summary>
            public RenderParams(GraphicsAdapter ctx, int pageIdx)
            {
                this.pageIdx = pageIdx;
                // Passes the adapter's memory stream to IStreamImpl; DrawImage decodes from this
                // same stream.
                this.imgIStream = new IStreamImpl(ctx.imgStream);
                this.setTransform = new SetTransformCallbackType(ctx.SetTransform);
                this.addTranslateTransform = new AddTranslateTransformCallbackType(ctx.AddTranslateTransform);
                this.setStrokeColor = new SetStrokeColorCallbackType(ctx.SetStrokeColor);
                this.resetStrokeColor = new ResetStrokeColorCallbackType(ctx.ResetStrokeColor);
                this.setFillColor = new SetFillColorCallbackType(ctx.SetFillColor);
                this.resetFillColor = new ResetFillColorCallbackType(ctx.ResetFillColor);
                this.setStrokeWidth = new SetStrokeWidthCallbackType(ctx.SetStrokeWidth);
                this.setOpacity = new SetOpacityCallbackType(ctx.SetOpacity);
                this.drawLine = new DrawLineCallbackType(ctx.DrawLine);
                this.drawRectangle = new DrawRectangleCallbackType(ctx.DrawRectangle);
                this.drawText = new DrawTextCallbackType(ctx.DrawText);
                this.drawImage = new DrawImageCallbackType(ctx.DrawImage);
                this.polyNew = new PolyNewCallbackType(ctx.PolyNew);
                this.polyAddPoint = new PolyAddPointCallbackType(ctx.PolyAddPoint);
                this.polygonDraw = new PolygonDrawCallbackType(ctx.PolygonDraw);
                this.polylineDraw = new PolylineDrawCallbackType(ctx.PolylineDraw);
                this.pathNew = new PathNewCallbackType(ctx.PathNew);
                this.pathAddClosePath = new PathAddClosePathCallbackType(ctx.PathAddClosePath);
                this.pathAddMoveTo = new PathAddMoveToCallbackType(ctx.PathAddMoveTo);
                this.pathAddLineTo = new PathAddLineToCallbackType(ctx.PathAddLineTo);
                this.pathAddCurveTo = new PathAddCurveToCallbackType(ctx.PathAddCurveTo);
                this.pathDraw = new PathDrawCallbackType(ctx.PathDraw);
            }
        }

        /// <summary>
        /// The native engine handle is created as each adapter is constructed and is released only
        /// by the finalizer.
        /// </summary>
        private IntPtr enginePtr = XFSrvLibImports.createEngine();
        /// <summary>
        /// Holds the current stroke and fill settings, which the Set and Reset callbacks change and
        /// the draw methods read.
        /// </summary>
        private GraphicsAdapterState state = new GraphicsAdapterState();

        /// <summary>
        /// Captures the Graphics transform at this moment as the fixed base for all later transform
        /// callbacks; crtM starts as the identity.
        /// </summary>
        public GraphicsAdapter(Graphics _gc)
        {
            gc = _gc;
            startM = gc.Transform;
            crtM = new Matrix();
        }

        ~GraphicsAdapter()
        {
            XFSrvLibImports.disposeEngine(enginePtr);
        }

        private Matrix crtM;
        private Matrix startM;
        private Graphics gc;

        /// <summary>
        /// Rebuilds the transform from scratch: reset to identity, then multiply by startM and then
        /// by crtM. MultiplyTransform prepends by default, so points pass through crtM first and
        /// then through the starting transform. Any earlier crtM is replaced, not combined.
        /// </summary>
        private void SetTransform(float a, float b, float c, float d, float e, float f)
        {
            crtM = new Matrix(a, b, c, d, e, f);
            gc.ResetTransform();
            gc.MultiplyTransform(startM);
            gc.MultiplyTransform(crtM);
        }
        /// <summary>
        /// A zero offset returns early and skips the rebuild. Matrix.Translate prepends, so the
        /// offset is in crtM's own space: if crtM scales by 2, a dx of 10 shifts drawing by 20
        /// units before startM applies.
        /// </summary>
        private void AddTranslateTransform(float dx, float dy)
        {
            if (dx == 0 && dy == 0)
                return;
            crtM.Translate(dx, dy);
            gc.ResetTransform();
            gc.MultiplyTransform(startM);
            gc.MultiplyTransform(crtM);
        }

        private void SetStrokeColor(byte red, byte green, byte blue)
        {
            state.SetStrokeColor(red, green, blue);
        }
        private void ResetStrokeColor()
        {
            state.ResetStrokeColor();
        }
        private void SetFillColor(byte red, byte green, byte blue)
        {
            state.SetFillColor(red, green, blue);
        }
        private void ResetFillColor()
        {
            state.ResetFillColor();
        }
        private void SetStrokeWidth(float width)
        {
            state.strokeWidth = width;
        }
        /// <summary>
        /// The value is truncated to an integer, so 0.5 gives alpha 127. Only a stroke colour that
        /// has been set is changed; the fill colour keeps its alpha. An opacity above 1 or below 0
        /// yields an alpha outside 0–255, which Color.FromArgb rejects with ArgumentException.
        /// </summary>
        private void SetOpacity(float strokeOpacity)
        {
            int val = (int)(strokeOpacity * 255);
            if (!state.strokeColor.IsEmpty)
                state.strokeColor = Color.FromArgb(val, state.strokeColor.R, state.strokeColor.G, state.strokeColor.B);
        }
        private void DrawLine(float x0, float y0, float x1, float y1)
        {
            // The container saves the Graphics state before the line is drawn and restores it
            // afterwards.
            GraphicsContainer container = gc.BeginContainer();
            using (Pen stroke = new Pen(state.strokeColor, state.strokeWidth))
                gc.DrawLine(stroke, x0, y0, x1, y1);
            gc.EndContainer(container);
        }
        /// <summary>
        /// The fill is drawn first and the outline second, so the outline sits on top of the fill.
        /// </summary>
        private void DrawRectangle(float x, float y, float width, float height, float rx, float ry)
        {
            using (Pen stroke = new Pen(state.strokeColor, state.strokeWidth))
            using (Brush fill = new SolidBrush(state.fillColor))
            {
                gc.FillRectangle(fill, x, y, width, height);
                gc.DrawRectangle(stroke, x, y, width, height);
            }
        }
        /// <summary>
        /// A style flag counts only when it equals exactly 1; any other value leaves that style
        /// off. Only the first length characters are drawn, and a length beyond the string throws
        /// ArgumentOutOfRangeException. The size is in pixels, and GenericTypographic drops the
        /// default padding so the text starts at x,y.
        /// </summary>
        private void DrawText([MarshalAs(UnmanagedType.LPTStr)] string text,
                int length,
                float x,
                float y,
                [MarshalAs(UnmanagedType.LPTStr)] string fontFamily,
                float emSize,
                int isBold,
                int isItalic)
        {
            FontStyle fontStyle = FontStyle.Regular;
            FontStyle styleBold = isBold == 1 ? FontStyle.Bold : FontStyle.Regular;
            FontStyle styleItalic = isItalic == 1 ? FontStyle.Italic : FontStyle.Regular;
            fontStyle |= styleBold | styleItalic;
            using (Brush fill = new SolidBrush(state.fillColor))
            using (Font font = new Font(fontFamily, emSize, fontStyle, GraphicsUnit.Pixel))
                gc.DrawString(text.Substring(0, length), font, fill, x, y, StringFormat.GenericTypographic);
        }

        /// <summary>
        /// This stream is shared with RenderParams through IStreamImpl, so DrawImage sees whatever
        /// image bytes were written through that COM stream.
        /// </summary>
        private System.IO.Stream imgStream = new System.IO.MemoryStream();
        /// <summary>
        /// Decodes a new Bitmap from the shared stream on every call and scales it into the given
        /// rectangle; the bitmap is disposed right after drawing.
        /// </summary>
        private void DrawImage(float x, float y, float width, float height, int frame)
        {
            using (Bitmap img = new Bitmap(imgStream))
                gc.DrawImage(img, x, y, width, height);
        }

        /// <summary>
        /// Holds the points of the polygon or polyline being built, and stays null until the first
        /// PolyNew.
        /// </summary>
        private PointF[] polyPointArray;

        /// <summary>
        /// Starts a new list of exactly count points; any slot never filled stays at (0,0) and is
        /// drawn there.
        /// </summary>
        private void PolyNew(uint count)
        {
            polyPointArray = new PointF[count];
        }
        /// <summary>
        /// pos must be below the count given to PolyNew, otherwise the array index throws
        /// IndexOutOfRangeException.
        /// </summary>
        private void PolyAddPoint(uint pos, float x, float y)
        {
            polyPointArray[pos] = new PointF(x, y);
        }
        /// <summary>
        /// Fills and then outlines the current point list, which the polygon closes back to its
        /// first point.
        /// </summary>
        private void PolygonDraw()
        {
            using (Pen stroke = new Pen(state.strokeColor, state.strokeWidth))
            using (Brush fill = new SolidBrush(state.fillColor))
            {
                gc.FillPolygon(fill, polyPointArray);
                gc.DrawPolygon(stroke, polyPointArray);
            }
        }
        /// <summary>
        /// Connects the points in order as open segments, with no fill and no closing segment.
        /// </summary>
        private void PolylineDraw()
        {
            using (Pen stroke = new Pen(state.strokeColor, state.strokeWidth))
                gc.DrawLines(stroke, polyPointArray);
        }

        /// <summary>
        /// GraphicsPath takes explicit start points for lines and curves, so the end of the last
        /// segment is tracked here to begin the next one.
        /// </summary>
        private GraphicsPath crtPath = new GraphicsPath();
        private PointF lastPathPoint = new PointF();
        /// <summary>
        /// Discards the previous path and returns the pen to (0,0), so a LineTo with no MoveTo
        /// before it starts at the origin.
        /// </summary>
        private void PathNew()
        {
            crtPath = new GraphicsPath();
            lastPathPoint = new PointF();
        }
        private void PathAddClosePath()
        {
            crtPath.CloseFigure();
        }
        /// <summary>
        /// Only records the pen position and opens a new figure; nothing is added to the path until
        /// a LineTo or CurveTo.
        /// </summary>
        private void PathAddMoveTo(float x, float y)
        {
            lastPathPoint = new PointF(x, y);
            crtPath.StartFigure();
        }
        private void PathAddLineTo(float x, float y)
        {
            // For example, after MoveTo(10,10), LineTo(20,10) adds the segment from (10,10) to
            // (20,10) and moves the pen to (20,10).
            crtPath.AddLine(lastPathPoint, new PointF(x, y));
            lastPathPoint = new PointF(x, y);
        }
        private void PathAddCurveTo(float x1, float y1, float x2, float y2, float x, float y)
        {
            // Adds a cubic Bezier from the pen position with control points (x1,y1) and (x2,y2),
            // ending at (x,y), which becomes the new pen position.
            crtPath.AddBezier(lastPathPoint, new PointF(x1, y1), new PointF(x2, y2), new PointF(x, y));
            lastPathPoint = new PointF(x, y);
        }
        /// <summary>
        /// The fill uses the path's fill mode, which is Alternate unless it is changed, and the
        /// outline is drawn over it. The path is kept until the next PathNew.
        /// </summary>
        private void PathDraw()
        {
            using (Pen stroke = new Pen(state.strokeColor, state.strokeWidth))
            using (Brush fill = new SolidBrush(state.fillColor))
            {
                gc.FillPath(fill, crtPath);
                gc.DrawPath(stroke, crtPath);
            }
        }

        //*********************   Callbacks  *********************

#pragma warning disable 1591

        public delegate void SetTransformCallbackType(float a, float b, float c, float d, float e, float f);
        /// <summary>
        /// These delegate types are the callback signatures marshalled through RenderParams.
        /// Parameter types and order must match what the native caller passes, and colour
        /// components arrive as bytes from 0 to 255.
        /// </summary>
        public delegate void AddTranslateTransformCallbackType(float dx, float dy);

        public delegate void SetStrokeColorCallbackType(byte red, byte green, byte blue);
        public delegate void ResetStrokeColorCallbackType();
        public delegate void SetFillColorCallbackType(byte red, byte green, byte blue);
        public delegate void ResetFillColorCallbackType();
        public delegate void SetStrokeWidthCallbackType(float width);
        public delegate void SetOpacityCallbackType(float strokeOpacity);

        public delegate void DrawLineCallbackType(float x0, float y0, float x1, float y1);
        public delegate void DrawRectangleCallbackType(float x, float y, float width, float height, float rx, float ry);
        /// <summary>
        /// Both strings arrive as LPTStr pointers, and the length parameter limits how much of text
        /// is drawn.
        /// </summary>
        public delegate void DrawTextCallbackType(
            [MarshalAs(UnmanagedType.LPTStr)] string text,
            int length,
            float x,
            float y,
            [MarshalAs(UnmanagedType.LPTStr)] string fontFamily,
            float emSize,
            int isBold,
            int isItalic);
        public delegate void DrawImageCallbackType(float x, float y, float width, float height, int frame);

        public delegate void PolyNewCallbackType(uint count);
        public delegate void PolyAddPointCallbackType(uint pos, float x, float y);
        public delegate void PolygonDrawCallbackType();
        public delegate void PolylineDrawCallbackType();

        public delegate void PathNewCallbackType();
        public delegate void PathAddClosePathCallbackType();
        public delegate void PathAddMoveToCallbackType(float x, float y);
        public delegate void PathAddLineToCallbackType(float x, float y);
        public delegate void PathAddCurveToCallbackType(float x1, float y1, float x2, float y2, float x, float y);
        public delegate void PathDrawCallbackType();
#pragma warning restore
    }
}
