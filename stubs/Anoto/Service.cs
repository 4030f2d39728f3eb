// Stand-in for the pen service's COM interop types (Anoto.Service): the pen data that the
// service hands to a receiver. The data is a byte array of UTF-8 text, one record a line:
//   pen <pen id>
//   page <page address> <width> <height>
//   stroke <color> <line width> <x>,<y>,<delta time>,<force> ...
// Numbers are in the invariant culture; a stroke belongs to the last page.
namespace Anoto.Service
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Anoto.Common;

    public interface IPenRequest2
    {
        void Initialize(object data);
        string PenId { get; }
        RequestPages Pages { get; }
    }

    public interface PenRequest : IPenRequest2 { }

    public class RequestPages : List<RequestPage> { }

    public interface IRequestPage2
    {
        string PageAddress { get; }
        Bounds Bounds { get; }
        List<PenStroke> PenStrokes { get; }
    }

    public interface RequestPage : IRequestPage2 { }

    public class PenStroke
    {
        public int Color;
        public float LineWidth;
        public float[] X, Y;
        public int[] DeltaTime, Force;
    }

    public class PenRequestClass : PenRequest
    {
        public string PenId { get; private set; }
        public RequestPages Pages { get; private set; }

        public void Initialize(object data)
        {
            byte[] bytes = data as byte[];
            if (bytes == null)
                throw new ArgumentException("The pen data is not a byte array");
            PenId = null;
            Pages = new RequestPages();
            StringReader reader = new StringReader(Encoding.UTF8.GetString(bytes));
            string line;
            int lineNumber = 0;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                    continue;
                try
                {
                    parseRecord(fields);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new FormatException("Pen data line " + lineNumber + ": " + e.Message, e);
                }
            }
            if (PenId == null)
                throw new FormatException("Pen data without a pen record");
        }

        private void parseRecord(string[] fields)
        {
            if (fields[0] == "pen" && fields.Length == 2)
                PenId = fields[1];
            else if (fields[0] == "page" && fields.Length == 4)
                Pages.Add(new RequestPageClass(fields[1], new Bounds(number(fields[2]), number(fields[3]))));
            else if (fields[0] == "stroke" && fields.Length >= 3)
            {
                if (Pages.Count == 0)
                    throw new FormatException("stroke before any page");
                int points = fields.Length - 3;
                PenStroke stroke = new PenStroke
                {
                    Color = int.Parse(fields[1], CultureInfo.InvariantCulture),
                    LineWidth = number(fields[2]),
                    X = new float[points], Y = new float[points],
                    DeltaTime = new int[points], Force = new int[points]
                };
                for (int i = 0; i < points; i++)
                {
                    string[] values = fields[i + 3].Split(',');
                    if (values.Length != 4)
                        throw new FormatException("a point needs x,y,delta time,force: " + fields[i + 3]);
                    stroke.X[i] = number(values[0]);
                    stroke.Y[i] = number(values[1]);
                    stroke.DeltaTime[i] = int.Parse(values[2], CultureInfo.InvariantCulture);
                    stroke.Force[i] = int.Parse(values[3], CultureInfo.InvariantCulture);
                }
                Pages[Pages.Count - 1].PenStrokes.Add(stroke);
            }
            else
                throw new FormatException("unknown record: " + string.Join(" ", fields));
        }

        private static float number(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    public class RequestPageClass : RequestPage
    {
        public RequestPageClass(string pageAddress, Bounds bounds)
        {
            PageAddress = pageAddress;
            Bounds = bounds;
            PenStrokes = new List<PenStroke>();
        }

        public string PageAddress { get; private set; }
        public Bounds Bounds { get; private set; }
        public List<PenStroke> PenStrokes { get; private set; }
    }
}
