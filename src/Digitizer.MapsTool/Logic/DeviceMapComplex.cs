/*
 * Holds a complex-valued search map as two vectors: a long one with Height entries and a short one
 * with Width entries, each entry an integer real and imaginary pair. ReadSearchMap fetches four
 * parts in sequence (long real, long imaginary, short real, short imaginary). It stops at the
 * first failed request and fills a vector only after both its parts have arrived. Dump writes a
 * header line, then for each vector its labels, its real and imaginary rows, and a magnitude row
 * computed while writing. The per-antenna and full-map reads throw, so this type works only
 * through the search-map path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DigitizerTools.Common;
using NCPTransport;
using TelmetryInfra;

namespace Digitizer.MapsTool.Logic
{
    internal class DeviceMapComplex : DeviceMapBase
    {
        /// <summary>
        /// Axis labels passed to MapsDumper: vertical for the long (Height) vector, horizontal for
        /// the short (Width) one.
        /// </summary>
        private readonly string HORIZONTAL = "H";
        private readonly string VERTICAL = "V";

        private struct Complex
        {
            public int Real;
            public int Imaginary;
        }

        /// <summary>
        /// Sized in the constructor, short arrays by width and long arrays by height. The magnitude
        /// arrays get values only when Dump runs.
        /// </summary>
        private readonly Complex[] mVectorShort;
        private readonly Complex[] mVectorLong;
        private readonly double[] mVectorLongMagnitude;
        private readonly double[] mVectorShortMagnitude;

        public DeviceMapComplex(DeviceMapType type, int height, int width, string outFileName, HostTelemetryClient telemetryClient) : base(type, height, width, outFileName, telemetryClient)
        {
            mVectorShort = new Complex[width];
            mVectorLong = new Complex[height];
            mVectorLongMagnitude = new double[height];
            mVectorShortMagnitude = new double[width];
        }

        /// <summary>
        /// Each magnitude is sqrt(real² + imaginary²); for example, real 3 and imaginary 4 give 5.
        /// Each value is stored in mVectorLongMagnitude and written as a comma-terminated CSV row
        /// that starts with "Magnitude".
        /// </summary>
        private string CalculateLongMagnitude()
        {
            StringBuilder magnitudeString = new StringBuilder();
            magnitudeString.Append("Magnitude,");
            for (int i = 0; i < this.mVectorLong.Length; i++)
            {
                this.mVectorLongMagnitude[i] = Math.Sqrt(Math.Pow(this.mVectorLong[i].Imaginary, 2) + Math.Pow(this.mVectorLong[i].Real, 2));
                magnitudeString.Append(this.mVectorLongMagnitude[i]);
                magnitudeString.Append(",");
            }
            magnitudeString.AppendLine(string.Empty);
            return magnitudeString.ToString();
        }

        /// <summary>
        /// Same calculation as the long vector, over the Width entries of mVectorShort.
        /// </summary>
        private string CalculateShortMagnitude()
        {
            StringBuilder magnitudeString = new StringBuilder();
            magnitudeString.Append("Magnitude,");
            for (int i = 0; i < this.mVectorShort.Length; i++)
            {
                this.mVectorShortMagnitude[i] = Math.Sqrt(Math.Pow(this.mVectorShort[i].Imaginary, 2) + Math.Pow(this.mVectorShort[i].Real, 2));
                magnitudeString.Append(this.mVectorShortMagnitude[i]);
                magnitudeString.Append(",");
            }
            magnitudeString.AppendLine(string.Empty);
                
            return magnitudeString.ToString();
        }

        /// <summary>
        /// Returns a blank line, then a Real row and an Image row. MapsDumper formats each row from
        /// one component of the vector with the given axis label.
        /// </summary>
        private static string PrepareDataToLog(Complex[] vector, string axisLabelName)
        {
            StringBuilder outputString = new StringBuilder();
            outputString.AppendLine(string.Empty);

            outputString.Append("Real,");
            StringBuilder str = MapsDumper.CreateVectorFinalResults(false, false, axisLabelName, false, vector.Select(x => x.Real).ToArray());
            outputString.Append(str);
            outputString.AppendLine(string.Empty);
            outputString.Append("Image,");
            StringBuilder res = MapsDumper.CreateVectorFinalResults(false, false, axisLabelName, false, vector.Select(x => x.Imaginary).ToArray());
            outputString.Append(res);
            outputString.AppendLine(string.Empty);
            

            return outputString.ToString();
        }


        /// <summary>
        /// Returns true once writing finishes; an exception thrown while writing reaches DumpMap,
        /// which reports false. File order is: header, long labels, long data, long magnitude, then
        /// the same three parts for the short vector.
        /// </summary>
        protected override bool Dump(StreamWriter writer, bool logCalculatedMap, bool logHeadLine)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"MapType,0x{(int)MapType:X2},Height,{Height},Width,{Width},");
            writer.Write(sb.ToString());

            var labelLong = PrepareLongLabel();
            var labelShort = PrepareShortLabel();

            string dataLong = PrepareDataToLog(this.mVectorLong, VERTICAL);
            string dataShort = PrepareDataToLog(this.mVectorShort, HORIZONTAL);

            writer.Write(labelLong);
            writer.Write(dataLong);
            writer.Write(CalculateLongMagnitude());

            writer.Write(labelShort);
            writer.Write(dataShort);
            writer.Write(CalculateShortMagnitude());

            return true;
        }

        private string PrepareLongLabel()
        {
            StringBuilder outputString = new StringBuilder();
            outputString.Append(",");
            MapsDumper.PrintVectorHeader(false, VERTICAL, outputString, this.mVectorLong);

            return outputString.ToString();
        }

        private string PrepareShortLabel()
        {
            StringBuilder outputString = new StringBuilder();
            outputString.Append(",");
            MapsDumper.PrintVectorHeader(false, HORIZONTAL, outputString, mVectorShort);

            return outputString.ToString();
        }

        internal override bool ReadAntenna(int antennaIndex, ref AccessNcpTransport device, byte sensorId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Judging by where the results are stored, the first flag picks real (true) or imaginary
        /// (false), and the second picks the long (true) or short (false) vector. Every request
        /// passes a timeout argument of 1000.
        /// </summary>
        internal override bool ReadSearchMap(ref AccessNcpTransport device, byte sensorId)
        {
            int[] valsLong = new int[Height];
            int[] valsLongj = new int[Height];
            int[] valsShort = new int[Width];
            int[] valsShortj = new int[Width];
            bool r = NcpMessagesApi.ReadAntennaJunctionsComplex(ref device, (byte)MapType, true, true, ref valsLong, sensorId, 1000);
            if (r)
            {
                r = NcpMessagesApi.ReadAntennaJunctionsComplex(ref device, (byte)MapType, false, true, ref valsLongj, sensorId, 1000);
            }
            if (r)
            {
                // Copied only after both long parts succeed, so a failed imaginary read leaves
                // mVectorLong as it was.
                for (int i = 0; i < valsLong.Length; i++)
                {
                    mVectorLong[i].Real = valsLong[i];
                    mVectorLong[i].Imaginary = valsLongj[i];
                }
            }
            if (r)
            {
                r = NcpMessagesApi.ReadAntennaJunctionsComplex(ref device, (byte)MapType, true, false, ref valsShort, sensorId, 1000);
            }
            if (r)
            {
                r = NcpMessagesApi.ReadAntennaJunctionsComplex(ref device, (byte)MapType, false, false, ref valsShortj, sensorId, 1000);
            }
            // Same rule for the short vector. It runs only when all four requests succeeded.
            if (r)
            {
                for (int i = 0; i < valsShortj.Length; i++)
                {
                    mVectorShort[i].Imaginary = valsShortj[i];
                    mVectorShort[i].Real = valsShort[i];
                }
            }
            return r;
        }

        protected override bool ReadFullMaps(ref AccessNcpTransport device, byte sensorId)
        {
            throw new NotSupportedException();
        }
    }
}
