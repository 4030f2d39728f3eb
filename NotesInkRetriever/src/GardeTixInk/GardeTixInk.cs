/*
 * Declares P/Invoke entry points into a native ink library, which hands documents, pages, ink,
 * strokes, readers and writers to C# as opaque IntPtr handles. Each voCreate* function has a
 * matching Destroy function. A reader is built over a caller-supplied buffer pointer and length
 * and passed to voInkDocumentRead. A writer is passed to voInkDocumentWrite or voInkPageWrite, and
 * its bytes are then reached through its buffer data and length.
 */
namespace NotesInkRetriever.GardeTixInk
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// GardeTixInk proxy for C#
    /// </summary>
    internal class GardeTixInk
    {
        private GardeTixInk()
        {
            // private constructor
        }

        #region Focussed C# prototypes

        // inkDocument
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voCreateInkDocument();

        [DllImport("GardeTixInk")]
        internal static extern void voInkDocumentRead(IntPtr This, IntPtr reader);

        [DllImport("GardeTixInk")]
        internal static extern int voInkDocumentGetPageCount(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern void voInkDocumentWrite(IntPtr This, IntPtr writer);

        /// <summary>
        /// The index is an int; voInkDocumentGetPageCount gives the count to iterate against.
        /// </summary>
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voInkDocumentGetPage(IntPtr This, int i);

        [DllImport("GardeTixInk")]
        internal static extern void voInkDocumentAddPage(IntPtr This, IntPtr page);

        [DllImport("GardeTixInk")]
        internal static extern void voInkDocumentDestroy(IntPtr This);

        // inkPage
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voCreateInkPage(double width, double height);

        [DllImport("GardeTixInk")]
        internal static extern IntPtr voInkPageGetInk(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern void voInkPageDestroy(IntPtr This);

        // ink
        [DllImport("GardeTixInk")]
        internal static extern int voInkGetStrokeCount(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern void voInkDestroy(IntPtr This);
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voCreateInkStroke();

        [DllImport("GardeTixInk")]
        internal static extern void voInkAddStroke(IntPtr This, IntPtr stroke);

        // inkStroke
        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeSetScale(IntPtr This, double sx, double sy);

        /// <summary>
        /// The color is passed as four separate int channels in alpha, red, green, blue order.
        /// </summary>
        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeSetColor(IntPtr This, int alpha, int red, int green, int blue);

        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeSetThickness(IntPtr This, double thickness);

        /// <summary>
        /// The maximum pressure is a float, unlike the double scale and thickness values.
        /// </summary>
        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeSetMaxPressure(IntPtr This, float maxPressure);

        /// <summary>
        /// x, y, t and p are each passed as a 16-bit short, so callers must bring them into the
        /// range -32768 to 32767 before the call.
        /// </summary>
        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeAddPoint(IntPtr This, short x, short y, short t, short p);

        [DllImport("GardeTixInk")]
        internal static extern void voInkPageWrite(IntPtr This, IntPtr writer);

        [DllImport("GardeTixInk")]
        internal static extern void voInkStrokeClear(IntPtr This);
        /// <summary>
        /// The attribute applies to the declaration after the blank line.
        /// </summary>
        [DllImport("GardeTixInk")]

        internal static extern void voInkStrokeDestroy(IntPtr This);

        // reader
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voCreateReader(IntPtr bufferData, int bufferLength);

        [DllImport("GardeTixInk")]
        internal static extern void voReaderDestroy(IntPtr This);

        // writer
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voCreateWriter();

        /// <summary>
        /// Together with voWriterGetBufferLength this describes the written bytes, which
        /// Marshal.Copy can bring into a managed array.
        /// </summary>
        [DllImport("GardeTixInk")]
        internal static extern IntPtr voWriterGetBufferData(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern int voWriterGetBufferLength(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern void voWriterClear(IntPtr This);

        [DllImport("GardeTixInk")]
        internal static extern void voWriterDestroy(IntPtr This);

        #endregion
    }
}
