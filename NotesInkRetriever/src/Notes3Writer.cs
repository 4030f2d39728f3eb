/*
 * Writes pen strokes into a v3.0 ink file whose layout is a version line, a VO_INK_DOCUMENT line,
 * the ink byte length as ASCII decimal, and then the raw ink bytes. createNewDocument builds a new
 * file, and addStrokesToPage1 rewrites an existing one through a ".tmp" copy, reading the stored
 * ink back so new strokes are added to it. Both call addStrokesToVoInkPage1, which loads or
 * creates a GardeTix ink document, lets addStrokesToInk add the strokes to page 0, and serializes
 * the document back to bytes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.IO;
using Anoto.Service;
using Anoto.Common;
using NotesInkRetriever.GardeTixInk;
using System.Runtime.InteropServices; 
using GardeTixAPIWrapper = NotesInkRetriever.GardeTixInk.GardeTixInk;



namespace NotesInkRetriever
{
	internal class Notes3Writer : AbstractNotesWriter
	{
		/////////////////// CONSTANTS //////////////////////////

		public static string NOTES_V3 = "v3.0";
		/// <summary>
		/// Marker line that ends the text header; addStrokesToPage1 copies lines up to and
		/// including this exact text.
		/// </summary>
		private static string VO_INK_DOCUMENT = "VO_INK_DOCUMENT";
		/// <summary>
		/// Page bounds and line widths are multiplied by this factor. Because point coordinates are
		/// multiplied by 8, the stroke scale is this value divided by 8. For example, a bounds
		/// width of 1000 gives a page width of 300.
		/// </summary>
		public static float ANOTO_RESOLUTION = 0.3f;
		public static int ANOTO_MAX_PRESSURE = 126; //this is the OVERALL max pressure right now, which is a force value

		public override string Version 
		{
			get
			{
				return NOTES_V3;
			}
		}


		public override void createNewDocument(string file, RequestPage reqPage)
		{
			FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(fs);
			// Starts true, so if anything throws before writePage returns, the finally block still
			// deletes the partly written file.
			bool deleteFile = true;

			try
			{
				//Write the preamble
				bw.Write(Encoding.ASCII.GetBytes(NOTES_V3 + "\n"));
				bw.Write(Encoding.ASCII.GetBytes(VO_INK_DOCUMENT + "\n"));
				
				// writePage returns true only when it produced no ink bytes, so deleteFile stays
				// set.
				deleteFile = writePage(reqPage, bw);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				bw.Close();
				fs.Close();
				if (deleteFile) //we didn't write anything at all because we got a dup packet.  this prevents us from leaving empty files around like this
				{
					File.Delete(file);
				}
			}
		}

		private bool writePage(RequestPage reqPage, BinaryWriter bw)
		{
			// An empty array makes addStrokesToVoInkPage1 create a blank page sized from the
			// request bounds.
			byte[] pageInkBytes = addStrokesToVoInkPage1(new byte[0], reqPage);
			if (pageInkBytes.Length > 0)
			{
				// The length prefix is ASCII decimal plus a newline, for example "512\n", which
				// addStrokesToPage1 later reads back with Int32.Parse.
				bw.Write(Encoding.ASCII.GetBytes(pageInkBytes.Length + "\n"));
				bw.Write(pageInkBytes);
				return false;
			}
			return true; //we want to delete the file since we didn't actually write anything (from a dup packet)
		}

		public override void addStrokesToPage1(string file, RequestPage reqPage)
		{
			// With no existing file there is nothing to append to, so the call does nothing.
			if (!File.Exists(file))
				return;

			FileStream readStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
			StreamReader sr = new StreamReader(readStream);

			FileStream writeStream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(writeStream);

			try
			{
				string line = null;
				int position = 0;
				// Copies header lines to the temp file until the VO_INK_DOCUMENT line has been
				// copied. It counts the ASCII bytes, which assumes each line ends in a single
				// "\n".
				while ((line != VO_INK_DOCUMENT)&&((line = sr.ReadLine()) != null)) //skip through and write the Notes version and VO_INK_DOCUMENT identifier
				{
					byte[] b = Encoding.ASCII.GetBytes(line + "\n");
					position += b.Length;
					bw.Write(b);
				}

				line = sr.ReadLine();//get the size of the page's ink
				int inkLen = Int32.Parse(line);
				// position now marks the first ink byte. For example, "v3.0\n" (5) plus
				// "VO_INK_DOCUMENT\n" (16) plus "512\n" (4) gives 25.
				position += Encoding.ASCII.GetBytes(line + "\n").Length; //record our new position
				byte[] inkBytes = new byte[inkLen];

				// Ink is binary, so it is read as raw bytes from the base stream at an explicit
				// position, because the StreamReader has already buffered past it.
				BinaryReader br = new BinaryReader(sr.BaseStream);
				br.BaseStream.Position = position;
				inkBytes = br.ReadBytes(inkLen);
				// Drops the reader's stale buffer so the next ReadLine continues from the stream
				// position after the ink.
				sr.DiscardBufferedData();

				byte[] pageInkBytes = addStrokesToVoInkPage1(inkBytes, reqPage);
				bw.Write(Encoding.ASCII.GetBytes(pageInkBytes.Length + "\n"));
				bw.Write(pageInkBytes);

				//write the rest of the file
				while ((line = sr.ReadLine()) != null) 
				{
					byte[] b = Encoding.ASCII.GetBytes(line + "\n");
					bw.Write(b);
				}
					
				bw.Flush();
				bw.Close();
				sr.Close();
				readStream.Close();

				// The original is replaced only after the temp file has been fully written and
				// closed.
				File.Delete(file);
				File.Move(file + ".tmp", file);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				bw.Close();
				sr.Close();
				readStream.Close();
				writeStream.Close();
			}
		}

		private static byte[] addStrokesToVoInkPage1(byte[] ink, RequestPage pageReq)
		{
			IntPtr voInkPage = IntPtr.Zero;
			IntPtr voReader = IntPtr.Zero;
			IntPtr inkBuf = IntPtr.Zero;
			IntPtr voInkDocument = IntPtr.Zero;
			IntPtr voInkPage0 = IntPtr.Zero;
			IntPtr voInk = IntPtr.Zero;
			IntPtr voWriter = IntPtr.Zero;
			IntPtr voWriterBuf = IntPtr.Zero;
            byte[] retBuf;

			try
			{
				voInkDocument = GardeTixAPIWrapper.voCreateInkDocument();

				if (ink.Length <= 0)
				{
					float pageWidth = pageReq.Bounds.Width;
					float pageHeight = pageReq.Bounds.Height;
					double xdim = pageWidth * ANOTO_RESOLUTION;
					double ydim = pageHeight * ANOTO_RESOLUTION;
					voInkPage = GardeTixAPIWrapper.voCreateInkPage(xdim, ydim);
					GardeTixAPIWrapper.voInkDocumentAddPage(voInkDocument, voInkPage);
				}
				else //there was ink already there, pass it to GardeTix as a starting point
				{
					unsafe
					{
						// fixed pins the array only while the reader is created. &ink[0] needs at
						// least one element, which this branch guarantees.
						fixed(byte* inkBytePtr = &ink[0])
						{
							inkBuf = (IntPtr)inkBytePtr; //c# pointer stuff
							voReader = GardeTixAPIWrapper.voCreateReader(inkBuf, ink.Length);
						}
					}
					GardeTixAPIWrapper.voInkDocumentRead(voInkDocument, voReader);
				}

				// Strokes always go to page 0, whether that page was created above or read from
				// the stored ink.
				voInkPage0 = GardeTixAPIWrapper.voInkDocumentGetPage(voInkDocument, 0);
				voInk = GardeTixAPIWrapper.voInkPageGetInk(voInkPage0);

				addStrokesToInk(voInk, pageReq);

				voWriter = GardeTixAPIWrapper.voCreateWriter();
				GardeTixAPIWrapper.voInkDocumentWrite(voInkDocument, voWriter);
				voWriterBuf = GardeTixAPIWrapper.voWriterGetBufferData(voWriter);
                // c# syntax for the Marshall class
                // voWriterBuf is a C++ pointer that directs to voWriter's buffer
                // this voWriterBuf is copied to local retBuf string
                // nw retBuf has whatever inside
                int voWriterBufLength = GardeTixAPIWrapper.voWriterGetBufferLength(voWriter);
                retBuf = new byte[voWriterBufLength];
                // Copies the native buffer into a managed array before the writer is cleared and
                // destroyed.
                Marshal.Copy(voWriterBuf, retBuf, 0, voWriterBufLength);
                // dispose data in voWriter
                GardeTixAPIWrapper.voWriterClear(voWriter);
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// Handles that were never created are still IntPtr.Zero when they are passed to
				// these destroy calls.
				GardeTixAPIWrapper.voInkPageDestroy(voInkPage);
				GardeTixAPIWrapper.voReaderDestroy(voReader);
				GardeTixAPIWrapper.voWriterDestroy(voWriter);
				GardeTixAPIWrapper.voInkDocumentDestroy(voInkDocument);
			}
			return retBuf; //see 'unsafe' for other stuff
		}

		private static void addStrokesToInk(IntPtr voInk, RequestPage pageReq)
		{
			IntPtr voInkStroke = IntPtr.Zero;
			try
			{
				if (voInk == IntPtr.Zero)
				{
					throw new Exception("addStrokesToInk - parameter voInk cannot be null");
				}
				// A single native stroke is reused for every pen stroke and cleared after each one
				// is added to the ink.
				voInkStroke = GardeTixAPIWrapper.voCreateInkStroke();

				foreach (PenStroke stroke in pageReq.PenStrokes) {
					GardeTixAPIWrapper.voInkStrokeSetScale(voInkStroke, ANOTO_RESOLUTION/8, ANOTO_RESOLUTION/8);
					GardeTixAPIWrapper.voInkStrokeSetMaxPressure(voInkStroke, ANOTO_MAX_PRESSURE);

					uint voRed, voGreen, voBlue;
					AnotoColorToNotes((uint)stroke.Color, out voRed, out voGreen, out voBlue);
                    // Alpha is passed as 255 and the colour channels come from AnotoColorToNotes.
                    GardeTixAPIWrapper.voInkStrokeSetColor(voInkStroke, 255, (int)voRed, (int)voGreen, (int)voBlue);
					double voThickness = Convert.ToDouble(stroke.LineWidth) * ANOTO_RESOLUTION;
					GardeTixAPIWrapper.voInkStrokeSetThickness(voInkStroke, voThickness);

					for (int i = 0; i < stroke.X.Length; i++) {
						//convert to an HWR unit value.
						float x = (float)stroke.X.GetValue(i);
						float y = (float)stroke.Y.GetValue(i);
						// Coordinates are multiplied by 8 and rounded, then cast to Int16. For
						// example, x = 12.3 gives 98.4, which rounds to 98.
						int xHWR = Convert.ToInt32(x * 8);
						int yHWR = Convert.ToInt32(y * 8);
						int deltaT = (int)stroke.DeltaTime.GetValue(i);
						int penForce = Convert.ToInt32(stroke.Force.GetValue(i));
                        GardeTixAPIWrapper.voInkStrokeAddPoint(voInkStroke, (Int16)xHWR, (Int16)yHWR, (Int16)deltaT, (Int16)penForce);
					}
					GardeTixAPIWrapper.voInkAddStroke(voInk, voInkStroke);
                    GardeTixAPIWrapper.voInkStrokeClear(voInkStroke);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
                GardeTixAPIWrapper.voInkStrokeDestroy(voInkStroke);
			}
		}

		public static void AnotoColorToNotes(uint anotoColor, out uint red, out uint green, out uint blue)
		{
			// Red is the low byte. For example, 0x00FF8040 gives red 0x40, green 0x80 and blue
			// 0xFF, and the top byte is ignored.
			red = (anotoColor) & 0xff;
			green = (anotoColor >> 8) & 0xff;
			blue = (anotoColor >> 16) & 0xff;
		}
	}
}
